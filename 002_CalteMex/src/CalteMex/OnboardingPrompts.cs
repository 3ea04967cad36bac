using System.Text.Json;
using CalteMex.Collections;

namespace TaxonomyImpact;

/// <summary>What the user chose when a specimen is about to be created on an incomplete site.</summary>
internal enum SiteCompletionChoice
{
    Continue,
    CompleteSite,
    Cancel
}

/// <summary>
/// The guided prompts of the main window: the invitation to leave the demo collection, the site
/// check before the first specimen and the first-specimen welcome. Dismissals are kept in the
/// settings' Guidance section.
/// </summary>
internal static class OnboardingPrompts
{
    /// <summary>The packaged demo collection carries the collection code DEMO.</summary>
    public static bool IsDemoCollection(CollectionDefinition? collection)
        => collection != null && string.Equals(collection.CollectionCode?.Trim(), "DEMO", StringComparison.OrdinalIgnoreCase);

    public static bool IsDemoCreatePromptEnabled(AppSettings settings)
        => !(settings?.Guidance?.DemoCreateCollectionPromptDismissed ?? false);

    /// <summary>
    /// Invites the user to create an own collection. True when they chose to create one; "do not
    /// show again" is saved whatever they chose.
    /// </summary>
    public static bool ShowDemoCreateCollectionPrompt(IWin32Window owner, AppSettings settings)
    {
        using var dialog = new PromptDialog(
            "CalteMex DEMO Collection",
            "Ready to start your own collection?",
            "You are exploring the DEMO collection. Your own specimens belong in a collection of their own: the New Collection Wizard creates it with its folders, first sites and profiles.",
            "Create my collection...", DialogResult.Yes,
            "Keep exploring", DialogResult.No,
            "Close", DialogResult.Cancel,
            true);
        DialogResult result = dialog.ShowDialog(owner);
        if (dialog.DoNotShowAgain)
        {
            settings.Guidance ??= new GuidanceSettings();
            settings.Guidance.DemoCreateCollectionPromptDismissed = true;
            AppSettingsStore.Save(settings, AppSettingsSaveOptions.PersistOnly);
        }
        return result == DialogResult.Yes;
    }

    /// <summary>
    /// Checks that the chosen site has GPS coordinates, a locality and a formation. A ready site,
    /// or one that cannot be read, continues at once; otherwise the user chooses.
    /// </summary>
    public static SiteCompletionChoice CheckSiteBeforeSpecimen(IWin32Window owner, string sitePath)
    {
        SiteReadinessAssessment? assessment = AssessSite(sitePath);
        if (assessment == null || assessment.IsReadyForFirstSpecimen)
            return SiteCompletionChoice.Continue;

        using var dialog = new PromptDialog(
            "New specimen record",
            "The site is not complete yet",
            "The selected site has no " + assessment.MissingSummary + ". Specimens take their locality and geology from their site, so completing the site first gives every specimen complete data.",
            "Complete the site", DialogResult.Yes,
            "Create the specimen anyway", DialogResult.No,
            "Cancel", DialogResult.Cancel,
            false);
        return dialog.ShowDialog(owner) switch
        {
            DialogResult.Yes => SiteCompletionChoice.CompleteSite,
            DialogResult.No => SiteCompletionChoice.Continue,
            _ => SiteCompletionChoice.Cancel
        };
    }

    /// <summary>Shown once per collection, when its first specimen is created.</summary>
    public static void ShowFirstSpecimenWelcome(IWin32Window owner, AppSettings settings, Guid collectionId, string sitePath)
    {
        settings.Guidance ??= new GuidanceSettings();
        string key = collectionId.ToString();
        if (settings.Guidance.FirstSpecimenWelcomeCollectionIds.Contains(key, StringComparer.OrdinalIgnoreCase))
            return;

        MessageBox.Show(owner,
            "Your first specimen record is created from the site '" + Path.GetFileNameWithoutExtension(sitePath) + "'. Its locality and geology come from the site; add images, identification and the other sections in the specimen window. Every change is saved automatically.",
            "First specimen", MessageBoxButtons.OK, MessageBoxIcon.Information);
        settings.Guidance.FirstSpecimenWelcomeCollectionIds.Add(key);
        AppSettingsStore.Save(settings, AppSettingsSaveOptions.PersistOnly);
    }

    /// <summary>
    /// Reads the site JSON and looks for non-blank latitude, longitude, locality and formation
    /// values anywhere in it. Null when the file cannot be read.
    /// </summary>
    private static SiteReadinessAssessment? AssessSite(string sitePath)
    {
        try
        {
            using JsonDocument document = JsonDocument.Parse(File.ReadAllText(sitePath), new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });
            var found = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            Collect(document.RootElement, found);
            return new SiteReadinessAssessment(found.Contains("latitude"), found.Contains("longitude"), found.Contains("locality"), found.Contains("formation"));
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is JsonException)
        {
            return null;
        }
    }

    private static void Collect(JsonElement element, HashSet<string> found)
    {
        if (element.ValueKind == JsonValueKind.Object)
        {
            foreach (JsonProperty property in element.EnumerateObject())
            {
                bool hasValue = property.Value.ValueKind switch
                {
                    JsonValueKind.String => !string.IsNullOrWhiteSpace(property.Value.GetString()),
                    JsonValueKind.Number => true,
                    _ => false
                };
                if (hasValue)
                    found.Add(property.Name);
                Collect(property.Value, found);
            }
        }
        else if (element.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement item in element.EnumerateArray())
                Collect(item, found);
        }
    }
}
