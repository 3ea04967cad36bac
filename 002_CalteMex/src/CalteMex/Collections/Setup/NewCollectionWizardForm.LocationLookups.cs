/*
 * Drives the cascading Site location choices in the wizard grid (country, then province/state,
 * then formation) and the PBDB record check that runs before the wizard moves on. Option lists are
 * cached per SiteRow in _siteStateOptions and _siteFormationOptions. LookupSiteAsync fills only
 * the caches that are missing. The country and state change handlers first clear the dependent
 * fields and cached lists, then reload. Each remote load goes through RunWithBusyStatusAsync with
 * a cancellation token, and the service's progress messages are sent to SetPleaseWaitStatus.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using CalteMex.Geology.Import;
using CalteMex.Help;

namespace CalteMex.Collections.Setup;

public sealed partial class NewCollectionWizardForm : Form
{
    /// <summary>
    /// Returns true when the wizard may proceed and false when the check dialog is cancelled or any
    /// checked row reports an error. Rows with a blank SiteName are never checked and keep their
    /// current preview fields.
    /// </summary>
    private async Task<bool> RunPbdbPreviewPipelineAsync()
    {
        List<SiteRow> rowsToCheck = _siteRows
            .Where(v => !string.IsNullOrWhiteSpace(v.SiteName))
            .ToList();

        // With no named Sites, no dialog is shown and the check counts as passed.
        if (rowsToCheck.Count == 0)
            return true;

        using var progressForm = new PbdbCheckDialog(rowsToCheck);
        // ShowDialog blocks until the dialog closes, so WasCancelled and Results are read only
        // after the checks have ended.
        progressForm.ShowDialog(this);

        if (progressForm.WasCancelled)
            return false;

        foreach (LookupResult result in progressForm.Results)
        {
            SiteRow row = result.Row;
            // A row is ready only when its Error is null or whitespace; a whitespace-only error is
            // still copied into PbdbPreviewError.
            row.PbdbPreviewReady = string.IsNullOrWhiteSpace(result.Error);
            row.PbdbGeologyCollections = result.GeologyCollections;
            row.PbdbTaxonomyOccurrences = result.TaxonomyOccurrences;
            row.PbdbTaxonomyTaxa = result.TaxonomyTaxa;
            row.PbdbPreviewError = result.Error ?? string.Empty;
            row.LookupStatus = string.Empty;
        }

        // The grid is refreshed after every result is copied, so rows show their new preview state
        // before any warning appears.
        _sitesGrid.Refresh();
        UpdatePbdbQueryStatus();

        var failed = progressForm.Results
            .Where(v => !string.IsNullOrWhiteSpace(v.Error))
            .ToList();

        // One warning lists every failed Site, one line each, and returns false so the user stays
        // on this page.
        if (failed.Count > 0)
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("CalteMex could not check all Sites in PBDB:");
            sb.AppendLine();

            foreach (LookupResult item in failed)
                sb.AppendLine($"• {item.Row.SiteName}: {item.Error}");

            sb.AppendLine();
            sb.AppendLine("Correct the Site selection or use Refine with PBDB, then click Next again.");

            MessageBox.Show(
                this,
                sb.ToString(),
                "PBDB record check",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);

            return false;
        }

        // Awaiting an already completed task finishes at once, so the result is settled
        // synchronously.
        await Task.CompletedTask;
        return true;
    }

    /// <summary>
    /// Loads whatever a row still lacks, in cascade order, and stops at the first gap: blank
    /// country, unknown country, failed state load, or blank province/state. Formations are never
    /// requested before the row has a state list.
    /// </summary>
    private async Task LookupSiteAsync(SiteRow row)
    {
        RefreshSiteGridLookups(row);

        if (string.IsNullOrWhiteSpace(row.Country))
            return;

        var country = FindCountryOption(row.CountryCode, row.Country);
        if (country is null)
            return;

        if (!_siteStateOptions.ContainsKey(row))
        {
            bool loaded = await RunWithBusyStatusAsync(
                $"Please wait — Loading provinces/states for {country.Name}...",
                async cancellationToken => await LookupCountryAsync(row, country, cancellationToken),
                restoreStatusAfterwards: true);

            if (!loaded)
                return;
        }

        if (string.IsNullOrWhiteSpace(row.ProvinceState))
            return;

        if (!_siteFormationOptions.ContainsKey(row))
        {
            await RunWithBusyStatusAsync(
                $"Please wait — Loading formations for {row.ProvinceState}, {country.Name}...",
                async cancellationToken => await LookupProvinceAsync(row, country, row.ProvinceState, cancellationToken),
                restoreStatusAfterwards: true);
        }
    }

    /// <summary>
    /// Countries are loaded only while _siteCountriesLoaded is false; a failed load skips the grid
    /// refresh and the focused-row lookup.
    /// </summary>
    private async Task LoadAvailableCountriesAsync()
    {
        if (!_siteCountriesLoaded)
        {
            bool loaded = await RunWithBusyStatusAsync(
                "Please wait — Loading countries available in PBDB...",
                async cancellationToken => await PrepareSiteProfilesAsync(cancellationToken),
                restoreStatusAfterwards: true);

            if (!loaded)
                return;
        }

        RefreshAllSiteGridLookups();

        SiteRow? focusedRow = GetCurrentSiteRow();
        if (focusedRow is not null)
            await LookupSiteAsync(focusedRow);
    }

    private async Task UpdateStateChoicesForCountryChangeAsync(SiteRow row)
    {
        // CountryCode is passed as null so the match uses only the newly chosen name, because the
        // row still holds the previous country's code here.
        PbdbCountryOption? country = FindCountryOption(null, row.Country);

        // For an unknown country, all dependent fields and caches are cleared and nothing is
        // loaded.
        if (country is null)
        {
            row.CountryCode = string.Empty;
            row.ProvinceState = string.Empty;
            row.FormationName = string.Empty;
            row.PbdbProfileQuery = null;
            row.PbdbGeneration = new PbdbProfileGenerationOptions();
            ClearPbdbPreview(row);
            _siteStateOptions.Remove(row);
            _siteFormationOptions.Remove(row);
            RefreshSiteGridLookups(row);
            UpdatePbdbQueryStatus();
            return;
        }

        row.CountryCode = country.Code;
        row.Country = country.Name;
        row.ProvinceState = string.Empty;
        row.FormationName = string.Empty;
        row.PbdbProfileQuery = null;
        row.PbdbGeneration = new PbdbProfileGenerationOptions();

        row.LookupStatus = $"Loading provinces/states for {country.Name}...";
        ClearPbdbPreview(row);
        // Dropping the cached lists makes the grid show no stale choices while loading, and lets
        // LookupSiteAsync load them again.
        _siteStateOptions.Remove(row);
        _siteFormationOptions.Remove(row);

        // Profile names are regenerated for the new location unless the user has edited them.
        if (!row.ProfileNamesCustomized)
            EnsureUniqueProfileNames(row);

        RefreshSiteGridLookups(row);
        InvalidateSiteRow(row);

        // The state list is reloaded directly instead of through LookupSiteAsync, so it runs even
        // though the cache was just cleared.
        await RunWithBusyStatusAsync(
            $"Please wait — Loading provinces/states for {country.Name}...",
            async cancellationToken => await LookupCountryAsync(row, country, cancellationToken),
            restoreStatusAfterwards: true);
    }

    private async Task UpdateFormationChoicesForStateChangeAsync(SiteRow row)
    {
        // Mono's combo cell stores the chosen item's display text ("England (4)"), not its value.
        if (_siteStateOptions.TryGetValue(row, out var states) && states.FirstOrDefault(option => option.DisplayText == row.ProvinceState) is { } chosen)
            row.ProvinceState = chosen.Value;
        // This runs after the display-text fix so that the state value, not its label, goes into
        // the status text and the query.
        PbdbCountryOption? country = FindCountryOption(row.CountryCode, row.Country);
        if (country is null || string.IsNullOrWhiteSpace(row.ProvinceState))
            return;

        row.FormationName = string.Empty;
        row.PbdbProfileQuery = null;
        row.PbdbGeneration = new PbdbProfileGenerationOptions();

        row.LookupStatus = $"Loading formations for {row.ProvinceState}, {country.Name}...";
        ClearPbdbPreview(row);
        _siteFormationOptions.Remove(row);

        if (!row.ProfileNamesCustomized)
            EnsureUniqueProfileNames(row);

        RefreshSiteGridLookups(row);
        InvalidateSiteRow(row);

        await RunWithBusyStatusAsync(
            $"Please wait — Loading formations for {row.ProvinceState}, {country.Name}...",
            async cancellationToken => await LookupProvinceAsync(row, country, row.ProvinceState, cancellationToken),
            restoreStatusAfterwards: true);
    }

    private async Task LookupCountryAsync(
        SiteRow row,
        PbdbCountryOption country,
        CancellationToken cancellationToken)
    {
        // The current selection is captured before the await and only decides which status message
        // is shown.
        string selected = row.ProvinceState?.Trim() ?? string.Empty;
        IReadOnlyList<PbdbLookupOption> options = await _siteLookupService.GetStateProvincesAsync(
            country.Code,
            forceRefresh: false,
            progress: new Progress<string>(SetPleaseWaitStatus),
            cancellationToken: cancellationToken);

        // The list is cached even when empty, so LookupSiteAsync will not request it again for
        // this row until a change handler removes it.
        _siteStateOptions[row] = options;
        // For example, zero options shows the "No province/state records" message, options with no
        // selection prompt for a choice, and options with an existing selection clear the status.
        row.LookupStatus = options.Count == 0
            ? $"No province/state records returned for {country.Name}."
            : string.IsNullOrWhiteSpace(selected) ? "Select Province/State" : string.Empty;
        RefreshSiteGridLookups(row);
    }

    private async Task LookupProvinceAsync(
        SiteRow row,
        PbdbCountryOption country,
        string stateProvince,
        CancellationToken cancellationToken)
    {
        string selected = row.FormationName?.Trim() ?? string.Empty;
        // Formations are requested by political region, keyed on country code plus the state
        // value.
        var query = new PbdbImportQuery
        {
            Mode = PbdbImportMode.PoliticalRegion,
            CountryCode = country.Code,
            CountryName = country.Name,
            StateProvince = stateProvince
        };

        IReadOnlyList<PbdbLookupOption> options = await _siteLookupService.GetFormationsAsync(
            query,
            forceRefresh: false,
            progress: new Progress<string>(SetPleaseWaitStatus),
            cancellationToken: cancellationToken);

        // As with states, an empty formation list is still cached, which blocks repeat requests
        // from LookupSiteAsync.
        _siteFormationOptions[row] = options;
        row.LookupStatus = options.Count == 0
            ? "No formations returned. Use Refine with PBDB to broaden or adjust the search."
            : string.IsNullOrWhiteSpace(selected) ? "Select Formation" : string.Empty;
        RefreshSiteGridLookups(row);
    }
}
