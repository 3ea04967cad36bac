/*
 * Exercises data-quality rules built from the named templates: against records in a
 * TempCollection, against single JSON roots, and through the analytics snapshot with a stored rule
 * and an accepted exception. The culture tests switch CurrentCulture and restore it in finally,
 * checking that values typed into a condition follow the culture while values stored in a record
 * are read as written. The last two tests show the work dashboard and answer its dialogs from a
 * timer, as the window tests do. Root and Acquired clone their elements so they stay usable after
 * the document is disposed.
 */
using System.Globalization;
using System.Text.Json;
using CalteMex.Analytics;
using CalteMex.DataQuality;
using CalteMex.UI;
using DataQualityForms;

using static CalteMex.Tests.WindowTestSupport;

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
        // The template is found by its exact title, arrow included; Single throws if none or two
        // match.
        DataQualityRule rule = DataQualityRuleTemplates.All.Single(template => template.Title == "Genus → Family").CreateRule();

        // A-1 has a genus and no family; B-2 has both; C-3 has no genus, so the rule does not
        // apply to it.
        DataQualityRuleViolation violation = Assert.Single(DataQualityRuleEngine.TestRule(rule, collection.Paths.FossilsFolder));
        Assert.Equal("A-1", violation.InventoryNumber);

        // The collection's rule is evaluated by Analytics; an accepted exception silences its one violation.
        new DataQualityRuleStore(collection.Paths).Save(new DataQualityRuleSet { Rules = { rule } });
        CollectionAnalyticsSnapshot before = CollectionAnalyticsService.Analyze(collection.Definition, collection.Paths.FossilsFolder, null);
        // Two evaluations apply, for A-1 and B-2; C-3 is left out for lacking a genus.
        Assert.Equal(2, before.ApplicableRuleEvaluationCount);
        Assert.Equal(1, before.RuleViolationCount);

        DataQualityRecordContext context;
        // Capture runs while the document is still open, inside the using.
        using (JsonDocument document = JsonDocument.Parse(File.ReadAllText(missingFamily)))
            context = DataQualityRecordContext.Capture(document.RootElement, missingFamily, collection.Paths.DataFolder);
        // Stores an exception for A-1 under this rule's id, with a reason and a user name.
        new DataQualityExceptionStore(collection.Paths).Add(rule.Id, context, "A-1", "Family under revision", "tester");

        CollectionAnalyticsSnapshot after = CollectionAnalyticsService.Analyze(collection.Definition, collection.Paths.FossilsFolder, null);
        Assert.Equal(0, after.RuleViolationCount);
        Assert.Equal(1, after.AcceptedRuleExceptionCount);
        // With its one violation accepted, every applicable evaluation counts as compliant.
        Assert.Equal(100.0, after.RuleComplianceScore);
    }

    [Fact]
    public void Conditions_compare_numbers_and_fields_and_treat_empty_values_as_not_matching()
    {
        DataQualityRule ageRange = DataQualityRuleTemplates.All.Single(template => template.Title == "Valid geological age range").CreateRule();

        // A minimum of 460 above a maximum of 458 breaks the rule.
        Assert.True(Evaluate(ageRange, "{\"geology_and_context\":{\"geological_age\":{\"age_minimum\":460,\"age_maximum\":458}}}").IsViolation);
        // The minimum stored as the text "443" is still read as a number, and 443 is not above
        // 458.
        Assert.False(Evaluate(ageRange, "{\"geology_and_context\":{\"geological_age\":{\"age_minimum\":\"443\",\"age_maximum\":458}}}").IsViolation);
        // One age missing: the IF group is not met, so the rule does not apply.
        Assert.False(Evaluate(ageRange, "{\"geology_and_context\":{\"geological_age\":{\"age_minimum\":460}}}").Applies);

        // The bounds are given high then low; 7.5 still counts as between 5 and 10.
        var between = new DataQualityRuleCondition { FieldId = "Physical.MatrixWidth", Operator = DataQualityOperator.BetweenInclusive, Value = "10", Value2 = "5" };
        Assert.True(DataQualityRuleEngine.EvaluateCondition(between, Root("{\"physical_description\":{\"matrix_description_2\":{\"matrix_width\":\"7.5\"}}}")));
        // A value that is not a number never matches.
        Assert.False(DataQualityRuleEngine.EvaluateCondition(between, Root("{\"physical_description\":{\"matrix_description_2\":{\"matrix_width\":\"n/a\"}}}")));

        // A rule with IF conditions and no requirement is refused with this message.
        Assert.Equal("Add at least one THEN requirement.", DataQualityRuleEngine.Validate(new DataQualityRule { Name = "x", Conditions = { between } }));
        // A numeric operator on the genus, a text field, is refused.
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
        // P-1a names P-1 as its parent, which is in the collection; X-9 names a fresh Guid that no
        // record has.
        collection.WriteRecord("P-1a.json", "P-1a", parentId: parent.ToString());
        collection.WriteRecord("X-9.json", "X-9", parentId: Guid.NewGuid().ToString());
        DataQualityRule rule = DataQualityRuleTemplates.All.Single(template => template.Title == "Sub-specimen → Existing parent").CreateRule();

        // The rule needs the collection's structure, so the paths are passed to TestRule below.
        Assert.Equal(DataQualityCrossSystemScope.Structure, DataQualityRuleEngine.GetRequiredCrossSystemScope(rule));
        DataQualityRuleViolation violation = Assert.Single(DataQualityRuleEngine.TestRule(rule, collection.Paths.FossilsFolder, collection.Paths));
        Assert.Equal("X-9", violation.InventoryNumber);
    }

    [Fact]
    public void Number_conditions_read_a_decimal_comma_under_a_comma_culture_and_a_stored_json_number_as_written()
    {
        CultureInfo culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            // Typed as a German user types it: 2.5.
            var wider = new DataQualityRuleCondition { FieldId = "Physical.MatrixWidth", Operator = DataQualityOperator.GreaterThan, Value = "2,5" };
            // An empty string means the rule is valid; "2,5" reads as 2.5 under de-DE.
            Assert.Equal(string.Empty, DataQualityRuleEngine.Validate(new DataQualityRule { Name = "x", Conditions = { wider }, Requirements = { wider } }));
            // A stored JSON number 3.5 is above 2.5.
            Assert.True(DataQualityRuleEngine.EvaluateCondition(wider, Root("{\"physical_description\":{\"matrix_description_2\":{\"matrix_width\":3.5}}}")));
            Assert.False(DataQualityRuleEngine.EvaluateCondition(wider, Root("{\"physical_description\":{\"matrix_description_2\":{\"matrix_width\":1.5}}}")));
            // The text "1,5" stored in the record does not count as above 2.5.
            Assert.False(DataQualityRuleEngine.EvaluateCondition(wider, Root("{\"physical_description\":{\"matrix_description_2\":{\"matrix_width\":\"1,5\"}}}")));
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }
    }

    [Fact]
    public void Date_conditions_read_typed_dates_day_first_under_a_day_first_culture_and_stored_iso_dates_as_written()
    {
        CultureInfo culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = new CultureInfo("en-GB");
        try
        {
            // 3 April 2020, and April 2020 as typed in a British culture.
            var before = new DataQualityRuleCondition { FieldId = "Provenance.AcquisitionDate", Operator = DataQualityOperator.Before, Value = "03/04/2020" };
            var april = new DataQualityRuleCondition { FieldId = "Provenance.AcquisitionDate", Operator = DataQualityOperator.BetweenInclusive, Value = "01/04/2020", Value2 = "30/04/2020" };
            // 20 March 2020 is before 3 April 2020.
            Assert.True(DataQualityRuleEngine.EvaluateCondition(before, Acquired("2020-03-20")));
            // The range is 1 to 30 April 2020 read day first; 10 February lies outside it and 15
            // April inside.
            Assert.False(DataQualityRuleEngine.EvaluateCondition(april, Acquired("2020-02-10")));
            Assert.True(DataQualityRuleEngine.EvaluateCondition(april, Acquired("2020-04-15")));

            // A Thai user types 3 April 2020 in the Buddhist calendar; the record keeps its ISO date.
            CultureInfo.CurrentCulture = new CultureInfo("th-TH");
            var after = new DataQualityRuleCondition { FieldId = "Provenance.AcquisitionDate", Operator = DataQualityOperator.After, Value = "03/04/2563" };
            // 2563 in the Buddhist calendar is 2020, so 20 April 2020 is after the typed 3 April.
            Assert.True(DataQualityRuleEngine.EvaluateCondition(after, Acquired("2020-04-20")));
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }
    }

    [Fact]
    public void The_work_dashboard_shows_a_failed_load_and_a_task_added_after_it_does_not_replace_the_stored_items()
    {
        using var collection = new TempCollection();
        var store = new WorkQueueStore(collection.Paths);
        // Two stored items that the dashboard must not lose.
        store.Save(new WorkQueueData { Items = { new WorkItem { Title = "Prepare A-1" }, new WorkItem { Title = "Photograph B-2" } } });

        using var form = new WorkDashboardForm(collection.Paths, ProfileCatalog.GetBuiltIn(UserProfile.Beginner), new NavigationActions(), false);
        // Another program holds the work item file while the dashboard loads.
        using (new FileStream(store.FilePath, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
        {
            // The file is opened with FileShare.None, so the dashboard cannot read it while it
            // loads.
            form.Show();
            Pump(TimeSpan.FromMilliseconds(200));
        }
        // The failed load is shown on a visible label rather than as an empty list.
        Assert.Contains(All(form).OfType<Label>(), label => label.Visible && label.Text.Contains("could not be loaded"));

        // The file is free again when the user adds a task; any message shown is answered.
        using var answer = new Timer { Interval = 200 };
        // The add dialog gets a title and is confirmed; every other box, such as a message, is
        // closed.
        answer.Tick += (_, _) =>
        {
            foreach (Form open in Application.OpenForms.Cast<Form>().Where(open => open != form).ToList())
            {
                if (open is WorkItemForm dialog)
                {
                    // The control in column 1, row 1 of the dialog's first table is the one filled
                    // with the title.
                    All(dialog).OfType<TableLayoutPanel>().First().GetControlFromPosition(1, 1)!.Text = "Label drawer 3";
                    All(dialog).OfType<Button>().Single(button => button.Text == "Add").PerformClick();
                }
                else
                {
                    open.Close();
                }
            }
        };
        answer.Start();
        // PerformClick waits while the add dialog is modal; the dialog's message loop keeps the
        // timer ticking.
        All(form).OfType<Button>().Single(button => button.Text == "Add task...").PerformClick();
        answer.Stop();
        form.Close();

        // The first two items are still the stored ones, so the task added after the failed load
        // was appended, not saved over them.
        Assert.Equal(new[] { "Prepare A-1", "Photograph B-2" }, store.Load().Items.Select(item => item.Title).Take(2));
    }

    [Fact]
    public void Refreshing_the_work_dashboard_disposes_the_cards_it_replaces()
    {
        using var collection = new TempCollection();
        using var form = new WorkDashboardForm(collection.Paths, ProfileCatalog.GetBuiltIn(UserProfile.Beginner), new NavigationActions(), false);
        form.Show();
        Pump(TimeSpan.FromMilliseconds(200));
        // The card is the parent of its title label.
        Control card = All(form).OfType<Label>().First(label => label.Text == "Missing images").Parent!;

        All(form).OfType<Button>().Single(button => button.Text == "Refresh").PerformClick();

        // The replaced card is disposed, and a new one with the same title is in view.
        Assert.True(card.IsDisposed);
        Assert.Contains(All(form).OfType<Label>(), label => label.Text == "Missing images" && !label.IsDisposed);
        form.Close();
    }

    private static JsonElement Acquired(string date)
        => Root("{\"provenance\":{\"acquisition_details\":{\"date\":\"" + date + "\"}}}");

    private static DataQualityRuleEvaluation Evaluate(DataQualityRule rule, string json)
    {
        using JsonDocument document = JsonDocument.Parse(json);
        return DataQualityRuleEngine.EvaluateRule(rule, document.RootElement);
    }

    private static JsonElement Root(string json)
    {
        using JsonDocument document = JsonDocument.Parse(json);
        // Clone gives an element that stays usable after the document is disposed.
        return document.RootElement.Clone();
    }
}
