/*
 * Works out which of three record sources (dropdown, geology, taxonomy) changed between two source
 * signatures. If there is no previous signature, it is treated as a first load and every source is
 * marked changed. Otherwise a source counts as changed when its profile or file name differs
 * ignoring case, or when its last-write ticks or length differ. A new collection path generation
 * marks all three sources changed.
 */
using System;

namespace CalteMex.ProfileSupport
{
    public readonly record struct RecordSourceChangeInfo(
        bool DropdownSourceChanged,
        bool GeologySourceChanged,
        bool TaxonomySourceChanged,
        RecordSourceSignature? Previous,
        RecordSourceSignature Current)
    {
        public bool AnySourceChanged =>
            DropdownSourceChanged ||
            GeologySourceChanged ||
            TaxonomySourceChanged;

        public static RecordSourceChangeInfo Initial(RecordSourceSignature current)
        {
            return new RecordSourceChangeInfo(
                DropdownSourceChanged: true,
                GeologySourceChanged: true,
                TaxonomySourceChanged: true,
                Previous: null,
                Current: current);
        }

        public static RecordSourceChangeInfo Compare(
            RecordSourceSignature? previous,
            RecordSourceSignature current)
        {
            // With no earlier signature there is nothing to compare against, so Initial sets all
            // three flags.
            if (previous is null)
            {
                return Initial(current);
            }

            // A path generation change overrides the per-source checks. For example, if the files
            // are the same but the generation goes from 3 to 4, all three flags are true. If only
            // DropdownLength goes from 100 to 120, only the dropdown flag is true.
            bool pathChanged =
                previous.CollectionPathGeneration != current.CollectionPathGeneration;

            bool dropdownChanged =
                pathChanged ||
                !Same(previous.DropdownProfile, current.DropdownProfile) ||
                !Same(previous.DropdownFile, current.DropdownFile) ||
                previous.DropdownLastWriteUtcTicks != current.DropdownLastWriteUtcTicks ||
                previous.DropdownLength != current.DropdownLength;

            bool geologyChanged =
                pathChanged ||
                !Same(previous.GeologyProfile, current.GeologyProfile) ||
                !Same(previous.GeologyFile, current.GeologyFile) ||
                previous.GeologyLastWriteUtcTicks != current.GeologyLastWriteUtcTicks ||
                previous.GeologyLength != current.GeologyLength;

            bool taxonomyChanged =
                pathChanged ||
                !Same(previous.TaxonomyProfile, current.TaxonomyProfile) ||
                !Same(previous.TaxonomyFile, current.TaxonomyFile) ||
                previous.TaxonomyLastWriteUtcTicks != current.TaxonomyLastWriteUtcTicks ||
                previous.TaxonomyLength != current.TaxonomyLength;

            return new RecordSourceChangeInfo(
                DropdownSourceChanged: dropdownChanged,
                GeologySourceChanged: geologyChanged,
                TaxonomySourceChanged: taxonomyChanged,
                Previous: previous,
                Current: current);
        }

        /// <summary>
        /// Null and empty count as equal and case is ignored, so "Rocks.csv" and "rocks.csv" match.
        /// </summary>
        private static bool Same(string? left, string? right)
        {
            return string.Equals(
                left ?? string.Empty,
                right ?? string.Empty,
                StringComparison.OrdinalIgnoreCase);
        }
    }
}
