/*
 * Drives a PBDB collection download and import from a dialog. The user picks an area, either a
 * country with a state or a latitude/longitude box, and may add a formation, interval and base
 * taxon. Picking a country loads its states, picking a state loads formation suggestions, and the
 * preview button downloads matching collections into a grid with an Import checkbox per row. Every
 * service call goes through RunAsync, which holds one cancellation source so each new request
 * cancels the one before it. ImportSelected merges the checked rows of the last preview into the
 * catalog, saves the import artifacts and closes with OK; in preview-only mode it does nothing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using CalteMex.Geology.Domain;
using CalteMex.Geology.Import;

namespace CalteMex.UI.Geology
{
    /// <summary>
    /// Downloads PBDB collections for a political region or a bounding box, lists them for
    /// selection and merges the selected ones into a geology catalog. In preview mode the list
    /// is shown but nothing is imported.
    /// </summary>
    public sealed class PbdbImportForm : Form
    {
        private readonly GeologyCatalog _catalog;
        private readonly string _importFolder;
        private readonly bool _previewOnly;
        /// <summary>
        /// The form owns this service and disposes it in OnFormClosed.
        /// </summary>
        private readonly PbdbGeologyImportService _service = new PbdbGeologyImportService(null);
        private readonly RadioButton _regionMode = new() { Text = "Country and state", Checked = true, AutoSize = true };
        private readonly RadioButton _boxMode = new() { Text = "Bounding box", AutoSize = true };
        private readonly ComboBox _country = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 260 };
        private readonly ComboBox _state = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 260 };
        /// <summary>
        /// Setting a value outside these ranges, for example from an initial query, makes
        /// NumericUpDown throw.
        /// </summary>
        private readonly NumericUpDown _latMin = Coordinate(-90, 90);
        private readonly NumericUpDown _latMax = Coordinate(-90, 90);
        private readonly NumericUpDown _lngMin = Coordinate(-180, 180);
        private readonly NumericUpDown _lngMax = Coordinate(-180, 180);
        /// <summary>
        /// DropDown style lets the user type a formation that is not among the suggestions.
        /// </summary>
        private readonly ComboBox _formation = new() { DropDownStyle = ComboBoxStyle.DropDown, Width = 260 };
        private readonly TextBox _interval = new() { Width = 160 };
        private readonly TextBox _baseTaxon = new() { Width = 160 };
        private readonly Button _previewButton = new() { Text = "Download preview", AutoSize = true };
        private readonly Button _importButton = new() { Text = "Import selected", AutoSize = true, Enabled = false };
        private readonly DataGridView _grid = new() { Dock = DockStyle.Fill, AllowUserToAddRows = false, AllowUserToDeleteRows = false, RowHeadersVisible = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.DisplayedCells, SelectionMode = DataGridViewSelectionMode.FullRowSelect };
        private readonly Label _status = new() { Dock = DockStyle.Bottom, Height = 22, AutoEllipsis = true };
        /// <summary>
        /// Token source of the most recent request; RunAsync replaces it and closing the form
        /// cancels it.
        /// </summary>
        private CancellationTokenSource? _request;
        /// <summary>
        /// The last successful preview. ImportSelected merges from it rather than downloading
        /// again, and it is replaced only when a new preview succeeds.
        /// </summary>
        private PbdbImportPreview? _preview;

        public PbdbImportForm(GeologyCatalog catalog, string importFolder, PbdbImportQuery? initialQuery, bool previewOnly)
        {
            _catalog = catalog ?? throw new ArgumentNullException(nameof(catalog));
            _importFolder = importFolder ?? throw new ArgumentNullException(nameof(importFolder));
            _previewOnly = previewOnly;

            Text = previewOnly ? "PBDB geology import — preview" : "Import geology from PBDB";
            StartPosition = FormStartPosition.CenterParent;
            Size = new Size(980, 680);
            MinimumSize = new Size(760, 520);
            ShowIcon = false;

            // The layout must come first, because ApplyQuery changes the radio buttons and needs
            // the CheckedChanged handler that keeps the country, state and box inputs enabled
            // correctly.
            BuildLayout();
            if (initialQuery is not null)
                ApplyQuery(initialQuery);

            // Countries load only once the form is shown, so the dialog appears before the network
            // call; false means cached data may be used.
            Shown += async (_, _) => await LoadCountriesAsync(false);
        }

        /// <summary>The merge result once selected collections were imported; null otherwise.</summary>
        public PbdbImportResult? ImportResult { get; private set; }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // The pending request is cancelled before the service is disposed.
            _request?.Cancel();
            _service.Dispose();
            base.OnFormClosed(e);
        }

        private void BuildLayout()
        {
            var filters = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 4, Padding = new Padding(8) };
            var modes = new FlowLayoutPanel { AutoSize = true };
            modes.Controls.Add(_regionMode);
            modes.Controls.Add(_boxMode);
            filters.Controls.Add(new Label { Text = "Area", AutoSize = true }, 0, 0);
            filters.Controls.Add(modes, 1, 0);
            filters.Controls.Add(new Label { Text = "Country", AutoSize = true }, 0, 1);
            filters.Controls.Add(_country, 1, 1);
            filters.Controls.Add(new Label { Text = "State / province", AutoSize = true }, 2, 1);
            filters.Controls.Add(_state, 3, 1);
            var box = new FlowLayoutPanel { AutoSize = true };
            box.Controls.AddRange(new Control[] { new Label { Text = "Lat", AutoSize = true }, _latMin, _latMax, new Label { Text = "Lng", AutoSize = true }, _lngMin, _lngMax });
            filters.Controls.Add(new Label { Text = "Box", AutoSize = true }, 0, 2);
            filters.Controls.Add(box, 1, 2);
            filters.SetColumnSpan(box, 3);
            filters.Controls.Add(new Label { Text = "Formation", AutoSize = true }, 0, 3);
            filters.Controls.Add(_formation, 1, 3);
            var optional = new FlowLayoutPanel { AutoSize = true };
            optional.Controls.AddRange(new Control[] { new Label { Text = "Interval", AutoSize = true }, _interval, new Label { Text = "Base taxon", AutoSize = true }, _baseTaxon });
            filters.Controls.Add(optional, 2, 3);
            filters.SetColumnSpan(optional, 2);

            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 40, Padding = new Padding(6) };
            // In preview-only mode the dismiss button reads Close, otherwise Cancel; both return
            // Cancel.
            var close = new Button { Text = _previewOnly ? "Close" : "Cancel", AutoSize = true, DialogResult = DialogResult.Cancel };
            buttons.Controls.Add(close);
            if (!_previewOnly)
                buttons.Controls.Add(_importButton);
            buttons.Controls.Add(_previewButton);
            CancelButton = close;

            // The Import checkbox column comes first and, after the next loop, is the only
            // editable column.
            _grid.Columns.Add(new DataGridViewCheckBoxColumn { Name = "Import", HeaderText = "Import" });
            foreach (string column in new[] { "Collection", "Name", "Place", "Interval", "Formation", "Lithology", "Environment", "Coordinates" })
                _grid.Columns.Add(column, column);
            foreach (DataGridViewColumn column in _grid.Columns)
                column.ReadOnly = column.Name != "Import";

            // The grid is added first so that it fills whatever space the filters, status line and
            // buttons, all docked afterwards, leave over.
            Controls.Add(_grid);
            Controls.Add(filters);
            Controls.Add(_status);
            Controls.Add(buttons);

            // These handlers chain the loads: a country change loads states, and a state change
            // loads formations.
            _regionMode.CheckedChanged += (_, _) => UpdateModeControls();
            _country.SelectedIndexChanged += async (_, _) => await LoadStatesAsync();
            _state.SelectedIndexChanged += async (_, _) => await LoadFormationsAsync();
            _previewButton.Click += async (_, _) => await DownloadPreviewAsync();
            _importButton.Click += (_, _) => ImportSelected();
            UpdateModeControls();
        }

        private static NumericUpDown Coordinate(int minimum, int maximum) =>
            new() { Minimum = minimum, Maximum = maximum, DecimalPlaces = 4, Increment = 0.1m, Width = 90 };

        private void UpdateModeControls()
        {
            // Region mode enables country and state and disables the box inputs; box mode does the
            // reverse.
            bool region = _regionMode.Checked;
            _country.Enabled = region;
            _state.Enabled = region;
            foreach (var input in new[] { _latMin, _latMax, _lngMin, _lngMax })
                input.Enabled = !region;
        }

        private void ApplyQuery(PbdbImportQuery query)
        {
            // The box button is set first and the region button to its opposite, so exactly one
            // mode ends up checked.
            _boxMode.Checked = query.Mode == PbdbImportMode.BoundingBox;
            _regionMode.Checked = !_boxMode.Checked;
            if (query.LatitudeMinimum.HasValue) _latMin.Value = query.LatitudeMinimum.Value;
            if (query.LatitudeMaximum.HasValue) _latMax.Value = query.LatitudeMaximum.Value;
            if (query.LongitudeMinimum.HasValue) _lngMin.Value = query.LongitudeMinimum.Value;
            if (query.LongitudeMaximum.HasValue) _lngMax.Value = query.LongitudeMaximum.Value;
            _formation.Text = query.Formation ?? string.Empty;
            _interval.Text = query.Interval ?? string.Empty;
            _baseTaxon.Text = query.BaseTaxon ?? string.Empty;
            // The wanted codes are kept in Tag because the lists are still empty.
            // LoadCountriesAsync and LoadStatesAsync pick the matching entry once their items
            // arrive, and the Tag stays for later reloads.
            _country.Tag = query.CountryCode;
            _state.Tag = query.StateProvince;
        }

        /// <summary>
        /// Every input is read whatever the mode, so box values travel with a region query too;
        /// Validate decides which ones matter.
        /// </summary>
        private PbdbImportQuery CurrentQuery() => new()
        {
            Mode = _regionMode.Checked ? PbdbImportMode.PoliticalRegion : PbdbImportMode.BoundingBox,
            CountryCode = (_country.SelectedItem as PbdbCountryOption)?.Code,
            CountryName = (_country.SelectedItem as PbdbCountryOption)?.Name,
            StateProvince = (_state.SelectedItem as PbdbLookupOption)?.Value,
            LatitudeMinimum = _latMin.Value,
            LatitudeMaximum = _latMax.Value,
            LongitudeMinimum = _lngMin.Value,
            LongitudeMaximum = _lngMax.Value,
            Formation = Optional(_formation.Text),
            Interval = Optional(_interval.Text),
            BaseTaxon = Optional(_baseTaxon.Text)
        };

        private static string? Optional(string text) => string.IsNullOrWhiteSpace(text) ? null : text.Trim();

        private async Task LoadCountriesAsync(bool forceRefresh)
        {
            // A null result, from cancellation or failure, leaves the current country list
            // unchanged.
            var countries = await RunAsync(token => _service.GetCountriesAsync(forceRefresh, Progress(), token));
            if (countries is null)
                return;

            _country.Items.Clear();
            _country.Items.AddRange(countries.Cast<object>().ToArray());
            string? wanted = _country.Tag as string;
            // When no code matches, the selection is cleared. A changed selection fires
            // LoadStatesAsync.
            _country.SelectedItem = countries.FirstOrDefault(option => string.Equals(option.Code, wanted, StringComparison.OrdinalIgnoreCase));
        }

        private async Task LoadStatesAsync()
        {
            // The state list is cleared before loading, so states of the previous country do not
            // stay even if the request fails.
            _state.Items.Clear();
            if (_country.SelectedItem is not PbdbCountryOption country)
                return;

            var states = await RunAsync(token => _service.GetStateProvincesAsync(country.Code, false, Progress(), token));
            if (states is null)
                return;

            _state.Items.AddRange(states.Cast<object>().ToArray());
            string? wanted = _state.Tag as string;
            // Selecting the wanted state fires LoadFormationsAsync.
            _state.SelectedItem = states.FirstOrDefault(option => string.Equals(option.Value, wanted, StringComparison.OrdinalIgnoreCase));
        }

        private async Task LoadFormationsAsync()
        {
            PbdbImportQuery query = CurrentQuery();
            // An incomplete query, such as one with no state chosen yet, skips the suggestion
            // request without any message.
            if (query.Validate().Count > 0)
                return;

            var formations = await RunAsync(token => _service.GetFormationsAsync(query, false, Progress(), token));
            if (formations is null)
                return;

            // The typed text is saved and restored around the refill, so the user's entry survives
            // the list change.
            string typed = _formation.Text;
            _formation.Items.Clear();
            _formation.Items.AddRange(formations.Select(option => (object)option.Value).ToArray());
            _formation.Text = typed;
        }

        private async Task DownloadPreviewAsync()
        {
            PbdbImportQuery query = CurrentQuery();
            IReadOnlyList<string> errors = query.Validate();
            if (errors.Count > 0)
            {
                MessageBox.Show(this, string.Join(Environment.NewLine, errors), Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            var preview = await RunAsync(token => _service.PreviewAsync(query, Progress(), token));
            if (preview is null)
                return;

            _preview = preview;
            _grid.Rows.Clear();
            foreach (PbdbCollectionRecord record in preview.Records)
            {
                // Cells follow the column order, and the leading true checks Import by default.
                // Place joins the non-blank parts; for example, a blank county, state "StateA" and
                // country "XX" give "StateA, XX".
                int row = _grid.Rows.Add(true, record.CollectionId, record.CollectionName,
                    string.Join(", ", new[] { record.County, record.StateProvince, record.CountryCode }.Where(part => !string.IsNullOrWhiteSpace(part))),
                    record.IntervalDisplay, record.Formation, record.PrimaryLithology, record.Environment, record.CoordinatesDisplay);
                // Tag keeps the collection ID that ImportSelected reads, independent of the
                // displayed cell.
                _grid.Rows[row].Tag = record.CollectionId;
            }

            // Import is enabled only outside preview-only mode and only when the preview has
            // records.
            _importButton.Enabled = !_previewOnly && preview.Records.Count > 0;
            _status.Text = $"{preview.Records.Count} collection(s) downloaded for {query.DisplayName}.";
        }

        private void ImportSelected()
        {
            if (_preview is null || _previewOnly)
                return;

            // EndEdit commits a checkbox the user has just clicked, so its new value is read
            // below.
            _grid.EndEdit();
            List<string> selected = _grid.Rows.Cast<DataGridViewRow>()
                .Where(row => row.Cells["Import"].Value is true)
                .Select(row => (string)row.Tag)
                .ToList();
            if (selected.Count == 0)
            {
                MessageBox.Show(this, "Select at least one collection to import.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // The merge happens before saving. A save failure only adds a warning to the result,
            // and the merged catalog is kept.
            PbdbImportResult result = _service.MergeIntoCatalog(_catalog, _preview, selected);
            try
            {
                _service.SaveImportArtifacts(_importFolder, _preview, result, true);
            }
            catch (Exception ex)
            {
                result.Warnings.Add("The import report could not be saved: " + ex.Message);
            }

            ImportResult = result;
            MessageBox.Show(this, result.ToSummaryText(), Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// Progress&lt;string&gt; is created on the UI thread, so its callback updates the status
        /// label on that thread.
        /// </summary>
        private IProgress<string> Progress() => new Progress<string>(message => _status.Text = message);

        /// <summary>One PBDB request at a time; a failure is reported and gives null.</summary>
        private async Task<T?> RunAsync<T>(Func<CancellationToken, Task<T>> request) where T : class
        {
            // Cancelling the previous request makes its caller receive null if that request ends
            // with OperationCanceledException, so it leaves its control untouched.
            _request?.Cancel();
            var cancellation = new CancellationTokenSource();
            _request = cancellation;
            // The wait cursor and the disabled preview button last for the request; finally
            // restores both whether it succeeds, fails or is cancelled.
            UseWaitCursor = true;
            _previewButton.Enabled = false;
            try
            {
                // ConfigureAwait(true) resumes on the UI thread, so callers can update controls
                // after awaiting.
                return await request(cancellation.Token).ConfigureAwait(true);
            }
            catch (OperationCanceledException)
            {
                return null;
            }
            catch (Exception ex)
            {
                // Other failures are shown in the status line rather than thrown, and the caller
                // gets null.
                _status.Text = "PBDB request failed: " + ex.Message;
                return null;
            }
            finally
            {
                UseWaitCursor = false;
                _previewButton.Enabled = true;
            }
        }
    }
}
