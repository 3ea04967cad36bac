/*
 * Evaluates IF/THEN data quality rules against specimen records, read either straight from a JSON
 * element or from a captured record context, by turning both into one field-id-to-text lookup that
 * a single private evaluator uses. Conditions are checked as text, number or date according to the
 * field's catalog type, and requirements are only evaluated once the condition group holds.
 * TestRule reads every JSON file under a folder into contexts first. When collection paths are
 * given and the rule's fields need cross-system data, it builds a specimen index over all of them
 * and enriches each one, then evaluates every record in a second pass. Validate and
 * GetAllowedOperators check a rule's shape with the same number and date parsers that evaluation
 * uses.
 */
using System.Collections;
using System.Globalization;
using System.Text.Json;

namespace CalteMex.DataQuality;

/// <summary>
/// Evaluates data quality rules against simple normalized field paths.
/// </summary>
public static class DataQualityRuleEngine
{
    /// <summary>Evaluates a complete rule against a native CalteMex record.</summary>
    public static bool IsViolation(
        DataQualityRule rule,
        JsonElement root)
    {
        // Runs the full evaluation and keeps only the violation flag of its result.
        return EvaluateRule(rule, root).IsViolation;
    }

    /// <summary>
    /// Evaluates a rule against the current specimen record plus optional cross-system context
    /// such as the live Locations reference status or specimen structure relationships.
    /// </summary>
    public static bool IsViolation(
        DataQualityRule rule,
        DataQualityRecordContext context)
    {
        return EvaluateRule(rule, context).IsViolation;
    }

    /// <summary>
    /// Field values come straight from the JSON document through the field catalog; no cross-system
    /// context is involved on this path.
    /// </summary>
    public static DataQualityRuleEvaluation EvaluateRule(
        DataQualityRule rule,
        JsonElement root)
    {
        ArgumentNullException.ThrowIfNull(rule);
        // The lambda captures root so that the shared evaluator can ask for any field id on
        // demand; only fields named by the rule's conditions and requirements are ever looked up.
        return EvaluateRule(rule, field => DataQualityFieldCatalog.GetValue(root, field));
    }

    public static DataQualityRuleEvaluation EvaluateRule(
        DataQualityRule rule,
        DataQualityRecordContext context)
    {
        ArgumentNullException.ThrowIfNull(rule);
        ArgumentNullException.ThrowIfNull(context);
        // The method group routes every lookup through the context instead of the raw JSON, so the
        // rule sees whatever the context holds for each field.
        return EvaluateRule(rule, context.GetValue);
    }

    /// <summary>
    /// A disabled rule, or one missing either group, gets the same (false, true) result as a rule
    /// whose conditions do not match, so callers cannot tell these cases apart.
    /// </summary>
    private static DataQualityRuleEvaluation EvaluateRule(
        DataQualityRule rule,
        Func<string, string> valueProvider)
    {
        if (!rule.Enabled || rule.Conditions.Count == 0 || rule.Requirements.Count == 0)
            return new DataQualityRuleEvaluation(false, true);

        // Conditions act as a filter. Example: with IF Genus equals a given name THEN Species is
        // not empty, records of other genera stop here and their requirements are never read.
        if (!EvaluateGroup(rule.Conditions, rule.ConditionMatch, valueProvider))
            return new DataQualityRuleEvaluation(false, true);

        // Only here does the first flag become true, and the second flag carries the outcome of
        // the requirement group.
        bool requirementsPass = EvaluateGroup(rule.Requirements, rule.RequirementMatch, valueProvider);
        return new DataQualityRuleEvaluation(true, requirementsPass);
    }

    public static bool EvaluateCondition(
        DataQualityRuleCondition condition,
        JsonElement root)
    {
        return EvaluateCondition(condition, field => DataQualityFieldCatalog.GetValue(root, field));
    }

    public static bool EvaluateCondition(
        DataQualityRuleCondition condition,
        DataQualityRecordContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        return EvaluateCondition(condition, context.GetValue);
    }

    /// <summary>
    /// An empty group is false. Any match mode other than Any is treated as all-must-match. LINQ
    /// Any and All stop at the first deciding condition, so later conditions may not be evaluated.
    /// </summary>
    private static bool EvaluateGroup(
        IReadOnlyCollection<DataQualityRuleCondition> conditions,
        DataQualityMatchMode matchMode,
        Func<string, string> valueProvider)
    {
        if (conditions.Count == 0)
            return false;

        return matchMode == DataQualityMatchMode.Any
            ? conditions.Any(condition => EvaluateCondition(condition, valueProvider))
            : conditions.All(condition => EvaluateCondition(condition, valueProvider));
    }

    private static bool EvaluateCondition(
        DataQualityRuleCondition condition,
        Func<string, string> valueProvider)
    {
        // A null condition or a field id unknown to the catalog evaluates to false instead of
        // throwing. Inside a requirement group that is matched as All, this makes the requirements
        // fail.
        if (condition == null || !DataQualityFieldCatalog.TryGet(condition.FieldId, out DataQualityFieldDefinition fieldDefinition))
            return false;

        // The provider must return a non-null string, because Trim is called on the result.
        // Trimming means a whitespace-only value counts as empty.
        string actual = valueProvider(condition.FieldId).Trim();

        // Emptiness tests return before the comparison side is resolved, so they need neither
        // Value nor CompareFieldId.
        switch (condition.Operator)
        {
            case DataQualityOperator.IsEmpty:
                return string.IsNullOrWhiteSpace(actual);

            case DataQualityOperator.IsNotEmpty:
                return !string.IsNullOrWhiteSpace(actual);
        }

        // A field-sourced comparison reads the other field through the same provider. A literal
        // treats a null Value as empty. Value2 is only read later, by the between operators.
        string comparisonValue = condition.ComparisonSource == DataQualityComparisonSource.Field
            ? valueProvider(condition.CompareFieldId).Trim()
            : (condition.Value ?? string.Empty).Trim();

        // Treat absent values as "does not conclusively match", except for literal text
        // equality tests, which compare the empty value directly.
        if (string.IsNullOrWhiteSpace(actual) || string.IsNullOrWhiteSpace(comparisonValue))
        {
            // Example: a Text field with literal Equals "" and actual "" gives true. With actual
            // "Ammonite", NotEquals "" gives true, so a blank literal works as an exists test. A
            // Number or Date field, or a field-to-field comparison, with either side empty gives
            // false even for NotEquals.
            bool allowsNotExistsStyleTextRule =
                fieldDefinition.FieldType == DataQualityFieldType.Text
                    && condition.ComparisonSource == DataQualityComparisonSource.Literal
                    && (condition.Operator == DataQualityOperator.Equals
                        || condition.Operator == DataQualityOperator.NotEquals);

            if (allowsNotExistsStyleTextRule)
            {
                bool equals = string.Equals(actual, comparisonValue, StringComparison.OrdinalIgnoreCase);
                return condition.Operator == DataQualityOperator.Equals ? equals : !equals;
            }

            return false;
        }

        // Boolean fields and any other type fall through to the case-insensitive text comparison.
        return fieldDefinition.FieldType switch
        {
            DataQualityFieldType.Number => EvaluateNumber(condition, actual, comparisonValue),
            DataQualityFieldType.Date => EvaluateDate(condition, actual, comparisonValue),
            _ => EvaluateTextOrBoolean(condition, actual, comparisonValue)
        };
    }

    /// <summary>
    /// Returns the operators that make sense for a field type. Boolean and text
    /// values only support equality and emptiness tests.
    /// </summary>
    public static IReadOnlyList<DataQualityOperator> GetAllowedOperators(DataQualityFieldType fieldType)
    {
        // Validation uses this list, but evaluation does not consult it. An ordering operator on a
        // text field still evaluates, and gives false in EvaluateTextOrBoolean.
        return fieldType switch
        {
            DataQualityFieldType.Number => new[]
            {
                DataQualityOperator.Equals,
                DataQualityOperator.NotEquals,
                DataQualityOperator.IsEmpty,
                DataQualityOperator.IsNotEmpty,
                DataQualityOperator.GreaterThan,
                DataQualityOperator.GreaterThanOrEqual,
                DataQualityOperator.LessThan,
                DataQualityOperator.LessThanOrEqual,
                DataQualityOperator.BetweenInclusive
            },
            DataQualityFieldType.Date => new[]
            {
                DataQualityOperator.Equals,
                DataQualityOperator.NotEquals,
                DataQualityOperator.IsEmpty,
                DataQualityOperator.IsNotEmpty,
                DataQualityOperator.Before,
                DataQualityOperator.OnOrBefore,
                DataQualityOperator.After,
                DataQualityOperator.OnOrAfter,
                DataQualityOperator.BetweenInclusive
            },
            _ => new[]
            {
                DataQualityOperator.Equals,
                DataQualityOperator.NotEquals,
                DataQualityOperator.IsEmpty,
                DataQualityOperator.IsNotEmpty
            }
        };
    }

    /// <summary>
    /// Evaluates a rule against every record in the fossils folder without modifying anything.
    /// Records that cannot be read or parsed are ignored.
    /// </summary>
    public static IReadOnlyList<DataQualityRuleViolation> TestRule(DataQualityRule rule, string fossilsFolder, CancellationToken cancellationToken = default)
    {
        // Passing null collection paths means no cross-system data is loaded.
        return TestRule(rule, fossilsFolder, null, cancellationToken);
    }

    /// <summary>
    /// Evaluates a rule against every record with optional cross-system context.
    /// No record, reference, or database data is modified by the test.
    /// </summary>
    public static IReadOnlyList<DataQualityRuleViolation> TestRule(DataQualityRule rule, string fossilsFolder, Collections.CollectionPaths? collectionPaths, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(rule);
        // A blank folder name throws, while a folder that does not exist only yields an empty
        // result.
        ArgumentException.ThrowIfNullOrWhiteSpace(fossilsFolder);

        if (!Directory.Exists(fossilsFolder))
            return Array.Empty<DataQualityRuleViolation>();

        // Every record is held in memory before any is evaluated, because the specimen index below
        // is built from the complete set before any single record is enriched.
        var records = new List<(DataQualityRecordContext Context, string Inventory, string Taxon)>();

        // The search is recursive, so records in every subfolder are included.
        foreach (string path in Directory.EnumerateFiles(fossilsFolder, "*.json", SearchOption.AllDirectories))
        {
            // Cancellation throws OperationCanceledException and discards everything collected so
            // far.
            cancellationToken.ThrowIfCancellationRequested();

            try
            {
                string json = Storage.SharedJsonFileStore.ReadText(path, false);
                using var document = JsonDocument.Parse(json, new JsonDocumentOptions
                {
                    AllowTrailingCommas = true,
                    CommentHandling = JsonCommentHandling.Skip
                });
                var context = DataQualityRecordContext.Capture(
                    document.RootElement,
                    path,
                    collectionPaths?.DataFolder);
                string inventory = context.GetValue("Record.InventoryNumber");
                string genus = context.GetValue("Taxonomy.Genus");
                string species = context.GetValue("Taxonomy.Species");
                // Blank parts are dropped before joining. Example: genus "Ammonites" with an empty
                // species gives "Ammonites", and two empty parts give "".
                string taxon = string.Join(" ", new[] { genus, species }.Where(value => !string.IsNullOrWhiteSpace(value)));
                records.Add((context, inventory, taxon));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidDataException)
            {
                // Unreadable or malformed records are skipped.
            }
        }

        // The scope is derived from the rule's own fields, so only the caches that the rule refers
        // to are loaded. With no collection paths or a None scope, nothing is loaded and the
        // contexts stay as captured.
        DataQualityCrossSystemScope scope = GetRequiredCrossSystemScope(rule);
        if (collectionPaths != null && scope != DataQualityCrossSystemScope.None)
        {
            var resolver = DataQualityCrossSystemResolver.Load(collectionPaths, scope, cancellationToken);
            // The order matters: the index is prepared over all contexts, and only then is each
            // context enriched.
            resolver.PrepareSpecimenIndex(records.Select(record => record.Context));
            foreach (var record in records)
                resolver.Enrich(record.Context);
        }

        var violations = new List<DataQualityRuleViolation>();

        foreach (var record in records)
        {
            // Cancellation is checked again here, because this second pass can also run long.
            cancellationToken.ThrowIfCancellationRequested();
            // The inventory number and taxon were read before enrichment, and the violation
            // carries those values.
            if (IsViolation(rule, record.Context))
                violations.Add(new DataQualityRuleViolation(rule, record.Context.RecordPath, record.Inventory, record.Taxon));
        }

        return violations;
    }

    /// <summary>Returns the cross-system caches required by this rule.</summary>
    public static DataQualityCrossSystemScope GetRequiredCrossSystemScope(DataQualityRule rule)
    {
        ArgumentNullException.ThrowIfNull(rule);
        DataQualityCrossSystemScope scope = DataQualityCrossSystemScope.None;
        // Conditions and requirements both contribute, and their flags are OR-ed together. A
        // CompareFieldId only counts when the comparison source is Field, so a leftover id under a
        // literal comparison loads no cache.
        foreach (DataQualityRuleCondition condition in rule.Conditions.Concat(rule.Requirements))
        {
            scope |= GetRequiredCrossSystemScope(condition.FieldId);
            if (condition.ComparisonSource == DataQualityComparisonSource.Field)
                scope |= GetRequiredCrossSystemScope(condition.CompareFieldId);
        }
        return scope;
    }

    /// <summary>
    /// Gives the union of the scopes of many rules, so a single resolver load can cover a batch of
    /// rules.
    /// </summary>
    public static DataQualityCrossSystemScope GetRequiredCrossSystemScope(IEnumerable<DataQualityRule> rules)
    {
        ArgumentNullException.ThrowIfNull(rules);
        DataQualityCrossSystemScope scope = DataQualityCrossSystemScope.None;
        foreach (DataQualityRule rule in rules)
            scope |= GetRequiredCrossSystemScope(rule);
        return scope;
    }

    /// <summary>
    /// A null or blank id gives None. Location and Structure ids must match exactly and are
    /// case-sensitive. Loan, Stratigraphy and Inventory use case-insensitive prefixes, and the
    /// first test that matches decides. A Stratigraphy field needs that scope only when the catalog
    /// knows it and it lists no JSON paths. Example: "loan.Status" gives Loans.
    /// </summary>
    private static DataQualityCrossSystemScope GetRequiredCrossSystemScope(string? fieldId)
    {
        string field = (fieldId ?? string.Empty).Trim();
        if (field == "Location.CurrentReferenceStatus"
            || field == "Location.HomeReferenceStatus")
        {
            return DataQualityCrossSystemScope.Locations;
        }

        if (field.StartsWith("Loan.", StringComparison.OrdinalIgnoreCase))
            return DataQualityCrossSystemScope.Loans;

        if (field == "Structure.ParentExists"
            || field == "Structure.ParentInventoryNumber"
            || field == "Structure.HasChildren")
        {
            return DataQualityCrossSystemScope.Structure;
        }

        if (field.StartsWith("Stratigraphy.", StringComparison.OrdinalIgnoreCase)
            && DataQualityFieldCatalog.TryGet(field, out DataQualityFieldDefinition definition)
            && definition.JsonPaths.Count == 0)
        {
            return DataQualityCrossSystemScope.Stratigraphy;
        }

        if (field.StartsWith("Inventory.", StringComparison.OrdinalIgnoreCase))
            return DataQualityCrossSystemScope.Inventory;

        return DataQualityCrossSystemScope.None;
    }

    /// <summary>
    /// Returns the first problem found as a user-facing message, or an empty string when the rule
    /// is valid. The rule must be non-null. Enabled is not checked. Conditions are checked before
    /// requirements, each in list order.
    /// </summary>
    public static string Validate(DataQualityRule rule)
    {
        if (string.IsNullOrWhiteSpace(rule.Name))
            return "Enter a rule name.";

        if (rule.Conditions.Count == 0)
            return "Add at least one IF condition.";

        if (rule.Requirements.Count == 0)
            return "Add at least one THEN requirement.";

        foreach (DataQualityRuleCondition condition in rule.Conditions.Concat(rule.Requirements))
        {
            string error = ValidateCondition(condition);

            if (!string.IsNullOrWhiteSpace(error))
                return error;
        }

        return string.Empty;
    }

    /// <summary>
    /// An operator not listed here falls back to its enum name.
    /// </summary>
    public static string OperatorText(DataQualityOperator op)
    {
        return op switch
        {
            DataQualityOperator.Equals => "Equals",
            DataQualityOperator.NotEquals => "Does not equal",
            DataQualityOperator.IsEmpty => "Is empty",
            DataQualityOperator.IsNotEmpty => "Is not empty",
            DataQualityOperator.GreaterThan => "Greater than",
            DataQualityOperator.GreaterThanOrEqual => "Greater than or equal",
            DataQualityOperator.LessThan => "Less than",
            DataQualityOperator.LessThanOrEqual => "Less than or equal",
            DataQualityOperator.Before => "Before",
            DataQualityOperator.OnOrBefore => "On or before",
            DataQualityOperator.After => "After",
            DataQualityOperator.OnOrAfter => "On or after",
            DataQualityOperator.BetweenInclusive => "Between (inclusive)",
            _ => op.ToString()
        };
    }

    /// <summary>
    /// Uses an ordinal, case-insensitive comparison, so "TRUE" equals "true". Boolean fields are
    /// compared as plain text, so "yes" and "true" differ. Ordering operators give false.
    /// </summary>
    private static bool EvaluateTextOrBoolean(
        DataQualityRuleCondition condition,
        string actual,
        string comparisonValue)
    {
        bool equal = string.Equals(actual, comparisonValue, StringComparison.OrdinalIgnoreCase);

        return condition.Operator switch
        {
            DataQualityOperator.Equals => equal,
            DataQualityOperator.NotEquals => !equal,
            _ => false
        };
    }

    /// <summary>
    /// If either side does not parse, the result is false even for NotEquals. Equality is tolerant,
    /// which is why the or-equal operators add NumbersEqual to the strict comparison.
    /// </summary>
    private static bool EvaluateNumber(
        DataQualityRuleCondition condition,
        string actualValue,
        string comparisonValue)
    {
        if (!TryParseNumber(actualValue, out double actual) ||
            !TryParseNumber(comparisonValue, out double reference))
        {
            return false;
        }

        return condition.Operator switch
        {
            DataQualityOperator.Equals => NumbersEqual(actual, reference),
            DataQualityOperator.NotEquals => !NumbersEqual(actual, reference),
            DataQualityOperator.GreaterThan => actual > reference,
            DataQualityOperator.GreaterThanOrEqual => actual > reference || NumbersEqual(actual, reference),
            DataQualityOperator.LessThan => actual < reference,
            DataQualityOperator.LessThanOrEqual => actual < reference || NumbersEqual(actual, reference),
            DataQualityOperator.BetweenInclusive =>
                TryParseNumber(condition.Value2, out double upper) &&
                NumberBetween(actual, reference, upper),
            _ => false
        };
    }

    /// <summary>
    /// Equals compares exact instants. Example: "2020-01-01" is local midnight, so it is not equal
    /// to "2020-01-01 10:00".
    /// </summary>
    private static bool EvaluateDate(
        DataQualityRuleCondition condition,
        string actualValue,
        string comparisonValue)
    {
        if (!TryParseDate(actualValue, out DateTimeOffset actual) ||
            !TryParseDate(comparisonValue, out DateTimeOffset reference))
        {
            return false;
        }

        int comparison = DateTimeOffset.Compare(actual, reference);

        return condition.Operator switch
        {
            DataQualityOperator.Equals => comparison == 0,
            DataQualityOperator.NotEquals => comparison != 0,
            DataQualityOperator.Before => comparison < 0,
            DataQualityOperator.OnOrBefore => comparison <= 0,
            DataQualityOperator.After => comparison > 0,
            DataQualityOperator.OnOrAfter => comparison >= 0,
            DataQualityOperator.BetweenInclusive =>
                TryParseDate(condition.Value2, out DateTimeOffset upper) &&
                DateBetween(actual, reference, upper),
            _ => false
        };
    }

    /// <summary>
    /// Checks run in this order: field known, operator allowed, emptiness shortcut, between source,
    /// field comparison, then literal values. Text and Boolean literals are only required to be
    /// non-blank, never parsed.
    /// </summary>
    private static string ValidateCondition(DataQualityRuleCondition condition)
    {
        if (!DataQualityFieldCatalog.TryGet(condition.FieldId, out DataQualityFieldDefinition field))
            return "One of the rule fields is not recognized by this version of CalteMex.";

        var allowedOperators = GetAllowedOperators(field.FieldType);

        if (!allowedOperators.Contains(condition.Operator))
        {
            return $"{field.FullDisplayName} cannot use the operator '{OperatorText(condition.Operator)}'.";
        }

        // Emptiness tests need no operand, so any leftover Value or CompareFieldId is ignored.
        if (condition.Operator is DataQualityOperator.IsEmpty or DataQualityOperator.IsNotEmpty)
            return string.Empty;

        // Between takes its upper bound only from Value2, and this check comes before the Field
        // branch, so a field source can never reach the between operators.
        if (condition.Operator == DataQualityOperator.BetweenInclusive
            && condition.ComparisonSource == DataQualityComparisonSource.Field)
        {
            return "Between comparisons currently use two literal values; select Value instead of Field.";
        }

        if (condition.ComparisonSource == DataQualityComparisonSource.Field)
        {
            if (!DataQualityFieldCatalog.TryGet(condition.CompareFieldId, out DataQualityFieldDefinition right))
                return "Choose a valid comparison field.";

            // Types must match exactly. A Number field compared against a Date field is rejected
            // here, before either value is parsed.
            if (field.FieldType != right.FieldType)
            {
                return $"Field-to-field comparisons require matching data types. {field.DisplayName} is {field.FieldType}; {right.DisplayName} is {right.FieldType}.";
            }

            return string.Empty;
        }

        // Example: Greater than on a Number field with a blank Value gives "'Greater than'
        // requires a value."
        if (string.IsNullOrWhiteSpace(condition.Value))
            return $"'{OperatorText(condition.Operator)}' requires a value.";

        if (field.FieldType == DataQualityFieldType.Number && !TryParseNumber(condition.Value, out _))
            return $"Enter a valid number for {field.DisplayName}.";

        if (field.FieldType == DataQualityFieldType.Date && !TryParseDate(condition.Value, out _))
            return $"Enter a valid date for {field.DisplayName}.";

        if (condition.Operator == DataQualityOperator.BetweenInclusive)
        {
            if (string.IsNullOrWhiteSpace(condition.Value2))
                return $"Between requires both a lower and upper value.";

            if (field.FieldType == DataQualityFieldType.Number && !TryParseNumber(condition.Value2, out _))
                return $"Enter a valid upper number for {field.DisplayName}.";

            if (field.FieldType == DataQualityFieldType.Date && !TryParseDate(condition.Value2, out _))
                return $"Enter a valid upper date for {field.DisplayName}.";
        }

        return string.Empty;
    }

    /// <summary>
    /// The invariant culture, without group separators, is tried first and the current culture
    /// only if that fails. So a stored JSON number reads "1.5" as 1.5 in any culture, while a
    /// decimal comma, as in "1,5" under de-DE, is not taken for a group separator and reads 1.5 in
    /// the current culture.
    /// </summary>
    private static bool TryParseNumber(string? value, out double number)
    {
        // A null value becomes "" and fails both parses, so the method returns false.
        value = (value ?? string.Empty).Trim();

        // Treat stored JSON numbers and user-entered values consistently.
        return double.TryParse(
                   value,
                   NumberStyles.Float,
                   CultureInfo.InvariantCulture,
                   out number)
               || double.TryParse(
                   value,
                   NumberStyles.Float | NumberStyles.AllowThousands,
                   CultureInfo.CurrentCulture,
                   out number);
    }

    /// <summary>
    /// Null or blank text fails all three attempts, so the method returns false.
    /// </summary>
    private static bool TryParseDate(string? text, out DateTimeOffset date)
    {
        text = (text ?? string.Empty).Trim();

        // AssumeLocal gives offset-less text the local offset, and both sides are parsed the same
        // way. A date-only value becomes local midnight. ISO dates, as records and the
        // cross-system fields store them, are read invariantly first, so a culture with another
        // calendar (th-TH) does not shift their year. Other text is read in the current culture
        // before the invariant one, so under en-GB "03/04/2020" is 3 April, as "25/12/2020" is
        // 25 December.
        return DateTimeOffset.TryParseExact(
                   text,
                   new[] { "yyyy-MM-dd", "yyyy-MM-dd HH:mm" },
                   CultureInfo.InvariantCulture,
                   DateTimeStyles.AllowWhiteSpaces | DateTimeStyles.AssumeLocal,
                   out date)
               || DateTimeOffset.TryParse(
                   text,
                   CultureInfo.CurrentCulture,
                   DateTimeStyles.AllowWhiteSpaces | DateTimeStyles.AssumeLocal,
                   out date)
               || DateTimeOffset.TryParse(
                   text,
                   CultureInfo.InvariantCulture,
                   DateTimeStyles.AllowWhiteSpaces | DateTimeStyles.AssumeLocal,
                   out date);
    }

    /// <summary>
    /// The tolerance is relative to the larger magnitude and never smaller than 1e-9. Example: 1e12
    /// and 1e12+500 have a scale of 1e12 and a tolerance of 1000, so they are equal. 0.1+0.2 and
    /// 0.3 are also equal.
    /// </summary>
    private static bool NumbersEqual(double left, double right)
    {
        double scale = Math.Max(1d, Math.Max(Math.Abs(left), Math.Abs(right)));
        return Math.Abs(left - right) <= scale * 1e-9;
    }

    /// <summary>
    /// The bounds may come in either order, and both are inclusive, with no tolerance. Example:
    /// Value 10, Value2 5 and a value of 7 give the range 5 to 10, so the result is true.
    /// </summary>
    private static bool NumberBetween(double value, double first, double second)
    {
        double lower = Math.Min(first, second);
        double upper = Math.Max(first, second);
        return value >= lower && value <= upper;
    }

    /// <summary>
    /// Works the same way for dates: the bounds are ordered first, then the value is checked
    /// inclusively against both ends.
    /// </summary>
    private static bool DateBetween(
        DateTimeOffset value,
        DateTimeOffset first,
        DateTimeOffset second)
    {
        var lower = first <= second ? first : second;
        var upper = first <= second ? second : first;

        return value >= lower && value <= upper;
    }
}
