using System.Text.Json;
using CalteMex.Analytics;
using CalteMex.DataQuality;

namespace CalteMex.Tests.Quality;

public class DataQualityTests
{
    [Fact]
    public void Rule_reports_a_matching_record_not_a_compliant_one_and_an_exception_silences_it()
    {
        using var collection = new TempCollection();
        string missingFamily = collection.WriteRecord("A-1.json", "A-1", genus: "Isotelus");
        collection.WriteRecord("B-2.json", "B-2", genus: "Prasopora", family: "Prasoporidae");
        collection.WriteRecord("C-3.json", "C-3");
        // The template is looked up by its exact title. Single throws if that title is renamed or
        // duplicated.
        DataQualityRule rule = DataQualityRuleTemplates.All.Single(template => template.Title == "Genus → Family").CreateRule();

        // A-1 has a genus but no family, so it violates the rule. B-2 complies. C-3 has no genus,
        // so the rule does not apply to it.
        DataQualityRuleViolation violation = Assert.Single(DataQualityRuleEngine.TestRule(rule, collection.Paths.FossilsFolder));
        Assert.Equal("A-1", violation.InventoryNumber);

        // The collection's rule is evaluated by Analytics; an accepted exception silences its one violation.
        new DataQualityRuleStore(collection.Paths).Save(new DataQualityRuleSet { Rules = { rule } });
        CollectionAnalyticsSnapshot before = CollectionAnalyticsService.Analyze(collection.Definition, collection.Paths.FossilsFolder, null);
        // The two applicable records are A-1 and B-2. C-3 is not counted.
        Assert.Equal(2, before.ApplicableRuleEvaluationCount);
        Assert.Equal(1, before.RuleViolationCount);

        DataQualityRecordContext context;
        using (JsonDocument document = JsonDocument.Parse(File.ReadAllText(missingFamily)))
            context = DataQualityRecordContext.Capture(document.RootElement, missingFamily, collection.Paths.DataFolder);
        new DataQualityExceptionStore(collection.Paths).Add(rule.Id, context, "A-1", "Family under revision", "tester");

        CollectionAnalyticsSnapshot after = CollectionAnalyticsService.Analyze(collection.Definition, collection.Paths.FossilsFolder, null);
        Assert.Equal(0, after.RuleViolationCount);
        Assert.Equal(1, after.AcceptedRuleExceptionCount);
        // With its only violation excepted, the rule scores full compliance.
        Assert.Equal(100.0, after.RuleComplianceScore);
    }

    [Fact]
    public void Conditions_compare_numbers_and_fields_and_treat_empty_values_as_not_matching()
    {
        DataQualityRule ageRange = DataQualityRuleTemplates.All.Single(template => template.Title == "Valid geological age range").CreateRule();

        // A minimum of 460 above a maximum of 458 is a violation.
        Assert.True(Evaluate(ageRange, "{\"geology_and_context\":{\"geological_age\":{\"age_minimum\":460,\"age_maximum\":458}}}").IsViolation);
        // "443" is stored as text but is still compared as a number, below 458.
        Assert.False(Evaluate(ageRange, "{\"geology_and_context\":{\"geological_age\":{\"age_minimum\":\"443\",\"age_maximum\":458}}}").IsViolation);
        // One age missing: the IF group is not met, so the rule does not apply.
        Assert.False(Evaluate(ageRange, "{\"geology_and_context\":{\"geological_age\":{\"age_minimum\":460}}}").Applies);

        // The bounds are given high first (10, then 5). 7.5 still matches, so the order of Value
        // and Value2 does not matter.
        var between = new DataQualityRuleCondition { FieldId = "Physical.MatrixWidth", Operator = DataQualityOperator.BetweenInclusive, Value = "10", Value2 = "5" };
        Assert.True(DataQualityRuleEngine.EvaluateCondition(between, Root("{\"physical_description\":{\"matrix_description_2\":{\"matrix_width\":\"7.5\"}}}")));
        // A value that is not a number never matches a numeric operator.
        Assert.False(DataQualityRuleEngine.EvaluateCondition(between, Root("{\"physical_description\":{\"matrix_description_2\":{\"matrix_width\":\"n/a\"}}}")));

        // Validate returns the message text itself, and it is compared word for word.
        Assert.Equal("Add at least one THEN requirement.", DataQualityRuleEngine.Validate(new DataQualityRule { Name = "x", Conditions = { between } }));
        // A numeric operator on the genus text field is rejected.
        Assert.Contains("cannot use the operator", DataQualityRuleEngine.Validate(new DataQualityRule
        {
            Name = "x",
            Conditions = { new DataQualityRuleCondition { FieldId = "Taxonomy.Genus", Operator = DataQualityOperator.GreaterThan, Value = "1" } },
            Requirements = { between }
        }));
    }

    [Fact]
    public void Cross_system_rule_reports_a_sub_specimen_whose_parent_is_not_in_the_collection()
    {
        using var collection = new TempCollection();
        Guid parent = Guid.NewGuid();
        collection.WriteRecord("P-1.json", "P-1", uniqueId: parent);
        // P-1a points to P-1, which exists in the collection.
        collection.WriteRecord("P-1a.json", "P-1a", parentId: parent.ToString());
        // X-9 points to a fresh id that no record carries.
        collection.WriteRecord("X-9.json", "X-9", parentId: Guid.NewGuid().ToString());
        DataQualityRule rule = DataQualityRuleTemplates.All.Single(template => template.Title == "Sub-specimen → Existing parent").CreateRule();

        Assert.Equal(DataQualityCrossSystemScope.Structure, DataQualityRuleEngine.GetRequiredCrossSystemScope(rule));
        // The collection paths supply the Structure scope that the rule requires. Only X-9 is
        // reported.
        DataQualityRuleViolation violation = Assert.Single(DataQualityRuleEngine.TestRule(rule, collection.Paths.FossilsFolder, collection.Paths));
        Assert.Equal("X-9", violation.InventoryNumber);
    }

    private static DataQualityRuleEvaluation Evaluate(DataQualityRule rule, string json)
    {
        using JsonDocument document = JsonDocument.Parse(json);
        return DataQualityRuleEngine.EvaluateRule(rule, document.RootElement);
    }

    private static JsonElement Root(string json)
    {
        using JsonDocument document = JsonDocument.Parse(json);
        // The element is cloned because the document is disposed on return, and an element of a
        // disposed document cannot be read.
        return document.RootElement.Clone();
    }
}
