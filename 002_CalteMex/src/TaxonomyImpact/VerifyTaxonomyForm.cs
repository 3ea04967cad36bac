/*
 * Shows a dialog that checks a specimen record's scientific classification against the WoRMS
 * taxonomic register. It first builds a search name from the record's genus and species and runs
 * the check as soon as the form is shown. VerifyAsync searches by name, then picks a single match
 * or asks the user through the nested TaxonSelectionForm. It loads the classification for the
 * accepted AphiaID and hands it to ApplyResult, which compares seven core ranks and fills the
 * grid, summary and lineage text. The request token, the busy flag and the effective AphiaID are
 * shared between the async handlers and the controls, and SetBusy/UpdateCommandState keep the
 * command buttons consistent with them.
 */
using System.Diagnostics;
using CalteMex.Entities;
using FreePreview;

namespace TaxonomyImpact;

internal sealed class VerifyTaxonomyForm : Form
{
    private readonly MuseumSpecimenRecord _record;
    private readonly WormsClient _client;

    private readonly TextBox _queryText;
    private readonly Button _verifyButton;
    private readonly Label _summary;
    private readonly Label _recordDetails;
    private readonly DataGridView _comparisonGrid;
    private readonly TextBox _lineageText;
    private readonly Button _openWoRmsButton;
    private readonly Button _closeButton;
    private readonly ProgressBar _progress;
    private readonly Label _status;

    /// <summary>
    /// Token for the in-flight WoRMS request; it is replaced on each verification and cancelled
    /// when the form closes or is disposed.
    /// </summary>
    private CancellationTokenSource? _requestCancellation;
    /// <summary>
    /// While true, UpdateCommandState disables input and Close, so a second verification cannot
    /// start from the UI while one is running.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// AphiaID actually used for the lineage: the accepted taxon's ID when the chosen record is
    /// unaccepted. It is null when nothing has been verified, and it gates the Open WoRMS button.
    /// </summary>
    private long? _effectiveAphiaId;

    public VerifyTaxonomyForm(MuseumSpecimenRecord record)
    {
        _client = new WormsClient();
        _queryText = new TextBox { Width = 310 };
        _verifyButton = new Button { Text = "Verify", AutoSize = true };
        _summary = new Label { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(10, 8, 10, 8), MaximumSize = new Size(840, 0) };
        _recordDetails = new Label { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(10, 0, 10, 8), MaximumSize = new Size(840, 0) };
        _comparisonGrid = new DataGridView
        {
            Dock = DockStyle.Fill,
            AutoGenerateColumns = false,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            AllowUserToResizeRows = false,
            ReadOnly = true,
            RowHeadersVisible = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            MultiSelect = false,
            BackgroundColor = SystemColors.Window
        };
        _lineageText = new TextBox
        {
            Dock = DockStyle.Fill,
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical,
            BackColor = SystemColors.Window
        };
        _openWoRmsButton = new Button { Text = "Open WoRMS", AutoSize = true, Enabled = false };
        _closeButton = new Button { Text = "Close", AutoSize = true };
        _progress = new ProgressBar
        {
            Style = ProgressBarStyle.Marquee,
            Width = 150,
            Visible = false
        };
        _status = new Label { Dock = DockStyle.Fill, AutoEllipsis = true, TextAlign = ContentAlignment.MiddleLeft, Text = "Ready." };
        // The record is checked only after the controls exist; a null record still throws before
        // any layout or event wiring runs.
        _record = record ?? throw new ArgumentNullException(nameof(record));

        Text = "Verify Taxonomic Identification with WoRMS";
        StartPosition = FormStartPosition.CenterParent;
        Width = 900;
        Height = 690;
        MinimumSize = new Size(760, 560);
        ShowIcon = false;
        MinimizeBox = false;
        MaximizeBox = false;

        InitializeLayout();
        InitializeComparisonGrid();
        WireEvents();

        // The prefilled query is what the Shown handler uses to start a verification
        // automatically.
        _queryText.Text = BuildInitialQuery(_record);
        UpdateCommandState();
    }

    /// <summary>
    /// Cancels any pending request before disposing its token source and the HTTP client, so no
    /// continuation keeps using a disposed source.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _requestCancellation?.Cancel();
            _requestCancellation?.Dispose();
            _client.Dispose();
        }

        base.Dispose(disposing);
    }

    /// <summary>
    /// WinForms docks controls from the end of the Controls collection backwards. The footer and
    /// search panel therefore claim their edges first, the two labels stack below the search bar,
    /// and detailsLayout, added first, fills what remains.
    /// </summary>
    private void InitializeLayout()
    {
        FlowLayoutPanel searchPanel = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = true,
            Padding = new Padding(10, 10, 10, 6)
        };
        searchPanel.Controls.Add(new Label { Text = "Scientific name:", AutoSize = true, Padding = new Padding(0, 6, 4, 0) });
        searchPanel.Controls.Add(_queryText);
        searchPanel.Controls.Add(_verifyButton);

        GroupBox comparisonGroup = new GroupBox
        {
            Text = "CalteMex / WoRMS comparison",
            Dock = DockStyle.Fill,
            Padding = new Padding(8)
        };
        comparisonGroup.Controls.Add(_comparisonGrid);

        GroupBox lineageGroup = new GroupBox
        {
            Text = "WoRMS lineage",
            Dock = DockStyle.Fill,
            Padding = new Padding(8)
        };
        lineageGroup.Controls.Add(_lineageText);

        TableLayoutPanel detailsLayout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 2,
            Padding = new Padding(10, 0, 10, 0)
        };
        detailsLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // The comparison grid gets 58% of the remaining height and the lineage text 42%.
        detailsLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 58));
        detailsLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 42));
        detailsLayout.Controls.Add(comparisonGroup, 0, 0);
        detailsLayout.Controls.Add(lineageGroup, 0, 1);

        TableLayoutPanel footer = new TableLayoutPanel
        {
            Dock = DockStyle.Bottom,
            Height = 58,
            ColumnCount = 3,
            Padding = new Padding(10, 8, 10, 8)
        };
        // The status label takes all spare width, while the progress bar and button panel size to
        // their content.
        footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        footer.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        footer.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        footer.Controls.Add(_status, 0, 0);
        footer.Controls.Add(_progress, 1, 0);

        FlowLayoutPanel buttons = new FlowLayoutPanel
        {
            AutoSize = true,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false
        };
        buttons.Controls.Add(_openWoRmsButton);
        buttons.Controls.Add(_closeButton);
        footer.Controls.Add(buttons, 2, 0);

        Controls.Add(detailsLayout);
        Controls.Add(_recordDetails);
        Controls.Add(_summary);
        Controls.Add(searchPanel);
        Controls.Add(footer);

        // Enter clicks Verify and Escape clicks Close, unless a focused control handles the key
        // itself.
        AcceptButton = _verifyButton;
        CancelButton = _closeButton;
    }

    private void InitializeComparisonGrid()
    {
        // AutoGenerateColumns is off, so only these four columns appear, each bound by
        // DataPropertyName to a ComparisonRow property. The rows keep the fixed rank order because
        // sorting is disabled.
        _comparisonGrid.Columns.Add(new DataGridViewTextBoxColumn
        {
            DataPropertyName = nameof(ComparisonRow.Rank),
            HeaderText = "Rank",
            Width = 100,
            SortMode = DataGridViewColumnSortMode.NotSortable
        });
        _comparisonGrid.Columns.Add(new DataGridViewTextBoxColumn
        {
            DataPropertyName = nameof(ComparisonRow.CalteMexValue),
            HeaderText = "CalteMex",
            Width = 225,
            SortMode = DataGridViewColumnSortMode.NotSortable
        });
        _comparisonGrid.Columns.Add(new DataGridViewTextBoxColumn
        {
            DataPropertyName = nameof(ComparisonRow.WoRmsValue),
            HeaderText = "WoRMS",
            AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill,
            MinimumWidth = 225,
            SortMode = DataGridViewColumnSortMode.NotSortable
        });
        _comparisonGrid.Columns.Add(new DataGridViewTextBoxColumn
        {
            DataPropertyName = nameof(ComparisonRow.Result),
            HeaderText = "Result",
            Width = 105,
            SortMode = DataGridViewColumnSortMode.NotSortable
        });
    }

    private void WireEvents()
    {
        // ConfigureAwait(true) keeps each continuation on the UI thread, where VerifyAsync updates
        // controls directly.
        _verifyButton.Click += async (_, _) => await VerifyAsync().ConfigureAwait(true);
        _closeButton.Click += (_, _) => Close();
        _openWoRmsButton.Click += (_, _) => OpenWoRmsRecord();
        _queryText.KeyDown += async (_, e) =>
        {
            if (e.KeyCode == Keys.Enter)
            {
                // Suppressing the key press stops the Enter character from reaching the
                // single-line text box after the verification starts.
                e.SuppressKeyPress = true;
                await VerifyAsync().ConfigureAwait(true);
            }
        };
        // Runs a verification as soon as the dialog appears, but only when BuildInitialQuery
        // produced a non-blank name.
        Shown += async (_, _) =>
        {
            if (!string.IsNullOrWhiteSpace(_queryText.Text))
            {
                await VerifyAsync().ConfigureAwait(true);
            }
        };
        // Cancelling here lets an awaiting VerifyAsync land in its OperationCanceledException
        // branch instead of updating the closing form.
        FormClosing += (_, _) => _requestCancellation?.Cancel();
    }

    /// <summary>
    /// Runs one verification end to end: search, choose a record, resolve the accepted AphiaID,
    /// load its lineage and render the comparison. The finally block always clears the busy state,
    /// and SetBusy(false) re-evaluates the Open WoRMS button from _effectiveAphiaId.
    /// </summary>
    private async Task VerifyAsync()
    {
        string query = _queryText.Text?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(query))
        {
            MessageBox.Show(this, "Enter at least a genus or species in Scientific Classification, or type a scientific name here.", "Verify with WoRMS", MessageBoxButtons.OK, MessageBoxIcon.Information);
            _queryText.Focus();
            return;
        }

        // Any earlier request is cancelled and its source disposed before a fresh token is created
        // for this run.
        CancelActiveRequest();
        _requestCancellation = new CancellationTokenSource();
        SetBusy(true, $"Searching WoRMS for '{query}'...");

        try
        {
            IReadOnlyList<AphiaRecord> results = await _client.SearchByNameAsync(query, _requestCancellation.Token).ConfigureAwait(true);
            // An empty search clears the previous comparison and its AphiaID, so Open WoRMS cannot
            // point to a stale taxon.
            if (results.Count == 0)
            {
                ClearComparison();
                _summary.Text = $"No WoRMS record was found for '{query}'.";
                _recordDetails.Text = string.Empty;
                SetStatus("No WoRMS record found.");
                return;
            }

            AphiaRecord? selected = SelectResult(results, query);
            // A null choice means the user cancelled the selection dialog. Whatever comparison was
            // shown before stays on screen.
            if (selected == null)
            {
                SetStatus("WoRMS verification cancelled.");
                return;
            }

            // For an unaccepted name, the lineage is loaded for the accepted taxon; if WoRMS gave
            // no valid AphiaID, the record's own ID is used.
            long aphiaId = selected.IsUnaccepted
                ? selected.ValidAphiaId ?? selected.AphiaId
                : selected.AphiaId;
            string lineageLabel = selected.IsUnaccepted && !string.IsNullOrWhiteSpace(selected.ValidName)
                ? selected.ValidName!
                : selected.ScientificName;

            SetBusy(true, $"Loading WoRMS lineage for '{lineageLabel}'...");
            (IReadOnlyList<ClassificationNode> lineage, _) = await _client.GetClassificationAsync(aphiaId, _requestCancellation.Token).ConfigureAwait(true);

            // Set before ApplyResult because ApplyResult reads it for the lineage note and the
            // Open WoRMS button.
            _effectiveAphiaId = aphiaId;
            ApplyResult(selected, lineage, query, lineageLabel);
            SetStatus($"WoRMS verification completed for '{lineageLabel}'.");
        }
        catch (OperationCanceledException)
        {
            SetStatus("WoRMS verification cancelled.");
        }
        catch (Exception ex)
        {
            ClearComparison();
            MessageBox.Show(this, "The WoRMS verification could not be completed.\n\n" + ex.Message, "Verify with WoRMS", MessageBoxButtons.OK, MessageBoxIcon.Error);
            SetStatus("WoRMS verification failed.");
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Returns the record to verify, or null if the user cancels. Exact matches compare
    /// whitespace-normalized names case-insensitively against either the scientific name or the
    /// valid name, accepted records first. Example: for query "Conus  textile", a result named
    /// "Conus textile" qualifies. If nothing matches exactly, all results are offered. A single
    /// candidate is returned without asking.
    /// </summary>
    private AphiaRecord? SelectResult(IReadOnlyList<AphiaRecord> results, string query)
    {
        string normalizedQuery = Normalize(query);
        List<AphiaRecord> exactMatches = results
            .Where(w => string.Equals(Normalize(w.ScientificName), normalizedQuery, StringComparison.OrdinalIgnoreCase)
                        || (!string.IsNullOrWhiteSpace(w.ValidName) && string.Equals(Normalize(w.ValidName!), normalizedQuery, StringComparison.OrdinalIgnoreCase)))
            .OrderByDescending(w => string.Equals(w.Status, "accepted", StringComparison.OrdinalIgnoreCase))
            .ThenBy(w => w.ScientificName, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

        IReadOnlyList<AphiaRecord> choices = exactMatches.Count > 0 ? exactMatches : results;
        if (choices.Count == 1)
        {
            return choices[0];
        }

        using TaxonSelectionForm form = new TaxonSelectionForm(query, choices);
        return form.ShowDialog(this) == DialogResult.OK ? form.SelectedResult : null;
    }

    /// <summary>
    /// Builds the comparison from the record's core ranks and the WoRMS lineage, then writes the
    /// summary, detail line, lineage text and button state. Counts: populated is the number of
    /// ranks with a CalteMex value, and each of these is either matched or different.
    /// </summary>
    private void ApplyResult(AphiaRecord match, IReadOnlyList<ClassificationNode> lineage, string query, string lineageLabel)
    {
        ScientificClassification? calteMex = _record.TaxonomyAndIdentification?.ScientificClassification;
        // Lineage nodes missing a rank or name are dropped. Nodes are keyed by
        // UnifiedTaxonomyDocument.NormalizeRankKey with case-insensitive lookup, and when several
        // share a key the last one in lineage order wins.
        Dictionary<string, string> lineageByRank = lineage
            .Where(w => !string.IsNullOrWhiteSpace(w.Rank) && !string.IsNullOrWhiteSpace(w.ScientificName))
            .GroupBy(w => UnifiedTaxonomyDocument.NormalizeRankKey(w.Rank), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(w => w.Key, w => w.Last().ScientificName, StringComparer.OrdinalIgnoreCase);

        List<ComparisonRow> rows = new List<ComparisonRow>();
        int populated = 0;
        int matched = 0;
        int different = 0;

        // The core ranks are yielded in fixed order with lowercase keys, and those keys are looked
        // up in lineageByRank. A missing rank leaves wormsValue null, which becomes empty text.
        foreach ((string label, string rank, string? fossilValue) in EnumerateCoreRanks(calteMex))
        {
            lineageByRank.TryGetValue(rank, out string? wormsValue);
            string localValue = (fossilValue ?? string.Empty).Trim();
            string wormsText = (wormsValue ?? string.Empty).Trim();

            string result;
            if (string.IsNullOrWhiteSpace(localValue))
            {
                // Rows with no CalteMex value are never counted as populated. "—" means neither
                // side has a value; "Not recorded" means only WoRMS has one.
                result = string.IsNullOrWhiteSpace(wormsText) ? "—" : "Not recorded";
            }
            else
            {
                populated++;
                if (RankValuesMatch(rank, localValue, wormsText, calteMex?.Genus))
                {
                    matched++;
                    result = "Match";
                }
                else
                {
                    different++;
                    // A CalteMex value with no WoRMS counterpart counts as a difference.
                    result = string.IsNullOrWhiteSpace(wormsText) ? "Not in lineage" : "Different";
                }
            }

            rows.Add(new ComparisonRow(label, localValue, wormsText, result));
        }

        // Binding a new list replaces all rows. ClearComparison unbinds the grid by setting this
        // to null.
        _comparisonGrid.DataSource = rows;

        string statusText = string.IsNullOrWhiteSpace(match.Status) ? "Status not supplied" : match.Status!;
        // An unaccepted status takes priority over the match counts in the summary. Example: 5
        // populated ranks with 4 matches and 1 difference produce the "4 of 5" message only when
        // the record is accepted.
        if (match.IsUnaccepted)
        {
            // Without a valid name, the accepted taxon is identified by its AphiaID alone.
            string acceptedName = string.IsNullOrWhiteSpace(match.ValidName)
                ? $"AphiaID {match.ValidAphiaId}"
                : match.AcceptedDisplay;
            _summary.Text = $"WoRMS found '{match.ScientificName}', but lists it as {statusText}. " +
                            $"Accepted name: {acceptedName}.";
        }
        else if (different == 0 && populated > 0)
        {
            _summary.Text = $"WoRMS found '{match.ScientificName}' and all {matched} populated CalteMex core rank(s) match the WoRMS lineage.";
        }
        else if (populated == 0)
        {
            _summary.Text = $"WoRMS found '{match.ScientificName}'. CalteMex has no populated core ranks to compare.";
        }
        else
        {
            _summary.Text = $"WoRMS found '{match.ScientificName}'. {matched} of {populated} populated CalteMex core rank(s) match; {different} difference(s) need review.";
        }

        string authority = string.IsNullOrWhiteSpace(match.Authority) ? "Not supplied" : match.Authority!;
        // An empty extinct display is shown as "Unknown" rather than left blank.
        string extinct = match.ExtinctDisplay.Length == 0 ? "Unknown" : match.ExtinctDisplay;
        string lineageNote = match.IsUnaccepted
            ? $"   Accepted taxon used for lineage: {lineageLabel} (AphiaID {_effectiveAphiaId})"
            : string.Empty;

        _recordDetails.Text = $"Query: {query}   |   WoRMS rank: {match.Rank}   |   Status: {statusText}   |   " +
                              $"Authority: {authority}   |   AphiaID: {match.AphiaId}   |   Extinct: {extinct}" +
                              lineageNote;
        // Each lineage node is shown on its own line as rank, name and AphiaID, in the order the
        // client returned them.
        _lineageText.Text = string.Join(Environment.NewLine,
            lineage.Select(w => $"{w.Rank}: {w.ScientificName}   [AphiaID {w.AphiaId}]"));
        _openWoRmsButton.Enabled = _effectiveAphiaId.HasValue;
    }

    /// <summary>
    /// Yields the seven ranks compared in ApplyResult as display label, lineage key and CalteMex
    /// value. With a null classification every value is null, so every row counts as not populated.
    /// </summary>
    private static IEnumerable<(string Label, string Rank, string? Value)> EnumerateCoreRanks(ScientificClassification? classification)
    {
        yield return ("Kingdom", "kingdom", classification?.Kingdom);
        yield return ("Phylum", "phylum", classification?.Phylum);
        yield return ("Class", "class", classification?.Class);
        yield return ("Order", "order", classification?.Order);
        yield return ("Family", "family", classification?.Family);
        yield return ("Genus", "genus", classification?.Genus);
        yield return ("Species", "species", classification?.Species);
    }

    /// <summary>
    /// Returns true when the two values are equal after whitespace normalization, ignoring case.
    /// For the species rank only, a bare epithet also matches when prefixed with the record's
    /// genus. Example: rank "species", local "textile", genus "Conus" gives "Conus textile", which
    /// matches the WoRMS name "Conus textile". A blank value on either side never matches.
    /// </summary>
    private static bool RankValuesMatch(string rank, string calteMexValue, string wormsValue, string? currentGenus)
    {
        if (string.IsNullOrWhiteSpace(calteMexValue) || string.IsNullOrWhiteSpace(wormsValue))
        {
            return false;
        }

        string local = Normalize(calteMexValue);
        string worms = Normalize(wormsValue);
        if (string.Equals(local, worms, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (!rank.Equals("species", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        string genus = Normalize(currentGenus);
        if (string.IsNullOrWhiteSpace(genus))
        {
            return false;
        }

        return string.Equals(Normalize(genus + " " + local), worms, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Builds the first search name from genus and species. A blank species returns the genus
    /// alone, which may be empty. A blank genus returns the species. The placeholders sp, sp., spp
    /// and spp. fall back to the genus. A species already starting with the genus is kept as is.
    /// Otherwise one qualifier is stripped and the genus is prepended, unless the remaining epithet
    /// still contains a space. Example: "Conus" with "cf. textile" gives "Conus textile".
    /// </summary>
    private static string BuildInitialQuery(MuseumSpecimenRecord record)
    {
        ScientificClassification? classification = record.TaxonomyAndIdentification?.ScientificClassification;
        string genus = Normalize(classification?.Genus);
        string species = Normalize(classification?.Species);

        if (string.IsNullOrWhiteSpace(species))
        {
            return genus;
        }

        if (string.IsNullOrWhiteSpace(genus))
        {
            return species;
        }

        if (species.Equals("sp", StringComparison.OrdinalIgnoreCase)
            || species.Equals("sp.", StringComparison.OrdinalIgnoreCase)
            || species.Equals("spp", StringComparison.OrdinalIgnoreCase)
            || species.Equals("spp.", StringComparison.OrdinalIgnoreCase))
        {
            return genus;
        }

        if (species.StartsWith(genus + " ", StringComparison.OrdinalIgnoreCase))
        {
            return species;
        }

        string epithet = NormalizeSpeciesEpithet(species);
        return (epithet.Contains(' ') ? epithet : genus + " " + epithet).Trim();
    }

    /// <summary>
    /// Removes only the first matching qualifier prefix, so "cf. aff. x" becomes "aff. x".
    /// </summary>
    private static string NormalizeSpeciesEpithet(string value)
    {
        string result = (value ?? string.Empty).Trim();
        foreach (string prefix in new[] { "cf. ", "cf ", "aff. ", "aff ", "? " })
        {
            if (result.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                result = result.Substring(prefix.Length).Trim();
                break;
            }
        }

        return result;
    }

    /// <summary>
    /// Collapses every run of whitespace to one space and trims the ends. A null or blank value
    /// becomes empty. Example: "  Conus   textile " becomes "Conus textile".
    /// </summary>
    private static string Normalize(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        return string.Join(" ", value.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
    }

    /// <summary>
    /// Opens the WoRMS taxon page for the effective (accepted) AphiaID in the default browser
    /// through the shell. Non-positive IDs are ignored, and a launch failure is reported instead of
    /// thrown.
    /// </summary>
    private void OpenWoRmsRecord()
    {
        if (!_effectiveAphiaId.HasValue || _effectiveAphiaId.Value <= 0)
        {
            return;
        }

        string url = $"https://www.marinespecies.org/aphia.php?p=taxdetails&id={_effectiveAphiaId.Value}";
        try
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "CalteMex could not open the WoRMS page.\n\n" + ex.Message, "Open WoRMS", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Resets the comparison state, including the AphiaID, so a later UpdateCommandState leaves
    /// Open WoRMS disabled.
    /// </summary>
    private void ClearComparison()
    {
        _effectiveAphiaId = null;
        _comparisonGrid.DataSource = null;
        _lineageText.Clear();
        _openWoRmsButton.Enabled = false;
    }

    /// <summary>
    /// Status text is only replaced when a non-blank message is passed, so SetBusy(false) keeps the
    /// last status.
    /// </summary>
    private void SetBusy(bool busy, string? status = null)
    {
        _busy = busy;
        _progress.Visible = busy;
        UseWaitCursor = busy;
        if (!string.IsNullOrWhiteSpace(status))
        {
            SetStatus(status);
        }

        UpdateCommandState();
    }

    private void UpdateCommandState()
    {
        _queryText.Enabled = !_busy;
        _verifyButton.Enabled = !_busy;
        _comparisonGrid.Enabled = !_busy;
        _lineageText.Enabled = !_busy;
        _closeButton.Enabled = !_busy;
        _openWoRmsButton.Enabled = !_busy && _effectiveAphiaId.HasValue;
    }

    private void SetStatus(string text) => _status.Text = text;

    /// <summary>
    /// Exceptions from Cancel are swallowed so the source is still disposed and cleared. After this
    /// call, _requestCancellation is null until VerifyAsync creates a new one.
    /// </summary>
    private void CancelActiveRequest()
    {
        if (_requestCancellation == null)
        {
            return;
        }

        try
        {
            _requestCancellation.Cancel();
        }
        catch
        {
        }

        _requestCancellation.Dispose();
        _requestCancellation = null;
    }

    /// <summary>
    /// One comparison grid row, whose property names are the columns' DataPropertyName bindings.
    /// </summary>
    private sealed record ComparisonRow(string Rank, string CalteMexValue, string WoRmsValue, string Result);

    /// <summary>
    /// Modal chooser shown by SelectResult when several WoRMS records are candidates.
    /// SelectedResult holds the chosen record only when the dialog closes with OK.
    /// </summary>
    private sealed class TaxonSelectionForm : Form
    {
        private readonly DataGridView _grid = new DataGridView
        {
            Dock = DockStyle.Fill,
            AutoGenerateColumns = false,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            ReadOnly = true,
            RowHeadersVisible = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            MultiSelect = false,
            BackgroundColor = SystemColors.Window
        };
        private readonly Button _useButton = new Button { Text = "Use selected", AutoSize = true };
        private readonly Button _cancelButton = new Button { Text = "Cancel", AutoSize = true };

        public AphiaRecord? SelectedResult { get; private set; }

        public TaxonSelectionForm(string query, IReadOnlyList<AphiaRecord> results)
        {
            Text = "Select WoRMS taxon";
            StartPosition = FormStartPosition.CenterParent;
            Width = 950;
            Height = 430;
            MinimumSize = new Size(760, 330);
            ShowIcon = false;
            MinimizeBox = false;
            MaximizeBox = false;

            InitializeColumns();
            Label intro = new Label
            {
                Text = $"WoRMS returned more than one possible record for '{query}'. Select the taxon to verify.",
                Dock = DockStyle.Top,
                AutoSize = true,
                Padding = new Padding(10, 10, 10, 8)
            };
            FlowLayoutPanel buttons = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                Height = 52,
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = false,
                Padding = new Padding(8)
            };
            // The panel flows right to left, so Cancel ends up at the far right with Use selected
            // to its left.
            buttons.Controls.Add(_cancelButton);
            buttons.Controls.Add(_useButton);

            Controls.Add(_grid);
            Controls.Add(intro);
            Controls.Add(buttons);

            // Sorted the same way as the exact matches in SelectResult: accepted records first,
            // then by name.
            _grid.DataSource = results
                .OrderByDescending(w => string.Equals(w.Status, "accepted", StringComparison.OrdinalIgnoreCase))
                .ThenBy(w => w.ScientificName, StringComparer.CurrentCultureIgnoreCase)
                .ToList();

            // The first row is preselected so that pressing Enter immediately uses the top
            // candidate.
            if (_grid.Rows.Count > 0)
            {
                _grid.Rows[0].Selected = true;
                _grid.CurrentCell = _grid.Rows[0].Cells[0];
            }

            _useButton.Click += (_, _) => Use();
            _cancelButton.Click += (_, _) =>
            {
                DialogResult = DialogResult.Cancel;
                Close();
            };
            _grid.CellDoubleClick += (_, e) =>
            {
                // A row index of -1 is the header row; double-clicking it does nothing.
                if (e.RowIndex >= 0)
                {
                    Use();
                }
            };
            AcceptButton = _useButton;
            CancelButton = _cancelButton;
        }

        private void InitializeColumns()
        {
            _grid.Columns.Add(CreateColumn(nameof(AphiaRecord.ScientificName), "Scientific name", 220));
            _grid.Columns.Add(CreateColumn(nameof(AphiaRecord.Authority), "Authority", 190));
            _grid.Columns.Add(CreateColumn(nameof(AphiaRecord.Rank), "Rank", 90));
            _grid.Columns.Add(CreateColumn(nameof(AphiaRecord.Status), "Status", 95));
            _grid.Columns.Add(CreateColumn(nameof(AphiaRecord.AcceptedDisplay), "Accepted name", 210));
            _grid.Columns.Add(CreateColumn(nameof(AphiaRecord.AphiaId), "AphiaID", 90));
        }

        /// <summary>
        /// These columns use automatic sorting, unlike the main comparison grid.
        /// </summary>
        private static DataGridViewTextBoxColumn CreateColumn(string propertyName, string header, int width) => new DataGridViewTextBoxColumn
        {
            DataPropertyName = propertyName,
            HeaderText = header,
            Width = width,
            SortMode = DataGridViewColumnSortMode.Automatic
        };

        /// <summary>
        /// Takes the current row's bound record. Without one the dialog stays open and returns
        /// nothing.
        /// </summary>
        private void Use()
        {
            SelectedResult = _grid.CurrentRow?.DataBoundItem as AphiaRecord;
            if (SelectedResult == null)
            {
                return;
            }

            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
