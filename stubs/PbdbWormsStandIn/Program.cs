// Stand-in for two online services that cannot be reached here: the Paleobiology Database data
// service (https://paleobiodb.org/data1.2/, served under /data1.2/) and the WoRMS REST service
// (https://www.marinespecies.org/rest/, served under /rest/). It answers only the requests and
// fields that CalteMex reads (PbdbGeologyImportService, PbdbTaxonomyClient, WormsClient), from
// stand-in-data.json beside it, filtering the records by the parameters sent.
// Start: mono PbdbWormsStandIn.exe PORT   (listens on http://127.0.0.1:PORT/)
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

/// <summary>
/// Loads the JSON data once at start, then answers requests one at a time on a single thread: Serve
/// routes each path to a PBDB or WoRMS builder, which filters and reshapes records from that data.
/// A builder's BadRequest becomes that status with a JSON body of status_code and errors, a null
/// result becomes 204 with no body, and every request is logged with its status.
/// </summary>
internal static class Program
{
    private static JsonObject _data = new();

    private static int Main(string[] args)
    {
        if (args.Length != 1 || !int.TryParse(args[0], out int port))
        {
            Console.Error.WriteLine("usage: mono PbdbWormsStandIn.exe PORT");
            return 2;
        }

        _data = JsonNode.Parse(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "stand-in-data.json")))!.AsObject();
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        Console.WriteLine($"PBDB stand-in: http://127.0.0.1:{port}/data1.2/  WoRMS stand-in: http://127.0.0.1:{port}/rest/");
        while (true)
            Serve(listener.GetContext());
    }

    private static void Serve(HttpListenerContext context)
    {
        string path = Uri.UnescapeDataString(context.Request.Url!.AbsolutePath);
        Dictionary<string, string> query = Query(context.Request.Url.Query);
        int status = 200;
        string? body;
        try
        {
            body = path switch
            {
                "/data1.2/config.json" => Pbdb(Countries(query), query),
                "/data1.2/colls/list.json" => Pbdb(Collections(query), query),
                "/data1.2/occs/list.json" => Pbdb(Occurrences(query), query),
                "/data1.2/taxa/list.json" => Pbdb(Taxa(query), query),
                _ when path.StartsWith("/rest/AphiaRecordsByName/") => AphiaRecords(path.Substring(25), query),
                _ when path.StartsWith("/rest/AphiaClassificationByAphiaID/") => Classification(path.Substring(35)),
                _ => throw new BadRequest(404, "No such endpoint: " + path)
            };
            if (body is null)
                status = 204;
        }
        catch (BadRequest ex)
        {
            status = ex.Status;
            body = new JsonObject { ["status_code"] = ex.Status, ["errors"] = new JsonArray(ex.Message) }.ToJsonString();
        }

        Console.WriteLine($"{status} {context.Request.Url.PathAndQuery}");
        context.Response.StatusCode = status;
        if (body is not null)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
        }

        context.Response.Close();
    }

    // ---- PBDB ----

    private static string Pbdb(List<JsonObject> records, Dictionary<string, string> query)
    {
        var answer = new JsonObject();
        if (query.ContainsKey("datainfo"))
        {
            // Both counts are always equal here because the stub applies no limit or offset to
            // PBDB lists, unlike the real service, where records_found can exceed records_returned
            // when a limit is set.
            answer["records_found"] = records.Count;
            answer["records_returned"] = records.Count;
        }

        answer["records"] = new JsonArray(records.Select(record => (JsonNode)record).ToArray());
        return answer.ToJsonString();
    }

    private static List<JsonObject> Countries(Dictionary<string, string> query) =>
        Get(query, "show") == "countries"
            ? List("countries").Select(Clone).ToList()
            : throw new BadRequest(400, "config.json: only show=countries is served.");

    private static List<JsonObject> Collections(Dictionary<string, string> query)
    {
        HashSet<long>? taxa = BaseTaxa(query);
        return List("collections")
            .Where(coll => Matches(coll, query))
            .Where(coll => taxa is null || List("occurrences").Any(occ => L(occ, "collection_no") == L(coll, "collection_no") && taxa.Contains(L(occ, "accepted_no"))))
            .Select(Clone)
            .ToList();
    }

    private static List<JsonObject> Occurrences(Dictionary<string, string> query)
    {
        HashSet<long>? taxa = BaseTaxa(query);
        var collections = List("collections").ToDictionary(coll => L(coll, "collection_no"));
        var records = new List<JsonObject>();
        foreach (JsonObject occ in List("occurrences"))
        {
            JsonObject coll = collections[L(occ, "collection_no")];
            if (!Matches(coll, query) || taxa is not null && !taxa.Contains(L(occ, "accepted_no")))
                continue;

            JsonObject taxon = Taxon(L(occ, "accepted_no"))!;
            var record = new JsonObject
            {
                ["occurrence_no"] = L(occ, "occurrence_no"),
                ["collection_no"] = L(coll, "collection_no"),
                ["identified_name"] = S(occ, "identified_name") ?? S(taxon, "taxon_name"),
                ["identified_rank"] = S(taxon, "taxon_rank"),
                ["accepted_name"] = S(taxon, "taxon_name"),
                ["accepted_rank"] = S(taxon, "taxon_rank"),
                ["accepted_no"] = L(taxon, "taxon_no"),
                ["country"] = S(coll, "cc")
            };
            foreach (JsonObject ancestor in Lineage(L(taxon, "taxon_no")))
            {
                string rank = S(ancestor, "taxon_rank")!;
                if (rank is "phylum" or "class" or "order" or "family" or "genus")
                {
                    record[rank] = S(ancestor, "taxon_name");
                    record[rank + "_no"] = L(ancestor, "taxon_no");
                }
            }

            foreach (string field in new[] { "early_interval", "late_interval", "max_ma", "min_ma", "state", "county", "lng", "lat", "reference_no", "ref_author", "ref_pubyr", "ref_title", "primary_reference" })
                record[field] = coll[field]?.DeepClone();
            records.Add(record);
        }

        return records;
    }

    private static List<JsonObject> Taxa(Dictionary<string, string> query)
    {
        var ids = new HashSet<long>(Values(query, "id").Select(id => long.Parse(id, CultureInfo.InvariantCulture)));
        return List("taxa")
            .Where(taxon => ids.Contains(L(taxon, "taxon_no")))
            .Select(taxon => new JsonObject
            {
                ["taxon_no"] = L(taxon, "taxon_no"),
                ["taxon_name"] = S(taxon, "taxon_name"),
                ["taxon_rank"] = S(taxon, "taxon_rank"),
                ["taxon_attr"] = S(taxon, "taxon_attr")
            })
            .ToList();
    }

    /// <summary>Place, stratigraphy, age, lithology and environment filters on one collection.</summary>
    private static bool Matches(JsonObject coll, Dictionary<string, string> query)
    {
        bool OneOf(string parameter, params string[] fields) =>
            !query.ContainsKey(parameter) || Values(query, parameter).Any(value => fields.Any(field => Same(S(coll, field), value)));

        if (!OneOf("cc", "cc") || !OneOf("state", "state") || !OneOf("county", "county") || !OneOf("formation", "formation") ||
            !OneOf("strat", "geological_group", "formation", "member") || !OneOf("lithology", "lithology1", "lithology2"))
            return false;
        if (query.ContainsKey("envtype") && !Values(query, "envtype").Intersect((S(coll, "envtype") ?? "").Split(','), StringComparer.OrdinalIgnoreCase).Any())
            return false;

        double lat = D(coll, "lat") ?? double.NaN, lng = D(coll, "lng") ?? double.NaN;
        if (Number(query, "latmin") is double latmin && !(lat >= latmin) || Number(query, "latmax") is double latmax && !(lat <= latmax))
            return false;
        if (Number(query, "lngmin") is double lngmin && Number(query, "lngmax") is double lngmax &&
            !(lngmin <= lngmax ? lng >= lngmin && lng <= lngmax : lng >= lngmin || lng <= lngmax))
            return false;

        double older = D(coll, "max_ma") ?? double.NaN, younger = D(coll, "min_ma") ?? double.NaN;
        if (query.ContainsKey("interval"))
        {
            List<JsonObject> intervals = Values(query, "interval")
                .Select(name => List("intervals").FirstOrDefault(item => Same(S(item, "name"), name))
                                ?? throw new BadRequest(400, $"The interval '{name}' was not found in the database."))
                .ToList();
            if (!(older > intervals.Min(item => D(item, "min_ma")!.Value) && younger < intervals.Max(item => D(item, "max_ma")!.Value)))
                return false;
        }

        return !(Number(query, "max_ma") is double maxMa && !(younger < maxMa)) && !(Number(query, "min_ma") is double minMa && !(older > minMa));
    }

    /// <summary>The taxon numbers in the base_name taxa and below them; null without base_name.</summary>
    private static HashSet<long>? BaseTaxa(Dictionary<string, string> query)
    {
        if (!query.ContainsKey("base_name"))
            return null;
        var bases = new HashSet<long>(List("taxa").Where(taxon => Values(query, "base_name").Any(name => Same(S(taxon, "taxon_name"), name))).Select(taxon => L(taxon, "taxon_no")));
        return new HashSet<long>(List("taxa").Select(taxon => L(taxon, "taxon_no")).Where(no => Lineage(no).Any(item => bases.Contains(L(item, "taxon_no")))));
    }

    private static JsonObject? Taxon(long number) => List("taxa").FirstOrDefault(taxon => L(taxon, "taxon_no") == number);

    /// <summary>The taxon, then its parents up to the top.</summary>
    private static IEnumerable<JsonObject> Lineage(long number)
    {
        for (JsonObject? taxon = Taxon(number); taxon is not null; taxon = taxon["parent_no"] is null ? null : Taxon(L(taxon, "parent_no")))
            yield return taxon;
    }

    // ---- WoRMS ----

    private static string? AphiaRecords(string name, Dictionary<string, string> query)
    {
        bool like = Get(query, "like") != "false", marineOnly = Get(query, "marine_only") != "false", extantOnly = Get(query, "extant_only") != "false";
        int offset = int.TryParse(Get(query, "offset"), out int value) && value > 1 ? value : 1;
        List<JsonObject> found = List("worms")
            .Where(record => like ? S(record, "scientificname")!.StartsWith(name.Trim(), StringComparison.OrdinalIgnoreCase) : Same(S(record, "scientificname"), name))
            .Where(record => (!marineOnly || L(record, "isMarine") == 1) && (!extantOnly || L(record, "isExtinct") != 1))
            .Skip(offset - 1)
            .Take(50)
            .ToList();
        if (found.Count == 0)
            return null;

        return new JsonArray(found.Select(record =>
        {
            JsonObject valid = Aphia(record["valid_AphiaID"] is null ? L(record, "AphiaID") : L(record, "valid_AphiaID"))!;
            return (JsonNode)new JsonObject
            {
                ["AphiaID"] = L(record, "AphiaID"),
                ["url"] = "https://www.marinespecies.org/aphia.php?p=taxdetails&id=" + L(record, "AphiaID"),
                ["scientificname"] = S(record, "scientificname"),
                ["authority"] = S(record, "authority"),
                ["status"] = S(record, "status") ?? "accepted",
                ["unacceptreason"] = S(record, "unacceptreason"),
                ["rank"] = S(record, "rank"),
                ["valid_AphiaID"] = L(valid, "AphiaID"),
                ["valid_name"] = S(valid, "scientificname"),
                ["valid_authority"] = S(valid, "authority"),
                ["parentNameUsageID"] = record["parent"]?.DeepClone(),
                ["isMarine"] = L(record, "isMarine"),
                ["isExtinct"] = L(record, "isExtinct")
            };
        }).ToArray()).ToJsonString();
    }

    /// <summary>The chain from the top down to the record, each level nested under "child".</summary>
    private static string? Classification(string id)
    {
        JsonObject? node = null;
        for (JsonObject? record = long.TryParse(id, out long number) ? Aphia(number) : null; record is not null; record = record["parent"] is null ? null : Aphia(L(record, "parent")))
            node = new JsonObject { ["AphiaID"] = L(record, "AphiaID"), ["rank"] = S(record, "rank"), ["scientificname"] = S(record, "scientificname"), ["child"] = node };
        return node?.ToJsonString();
    }

    private static JsonObject? Aphia(long number) => List("worms").FirstOrDefault(record => L(record, "AphiaID") == number);

    // ---- helpers ----

    private static IEnumerable<JsonObject> List(string name) => _data[name]!.AsArray().Select(item => item!.AsObject());

    private static JsonObject Clone(JsonObject record) => record.DeepClone().AsObject();

    private static string? S(JsonObject record, string name) => record[name]?.ToString();

    private static long L(JsonObject record, string name) => long.TryParse(S(record, name), out long value) ? value : 0;

    private static double? D(JsonObject record, string name) =>
        double.TryParse(S(record, name), NumberStyles.Float, CultureInfo.InvariantCulture, out double value) ? value : null;

    private static bool Same(string? left, string? right) => string.Equals(left?.Trim(), right?.Trim(), StringComparison.OrdinalIgnoreCase);

    private static Dictionary<string, string> Query(string text)
    {
        var query = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (string pair in text.TrimStart('?').Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
        {
            string[] parts = pair.Split(new[] { '=' }, 2);
            query[Uri.UnescapeDataString(parts[0].Replace('+', ' '))] = parts.Length > 1 ? Uri.UnescapeDataString(parts[1].Replace('+', ' ')) : "";
        }

        return query;
    }

    private static string? Get(Dictionary<string, string> query, string name) => query.TryGetValue(name, out string? value) ? value : null;

    private static string[] Values(Dictionary<string, string> query, string name) =>
        (Get(query, name) ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(value => value.Trim()).ToArray();

    private static double? Number(Dictionary<string, string> query, string name) =>
        double.TryParse(Get(query, name), NumberStyles.Float, CultureInfo.InvariantCulture, out double value) ? value : null;

    private sealed class BadRequest(int status, string message) : Exception(message)
    {
        public int Status { get; } = status;
    }
}
