/*
 * Names the export sections of a Word export and groups them into presets. `Ordered` pairs each
 * section with its display title and fixes the order in which sections are listed.
 * `GetPresetSections` maps a preset to the set of sections it includes. The set records membership
 * only; the order still comes from `Ordered`.
 */
using System.Linq;
using CalteMex.Collections;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Text.Json;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using M = DocumentFormat.OpenXml.Math;
using DocumentFormat.OpenXml.Wordprocessing;
using DocumentFormat.OpenXml.Math;
using V = DocumentFormat.OpenXml.Vml;
using DO = DocumentFormat.OpenXml.Drawing;
using DOC = DocumentFormat.OpenXml.Drawing.Charts;
using DOP = DocumentFormat.OpenXml.Office.Drawing;
using V14 = DocumentFormat.OpenXml.Vml.Office;
using DW = DocumentFormat.OpenXml.Drawing.Wordprocessing;
using P = DocumentFormat.OpenXml.Presentation;
using PC = DocumentFormat.OpenXml.Drawing.Charts;
using SysDrawing = System.Drawing;

namespace CalteMex.WordExport
{
    public static class ExportSectionCatalog
    {
        /// <summary>
        /// Holds 15 section and title pairs. The array position is the document order, so
        /// `AllOrderedSections` and the Full preset both depend on this sequence.
        /// </summary>
        public static readonly (ExportSection Section, string Name)[] Ordered =
        {
            (ExportSection.RecordIdentity, "Record identity"),
            (ExportSection.SourceAndAssets, "Source and assets"),
            (ExportSection.TaxonomyAndIdentification, "Taxonomy and identification"),
            (ExportSection.PhysicalDescription, "Physical description"),
            (ExportSection.TaphonomyAndPaleoecology, "Taphonomy and paleoecology"),
            (ExportSection.GeologyAndContext, "Geology and context"),
            (ExportSection.Provenance, "Provenance"),
            (ExportSection.References, "References"),
            (ExportSection.ConservationAndStorage, "Conservation and storage"),
            (ExportSection.Preparation, "Preparation"),
            (ExportSection.AdministrationAndValue, "Administration and value"),
            (ExportSection.PublicExhibit, "Public exhibit"),
            (ExportSection.AiExtensions, "AI extensions"),
            (ExportSection.Drawing, "Drawing"),
            (ExportSection.RawJsonAppendix, "Raw JSON appendix"),
        };

        /// <summary>
        /// Builds a new list from `Ordered` on every access, so callers may keep or change the
        /// result without affecting the catalog.
        /// </summary>
        public static IReadOnlyList<ExportSection> AllOrderedSections =>
            Ordered.Select(x => x.Section).ToList();

        /// <summary>
        /// Returns a new `HashSet` on each call, so a caller can add or remove sections without
        /// changing any other preset.
        /// </summary>
        public static IReadOnlyCollection<ExportSection> GetPresetSections(WordExportPreset preset)
        {
            switch (preset)
            {
                case WordExportPreset.Full:
                    // Full covers every catalogued section, all 15 of them, because it is built
                    // straight from `AllOrderedSections`.
                    return new HashSet<ExportSection>(AllOrderedSections);

                // MuseumShort keeps 9 sections. It leaves out ConservationAndStorage, Preparation,
                // PublicExhibit, AiExtensions, Drawing and RawJsonAppendix.
                case WordExportPreset.MuseumShort:
                    return new HashSet<ExportSection>
                    {
                        ExportSection.RecordIdentity,
                        ExportSection.SourceAndAssets,
                        ExportSection.TaxonomyAndIdentification,
                        ExportSection.PhysicalDescription,
                        ExportSection.TaphonomyAndPaleoecology,
                        ExportSection.GeologyAndContext,
                        ExportSection.Provenance,
                        ExportSection.References,
                        ExportSection.AdministrationAndValue
                    };

                // Exhibition keeps 7 sections. It drops taphonomy, references and administration,
                // and it is the only short preset that includes PublicExhibit.
                case WordExportPreset.Exhibition:
                    return new HashSet<ExportSection>
                    {
                        ExportSection.RecordIdentity,
                        ExportSection.SourceAndAssets,
                        ExportSection.TaxonomyAndIdentification,
                        ExportSection.PhysicalDescription,
                        ExportSection.GeologyAndContext,
                        ExportSection.Provenance,
                        ExportSection.PublicExhibit
                    };

                // InventoryQuick keeps 6 sections, adding AdministrationAndValue to the identity,
                // source, taxonomy, geology and provenance sections.
                case WordExportPreset.InventoryQuick:
                    return new HashSet<ExportSection>
                    {
                        ExportSection.RecordIdentity,
                        ExportSection.SourceAndAssets,
                        ExportSection.TaxonomyAndIdentification,
                        ExportSection.GeologyAndContext,
                        ExportSection.Provenance,
                        ExportSection.AdministrationAndValue
                    };

                // An unrecognised preset value gives an empty set rather than an exception, so
                // nothing is selected.
                default:
                    return new HashSet<ExportSection>();
            }
        }
    }
}
