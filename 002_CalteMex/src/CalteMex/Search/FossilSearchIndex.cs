/*
 * Builds an in-memory keyword index over JSON fossil records and ranks the records against
 * free-text queries. Each record is parsed once when it is added. A few display fields are read
 * from fixed JSON paths. Every string value and the file path are folded to lowercase unaccented
 * text and split into letter/digit tokens, which feed a postings list and a per-token document
 * count. A query is tokenized the same way, and each matching record earns an IDF weight per
 * shared token plus fixed bonuses when a query token appears inside its inventory number, taxon or
 * title. The four collections only grow until Clear resets them together.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace CalteMex.Search
{
    // CalteMex/Search/FossilSearchIndex.cs
    //
    // In-memory inverted index con ranking (TF-IDF-ish + boosts) pensato per Fossil Data Management Program.
    //
    // Obiettivo: trovare record .fossil (JSON) anche se la query NON contiene tutte le parole presenti nel testo.
    //
    // Nota: qui NON ci mettiamo Lucene/NRT per tenere tutto semplice.
    public sealed class FossilSearchIndex
    {
        // Inverted index su token normalizzati
        private readonly Dictionary<string, List<int>> _postings = new(StringComparer.Ordinal);

        // Documenti indicizzati per id incrementale
        private readonly List<SearchDocument> _docs = new();

        // Mappatura path -> doc id
        private readonly Dictionary<string, int> _idByPath = new(StringComparer.OrdinalIgnoreCase);

        // Document frequency per token (quanti doc contengono quel token)
        private readonly Dictionary<string, int> _df = new(StringComparer.Ordinal);

        /// <summary>
        /// A record's Id equals its position in _docs, so postings entries and score keys index
        /// _docs directly.
        /// </summary>
        private sealed record SearchDocument(
            int Id,
            string Path,
            string Inventory,
            string Taxon,
            string Title);

        /// <summary>
        /// This is N in the IDF formula used by Search.
        /// </summary>
        public int DocumentCount => _docs.Count;

        /// <summary>
        /// Empties the index. The main window calls it by name before it reads the collection's
        /// records again, so deleted records and another collection's records are not found.
        /// </summary>
        public void Clear()
        {
            // All four collections must be emptied together, because doc ids are list positions
            // and leftover postings would point at ids that get reused.
            _postings.Clear();
            _docs.Clear();
            _idByPath.Clear();
            _df.Clear();
        }

        /// <summary>
        /// The path lookup ignores case, so paths that differ only in letter case count as the same
        /// record.
        /// </summary>
        public bool ContainsPath(string fullPath)
        {
            return _idByPath.ContainsKey(fullPath);
        }

        /// <summary>
        /// Assigns the next list position as the id, stores the display fields, then records each
        /// distinct token of the search text once. Changed content for a path that is already
        /// indexed is ignored, so it reaches the index only after Clear and re-adding.
        /// </summary>
        public void AddOrUpdateDocument(string fullPath, string json)
        {
            // Immutabilità per path: un documento già indicizzato non viene aggiornato.
            if (_idByPath.ContainsKey(fullPath))
                return;

            // Ids are dense and sequential (0, 1, 2…), which holds because documents are only ever
            // appended.
            int id = _docs.Count;

            // Never throws for unreadable JSON, because ExtractFields falls back to indexing the
            // path alone.
            var (inventory, taxon, title, searchText) = ExtractFields(fullPath, json);

            _docs.Add(new SearchDocument(id, fullPath, inventory, taxon, title));
            _idByPath[fullPath] = id;

            // Tokenize & index (dedupe per-documento: df = numero documenti contenenti token)
            foreach (string token in new HashSet<string>(Tokenize(searchText), StringComparer.Ordinal))
            {
                if (!_postings.TryGetValue(token, out var list))
                {
                    list = new List<int>(capacity: 4);
                    _postings[token] = list;
                }

                // Tokens were deduplicated, so each id appears at most once per list, and ids
                // arrive in increasing order.
                list.Add(id);

                // Each document increments this once per token, so the count matches the postings
                // list length.
                _df[token] = _df.TryGetValue(token, out int c) ? c + 1 : 1;
            }
        }

        public IReadOnlyList<SearchHit> Search(string query, int maxResults = 200)
        {
            // A null query is treated as empty.
            query = (query ?? "").Trim();
            if (query.Length == 0)
                return Array.Empty<SearchHit>();

            // Query tokens are folded like document tokens, so "Équus" matches "equus". Duplicates
            // are dropped, so "shell shell" scores like "shell".
            string[] terms = Tokenize(query).Distinct(StringComparer.Ordinal).ToArray();
            // A query made only of separators, such as "--", yields no tokens.
            if (terms.Length == 0)
                return Array.Empty<SearchHit>();

            // Only documents sharing at least one whole token with the query get an entry, so the
            // field boosts below cannot lift a document with no token match.
            var scores = new Dictionary<int, double>();

            // 1) Score base TF-IDF (somma per termine)
            foreach (string t in terms)
            {
                // An unknown term adds nothing, while the other terms still match, so a document
                // needs no more than one query word to be found.
                if (!_postings.TryGetValue(t, out var postings))
                    continue;

                int df = _df.TryGetValue(t, out int v) ? v : 1;
                // Example with 10 documents: a token in 1 doc gives ln(11/2)+1 ≈ 2.70, and a token
                // in all 10 gives ln(11/11)+1 = 1. Because df never exceeds N, every matched term
                // adds at least 1.
                double idf = Math.Log((DocumentCount + 1.0) / (df + 1.0)) + 1.0;

                foreach (int docId in postings)
                {
                    scores.TryGetValue(docId, out double cur);
                    // Term frequency is fixed at 1 because tokens are deduplicated per document,
                    // so a word repeated ten times counts once.
                    scores[docId] = cur + (1.0 * idf);
                }
            }

            // 2) Boost per campo: il termine compare nei campi considerati “alto segnale”
            foreach (var (docId, score) in scores.ToArray())
            {
                // The scores were copied with ToArray, so writing scores[docId] inside this loop
                // does not alter the collection being enumerated.
                var d = _docs[docId];
                double boost = 0;

                foreach (string t in terms)
                {
                    // This is a substring test on the folded field, not a token match, so the term
                    // "12" boosts inventory "AB-123". Boosts add up per term and per field: a term
                    // found in both inventory and taxon gives 5.5.
                    if (!string.IsNullOrWhiteSpace(d.Inventory) && NormalizeFoldFr(d.Inventory).Contains(t))
                        boost += 3.5;

                    if (!string.IsNullOrWhiteSpace(d.Taxon) && NormalizeFoldFr(d.Taxon).Contains(t))
                        boost += 2.0;

                    if (!string.IsNullOrWhiteSpace(d.Title) && NormalizeFoldFr(d.Title).Contains(t))
                        boost += 1.0;
                }

                // Final score = IDF sum + field boosts.
                scores[docId] = score + boost;
            }

            // 3) Output ordinato
            return scores
                .OrderByDescending(kv => kv.Value)
                .Take(maxResults)
                .Select(kv =>
                {
                    // Take keeps the highest maxResults entries, and a maxResults of zero or less
                    // returns an empty list.
                    var d = _docs[kv.Key];
                    return new SearchHit(
                        Path: d.Path,
                        Inventory: d.Inventory,
                        Taxon: d.Taxon,
                        Title: d.Title,
                        Score: kv.Value);
                })
                .ToList();
        }

        /// <summary>
        /// Any exception during parsing, including invalid JSON, yields empty fields and a search
        /// text of just the path.
        /// </summary>
        private static (string Inventory, string Taxon, string Title, string SearchText) ExtractFields(
            string path,
            string json)
        {
            string inv;
            string tax;
            string title;

            try
            {
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;

                inv = TryGetString(root,
                    "record_identity", "inventory_number") ?? "";

                title = TryGetString(root,
                    "record_identity", "designation") ?? "";

                // Designation wins, and the exhibit label title is used only when the designation
                // is missing, empty or whitespace.
                if (string.IsNullOrWhiteSpace(title))
                {
                    title = TryGetString(root,
                        "public_texts", "public_exhibit_label", "title") ?? "";
                }

                // A level that is missing or not a string becomes null, and Append skips it.
                string? kingdom = TryGetString(root,
                    "taxonomy_and_identification",
                    "scientific_classification",
                    "kingdom");
                string? phylum = TryGetString(root,
                    "taxonomy_and_identification",
                    "scientific_classification",
                    "phylum");
                string? @class = TryGetString(root,
                    "taxonomy_and_identification",
                    "scientific_classification",
                    "class");
                string? order = TryGetString(root,
                    "taxonomy_and_identification",
                    "scientific_classification",
                    "order");
                string? family = TryGetString(root,
                    "taxonomy_and_identification",
                    "scientific_classification",
                    "family");
                string? genus = TryGetString(root,
                    "taxonomy_and_identification",
                    "scientific_classification",
                    "genus");
                string? species = TryGetString(root,
                    "taxonomy_and_identification",
                    "scientific_classification",
                    "species");
                string? common = TryGetString(root,
                    "taxonomy_and_identification",
                    "scientific_classification",
                    "common_name");

                // The order runs from species up to kingdom, then the common name. For example,
                // species "rex", genus "Tyrannosaurus" and kingdom "Animalia" give "rex
                // Tyrannosaurus Animalia", and Trim removes the trailing space Append leaves.
                var sbTax = new StringBuilder();
                Append(sbTax, species);
                Append(sbTax, genus);
                Append(sbTax, family);
                Append(sbTax, order);
                Append(sbTax, @class);
                Append(sbTax, phylum);
                Append(sbTax, kingdom);
                Append(sbTax, common);
                tax = sbTax.ToString().Trim();

                // search text = TUTTO ciò che vogliamo sia matchabile (inventory, taxon, testi del record e path)
                var sb = new StringBuilder(capacity: 8_000);
                // These fields are usually appended again by AppendAllStrings. The repetition does
                // not change scores, since tokens are deduplicated per document.
                sb.Append(inv).Append(' ');
                sb.Append(title).Append(' ');
                sb.Append(tax).Append(' ');
                AppendAllStrings(root, sb);
                // Appending the path makes folder and file-name words searchable, because Tokenize
                // splits at '/', '\\' and '.'.
                sb.Append(' ').Append(path);

                return (Inventory: inv, Taxon: tax, Title: title, SearchText: sb.ToString());
            }
            catch
            {
                // fallback: JSON non leggibile, indicizziamo solo il path
                return (Inventory: "", Taxon: "", Title: "", SearchText: path);
            }
        }

        /// <summary>
        /// Walks the tree depth-first and contributes only string values. Property names, numbers,
        /// booleans and nulls are not added, so a value stored as a JSON number is not searchable
        /// through this text.
        /// </summary>
        private static void AppendAllStrings(
            JsonElement el,
            StringBuilder sb)
        {
            switch (el.ValueKind)
            {
                case JsonValueKind.String:
                    sb.Append(' ').Append(el.GetString());
                    break;

                case JsonValueKind.Object:
                    foreach (var p in el.EnumerateObject())
                        AppendAllStrings(p.Value, sb);
                    break;

                case JsonValueKind.Array:
                    foreach (var it in el.EnumerateArray())
                        AppendAllStrings(it, sb);
                    break;
            }
        }

        /// <summary>
        /// Follows the property names in order and returns null if a step is not an object, a
        /// property is missing, or the final value is not a string. For example, a numeric
        /// inventory_number gives null, which callers turn into "".
        /// </summary>
        private static string? TryGetString(JsonElement root, params string[] path)
        {
            JsonElement cur = root;
            foreach (string p in path)
            {
                if (cur.ValueKind != JsonValueKind.Object)
                    return null;

                // TryGetProperty matches names case-sensitively, so "Inventory_Number" is not
                // found.
                if (!cur.TryGetProperty(p, out cur))
                    return null;
            }

            return cur.ValueKind == JsonValueKind.String ? cur.GetString() : null;
        }

        private static void Append(
            StringBuilder sb,
            string? s)
        {
            if (string.IsNullOrWhiteSpace(s))
                return;

            sb.Append(s).Append(' ');
        }

        /// <summary>
        /// The text is folded first, and any character that is not a letter or digit ends a token.
        /// For example, "AB-12.3 Équus" yields "ab", "12", "3", "equus".
        /// </summary>
        private static IEnumerable<string> Tokenize(string? text)
        {
            text = NormalizeFoldFr(text);
            if (string.IsNullOrWhiteSpace(text))
                yield break;

            // Prendiamo SOLO lettere e cifre: ogni altro carattere separa i token.
            var sb = new StringBuilder(capacity: 64);

            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];

                if (char.IsLetterOrDigit(c))
                {
                    sb.Append(c);
                    continue;
                }

                if (sb.Length > 0)
                {
                    yield return sb.ToString();
                    sb.Clear();
                }
            }

            // The last token has no separator after it, so it is emitted here.
            if (sb.Length > 0)
                yield return sb.ToString();
        }

        /// <summary>
        /// Lowercases the text and decomposes it (FormD), which turns accents into separate
        /// non-spacing marks that are dropped. "Éléphant" becomes "elephant", while a letter with
        /// no decomposition, such as "ø", stays as it is.
        /// </summary>
        private static string NormalizeFoldFr(string? s)
        {
            if (string.IsNullOrWhiteSpace(s))
                return "";

            // fold accenti + lower. Questo fa passare "exploitánt" se qualcuno lo scrive così.
            string normalized = s.ToLowerInvariant().Normalize(NormalizationForm.FormD);
            var sb = new StringBuilder(normalized.Length);

            foreach (char ch in normalized)
            {
                var uc = System.Globalization.CharUnicodeInfo.GetUnicodeCategory(ch);
                if (uc == System.Globalization.UnicodeCategory.NonSpacingMark)
                    continue;

                sb.Append(ch);
            }

            // Recomposes the remaining characters so the folded text matches across inputs that
            // were written in different Unicode forms.
            return sb.ToString().Normalize(NormalizationForm.FormC);
        }

        /// <summary>
        /// One result row: the stored display fields plus the combined score.
        /// </summary>
        public sealed record SearchHit(
            string Path,
            string Inventory,
            string Taxon,
            string Title,
            double Score);
    }
}
