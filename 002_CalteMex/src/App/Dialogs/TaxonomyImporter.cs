/*
 * Runs the PBDB taxonomy import from start to finish. It downloads occurrence records, resolves
 * them into a taxonomy, enriches the taxa with PBDB attribution and optional web descriptions, and
 * writes reports. RunAsync is the console entry point: it parses the arguments, calls ImportAsync,
 * then writes JSON, CSV and a SQLite database from the returned result. ImportAsync can also be
 * called on its own with any progress sink; it writes only the tree and flat text reports and
 * returns their paths and counts. EnrichWithTaxonInfoAsync changes the TaxonNode objects of the
 * shared TaxonomyResult in place, so it runs after Resolve and before the reports are written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using CountryPresets;

namespace App.Dialogs;

internal static class TaxonomyImporter
{
    /// <summary>
    /// Returns a process exit code: 0 after help or success, and 1 after any exception, whose
    /// message and stack trace go to standard error; nothing is rethrown.
    /// </summary>
    public static async Task<int> RunAsync(string[] args)
    {
        try
        {
            // Parsing sits inside the try, so bad arguments also end with exit code 1.
            PbdbQuery options = PbdbQuery.Parse(args);

            if (options.ShowHelp)
            {
                PbdbQuery.PrintHelp();
                return 0;
            }

            // Progress<T> posts each report to the synchronization context captured here, or to
            // the thread pool when there is none, so lines are written asynchronously.
            Progress<string> progress = new Progress<string>(Console.WriteLine);

            ExportReport report = await ImportAsync(options, progress, printTreeToConsole: true);

            // The three exports run in sequence on the enriched result; if one throws, the later
            // ones are skipped.
            JsonExporter.ExportToFolder(options.OutputFolder, report.Result);
            CsvExporter.WriteAllCsv(options.OutputFolder, report.Result);

            await PaleoDatabaseImporter.CreateDatabaseAsync(options.SqlitePath, report.Result, options);

            Console.WriteLine();
            Console.WriteLine("CalteMex JSON, CSV and SQLite files were generated in the output folder.");

            return 0;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("ERROR:");
            Console.Error.WriteLine(ex.Message);
            Console.Error.WriteLine(ex.StackTrace);
            return 1;
        }
    }

    /// <summary>
    /// Does not catch exceptions, so callers see network and I/O failures directly;
    /// printTreeToConsole is false unless the caller asks for it.
    /// </summary>
    public static async Task<ExportReport> ImportAsync(PbdbQuery options, IProgress<string>? progress = null, bool printTreeToConsole = false)
    {
        // Creates the folder, or does nothing if it exists, before any report file is written into
        // it.
        Directory.CreateDirectory(options.OutputFolder);

        // This string is only reported and returned as PbdbUrl; FetchTaxaAsync receives the
        // options, not the URL.
        string pbdbUrl = PbdbTaxonomyClient.BuildOccurrencesListUrl(options);

        progress?.Report("PBDB Fossil Taxonomy Importer");
        progress?.Report("----------------------------------------");
        progress?.Report("Output folder          : " + options.OutputFolder);
        progress?.Report("SQLite DB              : " + options.SqlitePath);
        progress?.Report("Country/continent code : " + options.CountryOrContinentCode);
        progress?.Report($"Bounding box           : {options.BoundingBox}");
        progress?.Report("Interval               : " + options.Interval);
        progress?.Report($"Min Ma                 : {options.MinMa}");
        progress?.Report($"Max Ma                 : {options.MaxMa}");
        progress?.Report("Base taxon             : " + options.BaseName);
        progress?.Report("Stratigraphy           : " + options.StratigraphicName);
        progress?.Report("State/province         : " + options.StateOrProvince);
        progress?.Report("County                 : " + options.County);
        progress?.Report("Lithology              : " + options.Lithology);
        progress?.Report("Environment type       : " + options.EnvironmentType);
        progress?.Report($"Missing mode           : {options.MissingParentMode}");
        progress?.Report($"Rank mapping mode      : {options.RankMappingMode}");
        progress?.Report($"Force non-basic ranks  : {options.ForceNonBasicRanksIntoBasicRanks}");
        progress?.Report($"Taxon info source      : {options.TaxonInfoSource}");
        progress?.Report($"Taxon info short delay : {options.TaxonInfoDelayMs} ms");
        progress?.Report($"Taxon info long delay  : {options.TaxonInfoLongDelayMs} ms every {options.TaxonInfoLongDelayEveryHtmlPages} Google HTML pages");
        progress?.Report("");
        progress?.Report("PBDB API URL:");
        progress?.Report(pbdbUrl);
        progress?.Report("");

        PbdbTaxonomyClient client = new PbdbTaxonomyClient();

        // No cancellation token is passed through, so the download cannot be cancelled from here.
        List<OccurrenceRecord2> occurrences = await client.FetchTaxaAsync(options, CancellationToken.None);

        progress?.Report($"Downloaded occurrences : {occurrences.Count}");
        progress?.Report("");

        TaxonomyBuilder builder = new TaxonomyBuilder(options);

        TaxonomyResult result = builder.Resolve(occurrences);

        progress?.Report("Enriching generated taxonomy with PBDB taxon attribution and data-service reference URLs...");

        await client.EnrichTaxaAsync(result, progress, 100, CancellationToken.None);

        progress?.Report("");

        // Must follow Resolve and EnrichTaxaAsync, because it fills in fields on result.Taxa that
        // the reports below then print.
        await EnrichWithTaxonInfoAsync(result, options, progress);

        progress?.Report("");

        if (printTreeToConsole)
        {
            TreeReportWriter.WriteTreeToConsole(result, 5000);
        }

        string treeReportPath = System.IO.Path.Combine(options.OutputFolder, "TaxonomyTreeReport.txt");
        string textReportPath = System.IO.Path.Combine(options.OutputFolder, "TaxonomyReport.txt");

        TreeReportWriter.WriteTreeToFile(treeReportPath, result, 50000);
        FlatReportWriter.WriteToFile(textReportPath, result, 5000);

        progress?.Report($"Taxa created           : {result.Taxa.Count}");
        progress?.Report($"Other taxon entries    : {result.OtherTaxa.Count}");
        progress?.Report($"Evidence rows          : {result.Evidence.Count}");
        progress?.Report("");
        progress?.Report("Generated preview/report files:");
        progress?.Report("- " + textReportPath);
        progress?.Report("- " + treeReportPath);
        progress?.Report("");
        progress?.Report("CalteMex taxonomy JSON files are generated only after you confirm the taxonomy from the tree view.");
        progress?.Report("Done.");

        // The counts are copied from the result at this point; later changes to the result do not
        // update them.
        return new ExportReport
        {
            OutputFolder = options.OutputFolder,
            SqlitePath = options.SqlitePath,
            TreeReportPath = treeReportPath,
            TextReportPath = textReportPath,
            PbdbUrl = pbdbUrl,
            Result = result,
            OccurrenceCount = occurrences.Count,
            TaxaCount = result.Taxa.Count,
            OtherTaxaCount = result.OtherTaxa.Count,
            EvidenceCount = result.Evidence.Count
        };
    }

    /// <summary>
    /// Enriches taxa in place and returns early, without creating an HttpClient, when the source is
    /// None or when no taxon qualifies.
    /// </summary>
    private static async Task EnrichWithTaxonInfoAsync(TaxonomyResult result, PbdbQuery options, IProgress<string>? progress)
    {
        if (options.TaxonInfoSource == TaxonInfoSourceKind.None)
        {
            progress?.Report("Taxon description/Wikipedia enrichment skipped: disabled by user.");
            return;
        }

        // Sends one lookup per distinct real name. For example, Felis (Genus), FELIS (Genus),
        // Felidae (Family), Animalia (Kingdom) and a synthetic node give Animalia, Felidae, Felis.
        // The first node of each name in list order is kept, and unknown ranks sort last before
        // the name tiebreak.
        List<TaxonNode> taxaToEnrich = result.Taxa
            .Where(t => !t.IsSynthetic)
            .Where(t => !string.IsNullOrWhiteSpace(t.Name))
            .GroupBy(t => t.Name, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First())
            .OrderBy(t => GetRankOrder(t.Rank))
            .ThenBy(t => t.Name)
            .ToList();

        if (taxaToEnrich.Count == 0)
        {
            progress?.Report("Taxon description/Wikipedia enrichment skipped: no non-synthetic taxa to enrich.");
            return;
        }

        progress?.Report($"Enriching descriptions/Wikipedia links using {options.TaxonInfoSource} for {taxaToEnrich.Count} taxa...");

        using HttpClient httpClient = new HttpClient();

        // Set once on the shared client, so every lookup request sends this user agent.
        httpClient.DefaultRequestHeaders.UserAgent.ParseAdd("CalteMex-PBDB-TaxonomyImporter/1.0 (taxonomy enrichment)");

        GoogleTaxonLookup lookup = new GoogleTaxonLookup(httpClient);

        List<WebLookupResult> lookupResults = await lookup.LookupTaxaBatchAsync(
            taxaToEnrich.Select(t => t.Name),
            options.TaxonInfoSource,
            options.TaxonInfoDelayMs,
            options.TaxonInfoLongDelayMs,
            options.TaxonInfoLongDelayEveryHtmlPages,
            progress,
            CancellationToken.None);

        // The GroupBy keeps the first result for each taxon name, ignoring case, so ToDictionary
        // never meets a duplicate key.
        Dictionary<string, WebLookupResult> resultsByTaxon = lookupResults
            .GroupBy(r => r.Taxon, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                g => g.Key,
                g => g.First(),
                StringComparer.OrdinalIgnoreCase);

        int descriptionsAdded = 0;
        int wikipediaLinksAdded = 0;

        foreach (TaxonNode taxon in result.Taxa)
        {
            // This loop covers all taxa, not just the list that was looked up. Because the match
            // ignores case, synthetic or repeated nodes with a matching name receive the same
            // values.
            if (!resultsByTaxon.TryGetValue(taxon.Name, out WebLookupResult? info))
            {
                continue;
            }

            // Each field is overwritten only when the lookup gives a non-blank value; otherwise
            // any existing value is kept.
            if (!string.IsNullOrWhiteSpace(info.GoogleEntityName))
            {
                taxon.GoogleEntityName = info.GoogleEntityName.Trim();
            }

            if (!string.IsNullOrWhiteSpace(info.GoogleShortDescription))
            {
                taxon.GoogleShortDescription = info.GoogleShortDescription.Trim();
            }

            // Descriptions beginning with "ERROR:", in any case, are neither stored nor counted.
            if (!string.IsNullOrWhiteSpace(info.Description) &&
                !info.Description.StartsWith("ERROR:", StringComparison.OrdinalIgnoreCase))
            {
                taxon.GoogleDescription = info.Description.Trim();
                // Counts nodes updated, not distinct names, so two nodes sharing a name add 2.
                descriptionsAdded++;
            }

            if (!string.IsNullOrWhiteSpace(info.WikipediaUrl))
            {
                taxon.WikipediaUrl = info.WikipediaUrl.Trim();
                wikipediaLinksAdded++;
            }

            // The score is assigned whenever a result matched, even when every text field was
            // blank.
            taxon.GoogleKnowledgeGraphScore = info.ResultScore;
        }

        progress?.Report($"Descriptions added : {descriptionsAdded}");
        progress?.Report($"Wikipedia links added: {wikipediaLinksAdded}");
    }

    /// <summary>
    /// Matching is exact and case-sensitive, so "genus", null or any other rank gives 999 and sorts
    /// after the seven listed ranks.
    /// </summary>
    private static int GetRankOrder(string? rank)
    {
        return rank switch
        {
            "Kingdom" => 1,
            "Phylum" => 2,
            "Class" => 3,
            "Order" => 4,
            "Family" => 5,
            "Genus" => 6,
            "Species" => 7,
            _ => 999
        };
    }
}
