/*
 * Reads a JSON file about a taxonomic identification and writes a Word document with a fixed
 * layout built from three of its parts: section 2 (identification and classification), section 11
 * (overall certitude summary) and the "_extensions_IA" block. The public entry point parses the
 * JSON and creates the package with a small style part. It then appends headings, key/value tables
 * and bullet paragraphs in a fixed order. Where a property is missing or has the wrong JSON kind,
 * it writes a placeholder paragraph instead. S turns any JSON value into display text, and the
 * paragraph, table and bullet helpers replace blank text with "Non renseigné".
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

public static class DocxExporter
{
    public static void ExportIdentificationEtPaleoecologie(string jsonPath, string docxPath)
    {
        using JsonDocument doc = JsonDocument.Parse(File.ReadAllText(jsonPath));
        JsonElement root = doc.RootElement;

        using WordprocessingDocument wordDoc = WordprocessingDocument.Create(
            docxPath,
            WordprocessingDocumentType.Document
        );

        // The main part has to exist before a Document can be assigned to it. The Body is created
        // in the same step, which is why the null-forgiving access to Body further down holds.
        MainDocumentPart mainPart = wordDoc.AddMainDocumentPart();
        mainPart.Document = new Document(new Body());

        // Heading() refers to the style ids Heading1..Heading3, which only render as headings when
        // the package defines them.
        mainPart.AddNewPart<StyleDefinitionsPart>().Styles = new Styles(
            new Style(
                new StyleName { Val = "Normal" }
            )
            {
                // Default marks Normal as the default paragraph style. Unstyled paragraphs (plain
                // paragraphs, bullets and table cells) use it, and the heading styles' BasedOn
                // points to it.
                Type = StyleValues.Paragraph,
                StyleId = "Normal",
                Default = true
            },
            HeadingStyle(1, "32"),
            HeadingStyle(2, "28"),
            HeadingStyle(3, "24")
        );

        Body body = mainPart.Document.Body!;

        // Path.GetFileName drops the directory, so "/data/x.json" is shown as "x.json".
        body.Append(Paragraph(
            $"Source JSON : {Path.GetFileName(jsonPath)}"
        ));

        body.Append(EmptyParagraph());

        // =========================
        // §2 — IDENTIFICATION ET CLASSIFICATION
        // =========================

        if (root.TryGetProperty("2_identification_et_classification", out JsonElement section2))
        {
            // Once the section key exists, the level-1 heading and the 2.1 heading are always
            // written, even when section2 is not an object.
            body.Append(Heading(
                "2 — Identification et classification",
                1
            ));

            body.Append(Heading(
                "2.1 Déterminations",
                2
            ));

            // The ValueKind check must come first: JsonElement.TryGetProperty throws
            // InvalidOperationException on a non-object, and short-circuit evaluation skips it in
            // that case. The same ordering protects every later lookup.
            if (
                section2.ValueKind == JsonValueKind.Object &&
                section2.TryGetProperty("determinations", out JsonElement determinations) &&
                determinations.ValueKind == JsonValueKind.Array
            )
            {
                // Numbering starts at 1 and counts every array element. An element that is not an
                // object still gets its own heading, and its table shows "Non renseigné" in every
                // row because S returns "" for non-objects.
                int index = 1;
                bool hasDetermination = false;

                foreach (JsonElement determination in determinations.EnumerateArray())
                {
                    hasDetermination = true;

                    body.Append(Heading(
                        $"Détermination {index}",
                        3
                    ));

                    body.Append(KeyValueTable(
                        ("Groupe", S(determination, "groupe")),
                        ("Taxon proposé", S(determination, "taxon_propose")),
                        ("Rang taxonomique", S(determination, "rang_taxonomique")),
                        ("Niveau de certitude", S(determination, "niveau_certitude")),
                        ("ID groupe", S(determination, "groupe_id")),
                        ("ID rang", S(determination, "rang_taxonomique_id")),
                        ("ID certitude", S(determination, "niveau_certitude_id"))
                    ));

                    body.Append(EmptyParagraph());

                    index++;
                }

                // An empty determinations array yields a single placeholder paragraph instead of
                // no content under 2.1.
                if (!hasDetermination)
                {
                    body.Append(Paragraph("Non renseigné"));
                }
            }
            else
            {
                body.Append(Paragraph("Non renseigné"));
            }

            body.Append(Heading(
                "2.2 Taxonomie structurée",
                2
            ));

            // Only the presence of the key is checked here. If taxonomie is, for example, null,
            // both sub-headings below are still written, each followed by "Non renseigné".
            if (
                section2.ValueKind == JsonValueKind.Object &&
                section2.TryGetProperty("taxonomie_structuree", out JsonElement taxonomie)
            )
            {
                body.Append(Heading(
                    "Échinoderme principal",
                    3
                ));

                if (
                    taxonomie.ValueKind == JsonValueKind.Object &&
                    taxonomie.TryGetProperty("echinoderme_principal", out JsonElement ech) &&
                    ech.ValueKind == JsonValueKind.Object
                )
                {
                    body.Append(KeyValueTable(
                        ("Règne", S(ech, "regne")),
                        ("Embranchement", S(ech, "embranchement")),
                        ("Classe", S(ech, "classe")),
                        ("Ordre", S(ech, "ordre")),
                        ("Famille", S(ech, "famille")),
                        ("Genre", S(ech, "genre")),
                        ("Espèce", S(ech, "espece")),
                        ("Niveau de certitude", S(ech, "niveau_certitude")),
                        ("ID certitude", S(ech, "niveau_certitude_id"))
                    ));
                }
                else
                {
                    body.Append(Paragraph("Non renseigné"));
                }

                body.Append(EmptyParagraph());

                body.Append(Heading(
                    "Brachiopode associé",
                    3
                ));

                if (
                    taxonomie.ValueKind == JsonValueKind.Object &&
                    taxonomie.TryGetProperty("brachiopode_associe", out JsonElement braq) &&
                    braq.ValueKind == JsonValueKind.Object
                )
                {
                    body.Append(KeyValueTable(
                        ("Règne", S(braq, "regne")),
                        ("Embranchement", S(braq, "embranchement")),
                        ("Classe", S(braq, "classe")),
                        ("Ordre", S(braq, "ordre")),
                        ("Famille", S(braq, "famille")),
                        ("Genre", S(braq, "genre")),
                        ("Espèce", S(braq, "espece")),
                        ("Niveau de certitude", S(braq, "niveau_certitude")),
                        ("ID certitude", S(braq, "niveau_certitude_id")),
                        ("ID genre", S(braq, "genre_id"))
                    ));
                }
                else
                {
                    body.Append(Paragraph("Non renseigné"));
                }
            }
            else
            {
                body.Append(Paragraph("Non renseigné"));
            }
        }
        else
        {
            // The heading is written even when the section is absent, so the numbered structure of
            // the document stays the same whatever the input.
            body.Append(Heading(
                "2 — Identification et classification",
                1
            ));

            body.Append(Paragraph(
                "Section absente du JSON."
            ));
        }

        body.Append(EmptyParagraph());

        // =========================
        // §11 — NIVEAU DE CERTITUDE GLOBAL
        // =========================

        body.Append(Heading(
            "11 — Niveau de certitude global",
            1
        ));

        // All three conditions must hold. A missing section, a non-object section or a missing
        // "resume" key all fall back to the placeholder.
        if (
            root.TryGetProperty("11_niveau_de_certitude_global", out JsonElement section11) &&
            section11.ValueKind == JsonValueKind.Object &&
            section11.TryGetProperty("resume", out JsonElement resume)
        )
        {
            body.Append(Heading(
                "Résumé",
                2
            ));

            // A string is written as is. Any other kind is written as raw JSON, so {"a":1} appears
            // literally and a JSON null appears as the text "null". An empty string is turned into
            // "Non renseigné" by Paragraph.
            body.Append(Paragraph(
                resume.ValueKind == JsonValueKind.String
                    ? resume.GetString() ?? ""
                    : resume.GetRawText()
            ));
        }
        else
        {
            body.Append(Paragraph("Non renseigné"));
        }

        body.Append(EmptyParagraph());

        // =========================
        // EXTENSIONS IA
        // =========================

        body.Append(Heading(
            "Extensions IA",
            1
        ));

        body.Append(Heading(
            "Interprétations paléoécologiques",
            2
        ));

        // The extension block has to be an object and its interpretation entry an object as well.
        // Otherwise the fixed four-row table is replaced by the placeholder.
        if (
            root.TryGetProperty("_extensions_IA", out JsonElement ext) &&
            ext.ValueKind == JsonValueKind.Object &&
            ext.TryGetProperty("interpretations_paleoecologiques", out JsonElement interpretation) &&
            interpretation.ValueKind == JsonValueKind.Object
        )
        {
            body.Append(KeyValueTable(
                ("Hypothèse", S(interpretation, "hypothese")),
                ("Niveau de certitude", S(interpretation, "niveau_certitude")),
                ("ID certitude", S(interpretation, "niveau_certitude_id")),
                ("Note", S(interpretation, "note"))
            ));
        }
        else
        {
            body.Append(Paragraph("Non renseigné"));
        }

        body.Append(EmptyParagraph());

        body.Append(Heading(
            "Pistes d’identification plus fines",
            2
        ));

        if (
            root.TryGetProperty("_extensions_IA", out JsonElement ext2) &&
            ext2.ValueKind == JsonValueKind.Object &&
            ext2.TryGetProperty("pistes_d_identification_plus_fines", out JsonElement pistes) &&
            pistes.ValueKind == JsonValueKind.Array
        )
        {
            // Elements are collected first so that an empty array can be told apart from a filled
            // one before any bullet is written.
            List<string> items = new();

            foreach (JsonElement piste in pistes.EnumerateArray())
            {
                if (piste.ValueKind == JsonValueKind.String)
                {
                    items.Add(piste.GetString() ?? "");
                }
                else
                {
                    // Non-string elements keep their JSON text. For example, the number 3 becomes
                    // "3" and an object keeps its braces.
                    items.Add(piste.GetRawText());
                }
            }

            // Whitespace-only strings still count as items here; BulletItems later shows them as
            // "Non renseigné".
            if (items.Count == 0)
            {
                body.Append(Paragraph("Non renseigné"));
            }
            else
            {
                // BulletItems is lazy, so each bullet paragraph is created only as this loop
                // consumes it.
                foreach (var paragraph in BulletItems(items))
                {
                    body.Append(paragraph);
                }
            }
        }
        else
        {
            body.Append(Paragraph("Non renseigné"));
        }

        // Save writes the document part's XML into the package. The package itself is closed when
        // wordDoc is disposed at the end of the method.
        mainPart.Document.Save();
    }

    private static Paragraph Heading(
        string text,
        int level
    )
    {
        // Levels outside 1–3 fall back to Heading1; level 4, for example, produces "Heading1".
        // These ids must match the StyleId values created by HeadingStyle.
        string styleId = level switch
        {
            1 => "Heading1",
            2 => "Heading2",
            3 => "Heading3",
            _ => "Heading1"
        };

        return new Paragraph(
            new ParagraphProperties(
                new ParagraphStyleId
                {
                    Val = styleId
                },
                new PageBreakBefore
                {
                    Val = false
                },
                new SpacingBetweenLines
                {
                    Before = "120",
                    After = "80",
                    Line = "240",
                    LineRule = LineSpacingRuleValues.Auto
                }
            ),
            new Run(
                new Text(text)
                {
                    Space = SpaceProcessingModeValues.Preserve
                }
            )
        );
    }

    /// <summary>
    /// A bold paragraph style based on Normal; the size is in half-points.
    /// </summary>
    private static Style HeadingStyle(
        int level,
        string size
    )
    {
        // The StyleId "Heading{level}" is the value that Heading() references; the StyleName is
        // only the display name. The sizes passed in, 32, 28 and 24, come out as 16, 14 and 12 pt.
        return new Style(
            new StyleName { Val = $"heading {level}" },
            new BasedOn { Val = "Normal" },
            new StyleRunProperties(
                new Bold(),
                new FontSize { Val = size }
            )
        )
        {
            Type = StyleValues.Paragraph,
            StyleId = $"Heading{level}"
        };
    }

    /// <summary>
    /// A null, empty or whitespace text is replaced, so this helper never produces an empty
    /// paragraph. Vertical gaps must use EmptyParagraph instead.
    /// </summary>
    private static Paragraph Paragraph(
        string? text
    )
    {
        return new Paragraph(
            new ParagraphProperties(
                new SpacingBetweenLines
                {
                    Before = "0",
                    After = "80",
                    Line = "240",
                    LineRule = LineSpacingRuleValues.Auto
                }
            ),
            new Run(
                new Text(string.IsNullOrWhiteSpace(text) ? "Non renseigné" : text)
                {
                    Space = SpaceProcessingModeValues.Preserve
                }
            )
        );
    }

    /// <summary>
    /// There is no run, so this paragraph only adds vertical space. Without a Line value, it keeps
    /// the default line height.
    /// </summary>
    private static Paragraph EmptyParagraph()
    {
        return new Paragraph(
            new ParagraphProperties(
                new SpacingBetweenLines
                {
                    Before = "0",
                    After = "80"
                }
            )
        );
    }

    /// <summary>
    /// Each tuple becomes one row, with the label in a bold left cell and the value in a plain
    /// right cell, in the order the caller passes them.
    /// </summary>
    private static Table KeyValueTable(
        params (string Label, string? Value)[] rows
    )
    {
        Table table = new Table();

        // Border Size is measured in eighths of a point, so 8 gives a 1 pt single line on the
        // outer and inner edges.
        table.AppendChild(
            new TableProperties(
                new TableBorders(
                    new TopBorder
                    {
                        Val = BorderValues.Single,
                        Size = 8
                    },
                    new BottomBorder
                    {
                        Val = BorderValues.Single,
                        Size = 8
                    },
                    new LeftBorder
                    {
                        Val = BorderValues.Single,
                        Size = 8
                    },
                    new RightBorder
                    {
                        Val = BorderValues.Single,
                        Size = 8
                    },
                    new InsideHorizontalBorder
                    {
                        Val = BorderValues.Single,
                        Size = 8
                    },
                    new InsideVerticalBorder
                    {
                        Val = BorderValues.Single,
                        Size = 8
                    }
                )
            )
        );

        foreach (var row in rows)
        {
            // A blank value becomes "Non renseigné". An empty result from S, such as a missing key
            // or a JSON null, therefore shows the placeholder rather than an empty cell.
            table.Append(
                new TableRow(
                    TableCell(row.Label, true),
                    TableCell(string.IsNullOrWhiteSpace(row.Value) ? "Non renseigné" : row.Value, false)
                )
            );
        }

        return table;
    }

    private static TableCell TableCell(
        string? text,
        bool bold
    )
    {
        // A null RunProperties leaves the run without a properties element, so value cells use the
        // default Normal formatting.
        RunProperties? rp = bold
            ? new RunProperties(new Bold())
            : null;

        // Each cell holds one paragraph, as the Word table schema requires every cell to contain
        // at least one.
        return new TableCell(
            new Paragraph(
                new Run(
                    new Text(text ?? "")
                    {
                        Space = SpaceProcessingModeValues.Preserve
                    }
                )
                {
                    RunProperties = rp
                }
            )
        );
    }

    /// <summary>
    /// Returns "" when the element is not an object or the key is missing, so callers never throw
    /// on malformed input. The blank is turned into a placeholder further down.
    /// </summary>
    private static string S(
        JsonElement element,
        string propertyName
    )
    {
        if (element.ValueKind != JsonValueKind.Object)
        {
            return "";
        }

        if (!element.TryGetProperty(propertyName, out JsonElement value))
        {
            return "";
        }

        // Numbers keep their original JSON text, so 1.50 stays "1.50" instead of being
        // reformatted. Booleans become lower-case words, null becomes "", and objects or arrays
        // come out as raw JSON.
        return value.ValueKind switch
        {
            JsonValueKind.String => value.GetString() ?? "",
            JsonValueKind.Number => value.GetRawText(),
            JsonValueKind.True => "true",
            JsonValueKind.False => "false",
            JsonValueKind.Null => "",
            _ => value.GetRawText()
        };
    }

    private static IEnumerable<Paragraph> BulletItems(
        IEnumerable<string> items
    )
    {
        foreach (string item in items)
        {
            // Items are trimmed, so "  Cidaris  " is shown as "• Cidaris". Blank items are
            // replaced rather than dropped, so the bullet count always equals the item count.
            string text = string.IsNullOrWhiteSpace(item)
                ? "Non renseigné"
                : item.Trim();

            // The bullet is a plain "• " text prefix in an unstyled paragraph, not Word list
            // numbering, so no numbering part is needed in the package.
            yield return new Paragraph(
                new Run(
                    new Text("• " + text)
                    {
                        Space = SpaceProcessingModeValues.Preserve
                    }
                )
            );
        }
    }
}
