/*
 * Lets a user choose a PBDB target region, either a country plus state or province or a
 * latitude/longitude box, and loads the formations PBDB returns for that region. It then fetches a
 * preview of taxa and merges the checked taxa into a taxonomy profile. Geography lists run under
 * one cancellable lookup token, and the taxon preview runs under a separate request token, so
 * either kind of work can be cancelled on its own. A suppression flag keeps combo changes made in
 * code from starting the chain of clears and reloads that user changes start. Preview stays
 * disabled until the loaded formation list's location key matches the current controls, and import
 * needs a preview with at least one checked row.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms; 
namespace TaxonomyImpact {
/// <summary>
/// Modal dialog. ImportResult holds the summary of the last real ApplyImport call, and the form
/// closes with DialogResult.OK only when that summary reports Applied.
/// </summary>
internal sealed class PbdbImportForm2 : Form {
private readonly string _profilePath; private readonly string _profileName; private readonly bool _readOnlyPreview;
/// <summary>
/// Supplies the country, state/province and formation lists, and keeps a lookup cache that the
/// reload button clears. It is disposed together with the form.
/// </summary>
private readonly CalteMex.Geology.Import.PbdbGeologyImportService _lookupService=new(null); 
/// <summary>
/// Builds the taxon preview for a query and profile path, and applies the selected keys to a
/// profile.
/// </summary>
private readonly FreePreview.PbdbTaxonomyImporter _importService=new();
private readonly ComboBox _modeCombo=new() {DropDownStyle=ComboBoxStyle.DropDownList,Width=300};
private readonly ComboBox _countryCombo=new() {DropDownStyle=ComboBoxStyle.DropDownList,Width=280};
private readonly ComboBox _stateProvinceCombo=new() {DropDownStyle=ComboBoxStyle.DropDownList,Width=280};
private readonly ComboBox _formationCombo=new() {DropDownStyle=ComboBoxStyle.DropDownList,Width=420};
/// <summary>
/// DropDown style lets the user type any interval name as well as pick one; TextChanged drives
/// invalidation.
/// </summary>
private readonly ComboBox _intervalCombo=new() {DropDownStyle=ComboBoxStyle.DropDown,Width=220};
private readonly TextBox _baseTaxonText=new() {Width=220,PlaceholderText="Optional taxon or group"};
private readonly Button _reloadListsButton=new() {Text="Reload PBDB lists",AutoSize=true};
/// <summary>
/// The default box spans 3 degrees of latitude (44.5 to 47.5) and 13 of longitude (-80 to -67);
/// each input is clamped to its valid degree range.
/// </summary>
private readonly NumericUpDown _latMin=MakeInput(-90m,90m,44.5m);
private readonly NumericUpDown _latMax=MakeInput(-90m,90m,47.5m);
private readonly NumericUpDown _lngMin=MakeInput(-180m,180m,-80m);
private readonly NumericUpDown _lngMax=MakeInput(-180m,180m,-67m);
private readonly Label _countryLabel=CreateLabel("Country");
private readonly Label _stateLabel=CreateLabel("State / Province");
private readonly Label _formationLabel=CreateLabel("Formation");
private readonly Label _latMinLabel=CreateLabel("Minimum latitude");
private readonly Label _latMaxLabel=CreateLabel("Maximum latitude");
private readonly Label _lngMinLabel=CreateLabel("Minimum longitude");
private readonly Label _lngMaxLabel=CreateLabel("Maximum longitude");
private readonly TextBox _requestUrl=new() {ReadOnly=true,Dock=DockStyle.Fill};
private readonly CheckBox _saveReport=new() {Text="Save the PBDB import report",Checked=true,AutoSize=true};
private readonly DataGridView _grid=new() {Dock=DockStyle.Fill,AllowUserToAddRows=false,AllowUserToDeleteRows=false,RowHeadersVisible=false,SelectionMode=DataGridViewSelectionMode.FullRowSelect,MultiSelect=true,AutoSizeRowsMode=DataGridViewAutoSizeRowsMode.AllCells,BackgroundColor=SystemColors.Window};
/// <summary>
/// The action buttons start disabled; UpdateCriteriaState and UpdateSelectionSummary enable them
/// once their conditions hold.
/// </summary>
private readonly Button _previewButton=new() {Text="Load available taxa",AutoSize=true,Enabled=false};
private readonly Button _selectAllButton=new() {Text="Select all",AutoSize=true,Enabled=false};
private readonly Button _selectNoneButton=new() {Text="Select none",AutoSize=true,Enabled=false};
private readonly Button _importButton=new() {Text="Import selected taxa",AutoSize=true,Enabled=false};
private readonly Button _cancelButton=new() {Text="Cancel",AutoSize=true};
private readonly ProgressBar _progress=new() {Style=ProgressBarStyle.Marquee,Visible=false,Width=180};
private readonly Label _status=new() {Text="Loading PBDB country information...",AutoEllipsis=true,Dock=DockStyle.Fill};
private readonly Label _summary=new() {Text="No taxa loaded.",AutoSize=true,Padding=new Padding(4,7,4,4)};
/// <summary>
/// Every coordinate edit restarts this timer, so a formation lookup runs only after 700 ms pass
/// with no further change.
/// </summary>
private readonly System.Windows.Forms.Timer _coordinateDebounceTimer=new() {Interval=700};
/// <summary>
/// The last built preview. It is set back to null whenever criteria change, so a preview never
/// outlives the criteria that produced it.
/// </summary>
private FreePreview.PbdbImportResult2? _preview;
/// <summary>
/// _formationsLoadedForLocationKey holds the LocationKey of the region whose formations fill the
/// combo; it is null whenever that combo is cleared.
/// </summary>
private CancellationTokenSource? _requestCancellation; private CancellationTokenSource? _lookupCancellation; private bool _busy; private bool _lookupBusy; private bool _suppressLookupEvents; private bool _countryListLoaded; private string? _formationsLoadedForLocationKey;
public FreePreview.TaxonomyImportSummary? ImportResult { get; private set; }
/// <summary>
/// PopulateChoices selects the first mode before WireEvents attaches handlers, so no ModeChanged
/// lookup fires during construction. A blank profile name falls back to the resolved file name
/// without its extension.
/// </summary>
public PbdbImportForm2(string profilePath,string profileName,bool readOnlyPreview=false) { _profilePath=FreePreview.PbdbTaxonomyImporter.ResolveProfilePath(profilePath); _readOnlyPreview=readOnlyPreview; _profileName=string.IsNullOrWhiteSpace(profileName) ? Path.GetFileNameWithoutExtension(_profilePath) : profileName; Text=_readOnlyPreview ? "Simple PBDB Taxonomy Importer — PRO PREVIEW" : "Simple PBDB Taxonomy Importer"; StartPosition=FormStartPosition.CenterParent; Width=1280; Height=820; MinimumSize=new Size(1000,680); ShowIcon=false; MinimizeBox=false; BuildLayout(); ConfigureGridColumns(); PopulateChoices(); WireEvents(); if(_readOnlyPreview) _importButton.Text="Import selected taxa [PRO]"; UpdateCriteriaState(); UpdateRequestText(); }
protected override void Dispose(bool disposing) {
// Both token sources are cancelled before disposal, so any lookup or preview still awaiting sees
// cancellation.
if(disposing){ _requestCancellation?.Cancel(); _requestCancellation?.Dispose(); _lookupCancellation?.Cancel(); _lookupCancellation?.Dispose(); _coordinateDebounceTimer.Dispose(); _lookupService.Dispose(); }
base.Dispose(disposing);
}
private void BuildLayout() {
var title=new Label {Text="Target taxonomy profile: "+_profileName,Dock=DockStyle.Top,AutoSize=true,Font=new Font(Font,FontStyle.Bold),Padding=new Padding(8,8,8,4)};
var instructions=new Label {Text="Select a required target region using Country + State/Province or a coordinate bounding box. CalteMex loads the formations available in that PBDB region, builds a basic Kingdom-to-Species taxonomy from occurrences, and safely merges selected taxa into the current profile. The Advanced Taxon Key Builder remains available from the PBDB menu.",Dock=DockStyle.Top,AutoSize=true,MaximumSize=new Size(1200,0),Padding=new Padding(8,2,8,8)};
// Four columns hold two label/input pairs per row; the two percent columns split the spare width
// evenly between the inputs.
var layout=new TableLayoutPanel {Dock=DockStyle.Top,AutoSize=true,ColumnCount=4,Padding=new Padding(8),GrowStyle=TableLayoutPanelGrowStyle.AddRows};
layout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,50f));
layout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,50f));
layout.Controls.Add(CreateLabel("Target region"),0,0); layout.Controls.Add(_modeCombo,1,0); layout.Controls.Add(_reloadListsButton,2,0); layout.SetColumnSpan(_reloadListsButton,2);
layout.Controls.Add(_countryLabel,0,1); layout.Controls.Add(_countryCombo,1,1); layout.Controls.Add(_stateLabel,2,1); layout.Controls.Add(_stateProvinceCombo,3,1);
layout.Controls.Add(_latMinLabel,0,2); layout.Controls.Add(_latMin,1,2); layout.Controls.Add(_latMaxLabel,2,2); layout.Controls.Add(_latMax,3,2);
layout.Controls.Add(_lngMinLabel,0,3); layout.Controls.Add(_lngMin,1,3); layout.Controls.Add(_lngMaxLabel,2,3); layout.Controls.Add(_lngMax,3,3);
layout.Controls.Add(_formationLabel,0,4); layout.Controls.Add(_formationCombo,1,4); layout.SetColumnSpan(_formationCombo,3);
layout.Controls.Add(CreateLabel("Geological interval"),0,5); layout.Controls.Add(_intervalCombo,1,5); layout.Controls.Add(CreateLabel("Optional taxon filter"),2,5); layout.Controls.Add(_baseTaxonText,3,5);
layout.Controls.Add(CreateLabel("PBDB request"),0,6); layout.Controls.Add(_requestUrl,1,6); layout.SetColumnSpan(_requestUrl,3);
layout.Controls.Add(_saveReport,1,7); layout.SetColumnSpan(_saveReport,3);
var criteria=new GroupBox {Text="PBDB taxonomy search criteria",Dock=DockStyle.Top,AutoSize=true,Padding=new Padding(8)}; criteria.Controls.Add(layout);
var actions=new FlowLayoutPanel {Dock=DockStyle.Top,AutoSize=true,Padding=new Padding(4),FlowDirection=FlowDirection.LeftToRight,WrapContents=false};
actions.Controls.Add(_previewButton); actions.Controls.Add(_selectAllButton); actions.Controls.Add(_selectNoneButton); actions.Controls.Add(_summary);
// The grid is added before the Top-docked action bar, so the bar docks first and the grid fills
// the space below it.
var gridPanel=new Panel {Dock=DockStyle.Fill,Padding=new Padding(8)}; gridPanel.Controls.Add(_grid); gridPanel.Controls.Add(actions);
// The status label takes all spare width; the progress bar and buttons size to their content.
var bottom=new TableLayoutPanel {Dock=DockStyle.Bottom,Height=58,ColumnCount=3,Padding=new Padding(10,8,10,8)}; bottom.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100f)); bottom.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize)); bottom.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
bottom.Controls.Add(_status,0,0); var progressPanel=new FlowLayoutPanel {AutoSize=true,FlowDirection=FlowDirection.LeftToRight}; progressPanel.Controls.Add(_progress); bottom.Controls.Add(progressPanel,1,0);
var buttonPanel=new FlowLayoutPanel {AutoSize=true,FlowDirection=FlowDirection.LeftToRight}; buttonPanel.Controls.Add(_importButton); buttonPanel.Controls.Add(_cancelButton); bottom.Controls.Add(buttonPanel,2,0);
// WinForms docks the last-added control first, so the bottom bar, then the title, then the
// instructions and then the criteria stack in from the edges, and the grid panel fills what is
// left.
Controls.Add(gridPanel); Controls.Add(criteria); Controls.Add(instructions); Controls.Add(title); Controls.Add(bottom); AcceptButton=_previewButton; CancelButton=_cancelButton;
}
private void ConfigureGridColumns() {
// The check column is the only editable one; its value is what SelectedKeys reads.
var selected=new DataGridViewCheckBoxColumn {Name="Import",HeaderText="Import",Width=55,TrueValue=true,FalseValue=false}; _grid.Columns.Add(selected);
AddText("Name","Scientific name",210); AddText("Rank","Rank",85); AddText("Parent","Parent",170); AddText("Occurrences","Occurrences",85); AddText("PbdbId","PBDB #",85); AddText("Status","Status",130); AddText("Action","Import action",170); AddText("Author","Author / attribution",180);
// Every column except Import is forced read-only, covering any column not added through AddText.
foreach(DataGridViewColumn column in _grid.Columns) if(column.Name!="Import") column.ReadOnly=true;
}
private void AddText(string name,string header,int width) { _grid.Columns.Add(new DataGridViewTextBoxColumn {Name=name,HeaderText=header,Width=width,ReadOnly=true,SortMode=DataGridViewColumnSortMode.Automatic}); }
private void PopulateChoices() {
_modeCombo.Items.Add(new ImportModeOption(CalteMex.Geology.Import.PbdbImportMode.PoliticalRegion,"Country and State / Province"));
_modeCombo.Items.Add(new ImportModeOption(CalteMex.Geology.Import.PbdbImportMode.BoundingBox,"Longitude / Latitude region"));
_modeCombo.SelectedIndex=0;
// The blank first entry means no interval filter; CreateQueryFromControls turns blank text into
// null.
_intervalCombo.Items.AddRange(["","Cambrian","Ordovician","Silurian","Devonian","Carboniferous","Permian","Triassic","Jurassic","Cretaceous","Paleogene","Neogene","Quaternary"]);
}
private void WireEvents() {
Shown += OnShown;
_modeCombo.SelectedIndexChanged += ModeChanged;
_countryCombo.SelectedIndexChanged += CountryChanged;
_stateProvinceCombo.SelectedIndexChanged += StateProvinceChanged;
_formationCombo.SelectedIndexChanged += RegionFilterChanged;
_intervalCombo.TextChanged += CriterionChanged;
_baseTaxonText.TextChanged+=CriterionChanged;
foreach(NumericUpDown control in new[]{_latMin,_latMax,_lngMin,_lngMax}) control.ValueChanged+=CoordinatesChanged;
_coordinateDebounceTimer.Tick+=CoordinateDebounceElapsed;
_reloadListsButton.Click += ReloadListsClicked;
// The select-all and select-none buttons share ToggleAll, passing true or false.
_previewButton.Click+=PreviewClicked; _selectAllButton.Click+=delegate { ToggleAll(true); }; _selectNoneButton.Click+=delegate { ToggleAll(false); }; _importButton.Click+=ImportClicked; _cancelButton.Click+=CancelClicked;
// Committing the checkbox edit at once makes CellValueChanged fire on the click itself rather than
// when the cell loses focus, so the selection count updates immediately.
_grid.CurrentCellDirtyStateChanged+=delegate { if(_grid.IsCurrentCellDirty) _grid.CommitEdit(DataGridViewDataErrorContexts.Commit); }; _grid.CellValueChanged+=GridValueChanged; FormClosing+=OnFormClosing;
}
/// <summary>
/// This async void handler catches everything, so no exception escapes to the message loop.
/// RunLookupTaskAsync already reports its own lookup errors.
/// </summary>
private async void OnShown(object? sender,EventArgs e) { try { await LoadCountryListAsync(false); if(!IsDisposed) { _status.Text="Select a country and then a state or province."; UpdateCriteriaState(); } } catch(Exception error) { _status.Text="Could not load the PBDB geography lists: "+error.Message; } }
/// <summary>
/// Switching mode cancels any lookup and stops the debounce timer, and it drops both the preview
/// and the formation list because they belong to the old mode. In political mode the state
/// selection survives the switch, so formations reload straight away if a state is still chosen.
/// </summary>
private async void ModeChanged(object? sender,EventArgs e) {
if(_suppressLookupEvents) return;
CancelLookupRequest(); _coordinateDebounceTimer.Stop(); ClearPreview(); ClearFormationCombo(); UpdateCriteriaState(); UpdateRequestText();
if(CurrentMode==CalteMex.Geology.Import.PbdbImportMode.PoliticalRegion) { if(!_countryListLoaded) await LoadCountryListAsync(false); if(CurrentStateProvince is not null) await LoadFormationsAsync(false); else _status.Text="Select a country and then a state or province."; }
else ScheduleFormationLoad();
}
/// <summary>
/// ClearStateProvinceCombo also clears formations, so a new country invalidates the whole chain
/// below it before states reload.
/// </summary>
private async void CountryChanged(object? sender,EventArgs e) {
if(_suppressLookupEvents) return;
ClearPreview(); ClearStateProvinceCombo(); UpdateCriteriaState(); UpdateRequestText();
if(CurrentCountry is not null) await LoadStateProvincesAsync(false);
}
private async void StateProvinceChanged(object? sender,EventArgs e) {
if(_suppressLookupEvents) return;
ClearPreview(); ClearFormationCombo(); UpdateCriteriaState(); UpdateRequestText();
if(CurrentStateProvince is not null) await LoadFormationsAsync(false);
}
/// <summary>
/// A formation change only invalidates the preview and the URL; it needs no new lookup.
/// </summary>
private void RegionFilterChanged(object? sender,EventArgs e) {
if(_suppressLookupEvents) return;
ClearPreview(); UpdateCriteriaState(); UpdateRequestText();
}
/// <summary>
/// Interval and taxon filter do not affect the formation list, so only the preview and the request
/// URL are reset.
/// </summary>
private void CriterionChanged(object? sender,EventArgs e) { ClearPreview(); UpdateRequestText(); }
private void CoordinatesChanged(object? sender,EventArgs e) {
// This returns early in political mode, where the coordinates are not part of the query.
if(_suppressLookupEvents || CurrentMode!=CalteMex.Geology.Import.PbdbImportMode.BoundingBox) return;
ClearPreview(); ClearFormationCombo(); UpdateCriteriaState(); UpdateRequestText(); ScheduleFormationLoad();
}
/// <summary>
/// The timer is stopped first so it acts as a one-shot after the debounce delay.
/// </summary>
private async void CoordinateDebounceElapsed(object? sender,EventArgs e) { _coordinateDebounceTimer.Stop(); await LoadFormationsAsync(false); }
/// <summary>
/// Reload remembers the country code, state value and formation name before clearing the cache,
/// because the lists are rebuilt with new items and selection must be restored by value. In
/// bounding-box mode only the formations are refetched.
/// </summary>
private async void ReloadListsClicked(object? sender,EventArgs e) {
CancelLookupRequest(); _coordinateDebounceTimer.Stop();
var countryCode=CurrentCountry?.Code; var stateProvince=CurrentStateProvince?.Value; var formation=CurrentFormation?.Value;
_lookupService.ClearLookupCache(); _countryListLoaded=false; _formationsLoadedForLocationKey=null; ClearPreview();
if(CurrentMode==CalteMex.Geology.Import.PbdbImportMode.BoundingBox) { await LoadFormationsAsync(true); RestoreFormationSelection(formation); return; }
ClearStateProvinceCombo(); await LoadCountryListAsync(true);
// The state combo was cleared above, so the LoadStateProvincesAsync call below cannot restore the
// state itself; the saved state value is reapplied by hand afterwards.
if(string.IsNullOrWhiteSpace(countryCode)) return; int countryIndex=IndexOfCountry(countryCode); if(countryIndex<0) return;
// Suppression stops CountryChanged from clearing the states and starting its own non-forced load.
_suppressLookupEvents=true; _countryCombo.SelectedIndex=countryIndex; _suppressLookupEvents=false;
await LoadStateProvincesAsync(true);
if(string.IsNullOrWhiteSpace(stateProvince)) return; int stateIndex=IndexOfLookup(_stateProvinceCombo,stateProvince); if(stateIndex<0) return;
_suppressLookupEvents=true; _stateProvinceCombo.SelectedIndex=stateIndex; _suppressLookupEvents=false;
await LoadFormationsAsync(true); RestoreFormationSelection(formation);
}
/// <summary>
/// This captures the current country code, refills the combo and reselects by case-insensitive
/// code. A null result, from cancellation or failure, leaves the combo and _countryListLoaded as
/// they were.
/// </summary>
private async Task LoadCountryListAsync(bool forceRefresh) {
var value=CurrentCountry?.Code;
string operation=forceRefresh ? "Reloading countries from PBDB..." : "Loading countries from PBDB...";
// Progress<string> is created on the UI thread, so status reports from the service are posted back
// to it and can set the label.
var countries=await RunLookupTaskAsync(ct=>_lookupService.GetCountriesAsync(forceRefresh,new Progress<string>(delegate(string message) { _status.Text=message; }),ct),operation);
if(countries is null || IsDisposed) return;
// Suppression keeps Items.Clear and the reselection from raising CountryChanged, which would clear
// the states.
_suppressLookupEvents=true;
try {
_countryCombo.BeginUpdate(); _countryCombo.Items.Clear();
foreach(var country in countries) _countryCombo.Items.Add(country);
_countryCombo.SelectedIndex=-1;
if(!string.IsNullOrWhiteSpace(value)) { int index=IndexOfCountry(value); if(index>=0) _countryCombo.SelectedIndex=index; }
} finally { _countryCombo.EndUpdate(); _suppressLookupEvents=false; }
_countryListLoaded=true;
_status.Text=_countryCombo.Items.Count==0 ? "PBDB returned no countries." : $"{_countryCombo.Items.Count:N0} countries loaded. Select a country.";
UpdateCriteriaState(); UpdateRequestText();
}
/// <summary>
/// When the earlier state value is found again in the new list, this chains into a formation load
/// with the same forceRefresh flag.
/// </summary>
private async Task LoadStateProvincesAsync(bool forceRefresh) {
var country=CurrentCountry; if(country is null) return;
string? value=CurrentStateProvince?.Value;
var states=await RunLookupTaskAsync(ct=>_lookupService.GetStateProvincesAsync(country.Code,forceRefresh,new Progress<string>(delegate(string message) { _status.Text=message; }),ct),$"Loading states and provinces for {country.Name}...");
if(states is null || IsDisposed) return;
_suppressLookupEvents=true;
try {
_stateProvinceCombo.BeginUpdate(); _stateProvinceCombo.Items.Clear();
foreach(var state in states) _stateProvinceCombo.Items.Add(state);
_stateProvinceCombo.SelectedIndex=-1;
if(!string.IsNullOrWhiteSpace(value)) { int index=IndexOfLookup(_stateProvinceCombo,value); if(index>=0) _stateProvinceCombo.SelectedIndex=index; }
} finally { _stateProvinceCombo.EndUpdate(); _suppressLookupEvents=false; }
// Formations from the previous state no longer apply once the state list is replaced.
ClearFormationCombo();
_status.Text=_stateProvinceCombo.Items.Count==0 ? $"PBDB returned no states or provinces for {country.Name}." : $"{_stateProvinceCombo.Items.Count:N0} states/provinces loaded. Select one.";
UpdateCriteriaState(); UpdateRequestText();
if(_stateProvinceCombo.SelectedIndex>=0) await LoadFormationsAsync(forceRefresh);
}
/// <summary>
/// This validates the location part of the query first; an invalid region clears formations and
/// shows only the first error.
/// </summary>
private async Task LoadFormationsAsync(bool forceRefresh) {
var locationQuery=CreateLookupQueryFromControls(); var errors=locationQuery.Validate();
if(errors.Count>0) { ClearFormationCombo(); _status.Text=errors[0]; UpdateCriteriaState(); return; }
// The current formation name is captured so the same formation can be reselected after the combo
// is rebuilt.
string? value=CurrentFormation?.Value;
var formations=await RunLookupTaskAsync(ct=>_lookupService.GetFormationsAsync(locationQuery,forceRefresh,new Progress<string>(delegate(string message) { _status.Text=message; }),ct),"Loading formations for the selected PBDB region...");
if(formations is null || IsDisposed) return;
_suppressLookupEvents=true;
try {
_formationCombo.BeginUpdate(); _formationCombo.Items.Clear();
// Index 0 is an "all formations" entry with a null Value, and its count is the sum of the others.
// For example, counts of 12 and 30 display as "All formations in the selected region (42)".
_formationCombo.Items.Add(new FormationOption(null,"All formations in the selected region",formations.Sum(f=>f.RecordCount)));
foreach(var formation in formations) _formationCombo.Items.Add(new FormationOption(formation.Value,formation.Value,formation.RecordCount));
_formationCombo.SelectedIndex=0;
if(!string.IsNullOrWhiteSpace(value)) {
// The search starts at 1 to skip the "all" entry; when no name matches, the selection stays on
// "all".
for(int i=1;i<_formationCombo.Items.Count;i++) if(_formationCombo.Items[i] is FormationOption item && string.Equals(item.Value,value,StringComparison.CurrentCultureIgnoreCase)) { _formationCombo.SelectedIndex=i; break; }
}
} finally { _formationCombo.EndUpdate(); _suppressLookupEvents=false; }
// The key is recorded only after a successful load; FormationListMatchesCurrentCriteria compares
// it to gate preview.
_formationsLoadedForLocationKey=locationQuery.LocationKey;
_status.Text=formations.Count==0 ? "No named formations were returned; all regional occurrences can still be loaded." : $"{formations.Count:N0} formations loaded from PBDB.";
UpdateCriteriaState(); UpdateRequestText();
}
/// <summary>
/// Reselects a formation by case-insensitive name after a forced reload. A blank name or no match
/// leaves the current selection.
/// </summary>
private void RestoreFormationSelection(string? value) {
if(string.IsNullOrWhiteSpace(value)) return;
_suppressLookupEvents=true;
try { for(int i=1;i<_formationCombo.Items.Count;i++) if(_formationCombo.Items[i] is FormationOption item && string.Equals(item.Value,value,StringComparison.CurrentCultureIgnoreCase)) { _formationCombo.SelectedIndex=i; break; } }
finally { _suppressLookupEvents=false; }
UpdateRequestText();
}
/// <summary>
/// Cancels any lookup still running, so only the newest lookup owns the token. Cancellation and
/// errors both return null, and errors also show a message box, so callers just stop on null. The
/// finally block clears the busy flag but keeps whatever status text was last set.
/// </summary>
private async Task<IReadOnlyList<T>?> RunLookupTaskAsync<T>(Func<CancellationToken,Task<IReadOnlyList<T>>> action,string status) {
CancelLookupRequest(); _lookupCancellation=new CancellationTokenSource(); SetLookupBusy(true,status);
try { return await action(_lookupCancellation.Token); }
catch(OperationCanceledException) { if(!IsDisposed) _status.Text="PBDB list request cancelled."; return null; }
catch(Exception error) { if(!IsDisposed) { MessageBox.Show(this,error.Message,"PBDB list lookup",MessageBoxButtons.OK,MessageBoxIcon.Error); _status.Text="PBDB could not populate the requested list."; } return null; }
finally { if(!IsDisposed) SetLookupBusy(false,_status.Text); }
}
/// <summary>
/// Cell order must match ConfigureGridColumns. Each row's Tag holds its TaxonomyRow, which
/// SelectedKeys reads for the key; the text cells are for display only.
/// </summary>
private void UpdateGrid(FreePreview.PbdbImportResult2 preview) {
_grid.SuspendLayout();
try {
_grid.Rows.Clear();
foreach(var row in preview.Rows) { int index=_grid.Rows.Add(row.Selected,row.Taxon.Name,row.Taxon.Rank,row.ParentName,row.Taxon.OccurrenceCount,row.Taxon.PbdbNo?.ToString(),row.Status,row.ProposedAction,row.Taxon.Author); _grid.Rows[index].Tag=row; }
} finally { _grid.ResumeLayout(); }
UpdateSelectionSummary(); UpdateCriteriaState();
}
/// <summary>
/// Two try levels separate errors: the outer one covers the formation lookup, the inner one covers
/// the preview request.
/// </summary>
private async void PreviewClicked(object? sender,EventArgs e) {
try {
// A stale or missing formation list is reloaded once; if it still does not match, for example
// because the region is invalid or the load failed, preview is refused.
if(!FormationListMatchesCurrentCriteria()) await LoadFormationsAsync(false);
if(!FormationListMatchesCurrentCriteria()) { MessageBox.Show(this,"Select a valid target region and wait for the PBDB formation list to load.","PBDB target region",MessageBoxButtons.OK,MessageBoxIcon.Warning); return; }
var query=CreateQueryFromControls(); var errors=query.GetValidationErrors();
if(errors.Count>0) { MessageBox.Show(this,string.Join(Environment.NewLine,errors),"PBDB search criteria",MessageBoxButtons.OK,MessageBoxIcon.Warning); return; }
// Any earlier preview request is cancelled and its token source replaced, so a late result from it
// cannot be treated as current.
_requestCancellation?.Cancel(); _requestCancellation?.Dispose(); _requestCancellation=new CancellationTokenSource(); SetBusy(true,"Preparing PBDB taxonomy request...");
try {
var progress=new Progress<string>(ReportStatus);
_preview=await _importService.BuildPreviewAsync(query,_profilePath,progress,_requestCancellation.Token);
UpdateGrid(_preview);
_status.Text="Taxa loaded. Select the records to merge into the current taxonomy profile.";
} catch(OperationCanceledException) { _status.Text="PBDB taxonomy request cancelled."; }
catch(Exception error) { _preview=null; _grid.Rows.Clear(); MessageBox.Show(this,error.Message,"PBDB taxonomy import",MessageBoxButtons.OK,MessageBoxIcon.Error); _status.Text="PBDB taxonomy preview failed."; }
finally { SetBusy(false,_status.Text); }
} catch(Exception error) { _status.Text="PBDB geography lookup failed: "+error.Message; MessageBox.Show(this,error.Message,"PBDB geography lookup",MessageBoxButtons.OK,MessageBoxIcon.Error); }
}
/// <summary>
/// In read-only mode this only explains the limit. Otherwise the user confirms, and the impact
/// check runs if the impact-tracking feature is available and the profile file exists. Declining
/// any step returns before the live profile is written.
/// </summary>
private void ImportClicked(object? sender,EventArgs e) {
if(_readOnlyPreview) { MessageBox.Show(this,"This is a read-only PBDB Pro Preview. You can search PBDB and inspect the taxa that would be imported, but writing them to the taxonomy profile requires CalteMex Pro.","PBDB — Pro Preview",MessageBoxButtons.OK,MessageBoxIcon.Information); return; }
if(_preview is null) return;
var selected=SelectedKeys();
if(selected.Count==0) { MessageBox.Show(this,"Select at least one taxon.","PBDB taxonomy import",MessageBoxButtons.OK,MessageBoxIcon.Information); return; }
if(MessageBox.Show(this,$"Merge {selected.Count:N0} selected taxon(s) into '{_profileName}'?\r\n\r\nMissing ancestors are included automatically. Existing curated descriptions, references and parents are preserved.","Import PBDB taxonomy",MessageBoxButtons.YesNo,MessageBoxIcon.Question,MessageBoxDefaultButton.Button1)!=DialogResult.Yes) return;
SetBusy(true,"Merging PBDB taxonomy into the selected profile...");
string? impactBackup=null; ImpactAnalysis? taxonomyImpactScan=null;
try {
if(CalteMex.Licensing.FeatureManager.IsAvailable(CalteMex.Licensing.CalteMexFeature.TaxonomyImpactTracking) && File.Exists(_profilePath)) {
// The trial import runs against a temporary copy of the profile, so affected specimens can be
// reviewed before the real profile changes.
impactBackup=TaxonomyImpactAnalyzer.CreateTempCopy(_profilePath);
// The duplicated preview points its ProfilePath at the copy; the trial ApplyImport runs without a
// report.
var taxonomyResult=LocatedPreview(_preview,impactBackup);
if(_importService.ApplyImport(taxonomyResult,selected,false).Applied) {
// BuildImpactPreview compares the live profile with the updated copy; the request URL serves as
// both reference and external link.
taxonomyImpactScan=TaxonomyImpactAnalyzer.BuildImpactPreview(_profilePath,impactBackup,new ImpactOptions { Source="PBDB", Reason="Taxonomic classification updated from PBDB taxonomy import ("+_preview.Query.DisplayName+").", Reference=_preview.RequestUrl, ExternalUrl=_preview.RequestUrl });
// The review dialog opens only when something is affected or warned about; otherwise the import
// goes ahead without asking.
if(taxonomyImpactScan.AffectedCount>0 || taxonomyImpactScan.Warnings.Count>0) {
SetBusy(false,"PBDB taxonomy impact preview ready.");
using var review=new ImpactPreviewForm(taxonomyImpactScan);
// Returning here still runs the finally block, which deletes the temporary copy and clears the
// busy state.
if(review.ShowDialog(this)!=DialogResult.OK || !review.ApplyApproved) { _status.Text="PBDB taxonomy changes were cancelled before the profile was modified."; return; }
SetBusy(true,"Applying PBDB taxonomy and selected specimen updates...");
}
}
}
// This is the real import against the live profile path held by _preview, and it writes the report
// when the checkbox is ticked.
ImportResult=_importService.ApplyImport(_preview,selected,_saveReport.Checked);
// Specimen updates are applied only when the real import succeeded and the reviewer left at least
// one impact item selected.
if(ImportResult.Applied && taxonomyImpactScan is not null && taxonomyImpactScan.Items.Any(static item=>item.Selected)) {
var updateResult=TaxonomyImpactAnalyzer.ApplyPreview(taxonomyImpactScan);
// At most 12 error lines are shown, to keep the message box a readable size.
if(updateResult.Errors.Count>0) MessageBox.Show(this,$"PBDB taxonomy was imported and {updateResult.Updated:N0} affected specimen(s) were updated. {updateResult.Skipped:N0} specimen(s) were skipped.\r\n\r\n"+string.Join("\r\n",updateResult.Errors.Take(12)),"PBDB specimen updates completed with warnings",MessageBoxButtons.OK,MessageBoxIcon.Warning);
}
var warningDetails=FormatValidationWarnings(ImportResult.ValidationWarnings);
var reportSuffix=string.IsNullOrWhiteSpace(ImportResult.ReportPath)?string.Empty:"\r\n\r\nFull report: "+ImportResult.ReportPath;
// When validation blocks the import the form stays open, so the user can adjust the selection and
// try again.
if(!ImportResult.Applied) { MessageBox.Show(this,ImportResult.Summary+warningDetails+reportSuffix,"PBDB taxonomy import validation report",MessageBoxButtons.OK,MessageBoxIcon.Warning); _status.Text="Validation issues were reported; the active taxonomy profile was not modified."; return; }
MessageBox.Show(this,ImportResult.Summary+warningDetails+reportSuffix,ImportResult.HasWarnings?"PBDB taxonomy import completed with warnings":"PBDB taxonomy import completed",MessageBoxButtons.OK,ImportResult.HasWarnings?MessageBoxIcon.Warning:MessageBoxIcon.Information);
// The dialog closes with OK only after a successful merge, and ImportResult is available to the
// caller at that point.
_status.Text=ImportResult.HasWarnings?"Import completed. Invalid PBDB taxa were skipped; valid taxa were saved.":"PBDB taxonomy import completed successfully."; DialogResult=DialogResult.OK; Close();
} catch(Exception error) { MessageBox.Show(this,error.Message,"PBDB taxonomy import failed",MessageBoxButtons.OK,MessageBoxIcon.Error); _status.Text="The import failed; the active taxonomy profile was not modified."; }
finally { TaxonomyImpactAnalyzer.DeleteTempCopy(impactBackup); if(!IsDisposed) SetBusy(false,_status.Text); }
}
/// <summary>
/// Copies the listed properties of the preview but changes ProfilePath, so the same rows can be
/// applied to a different profile file.
/// </summary>
private static FreePreview.PbdbImportResult2 LocatedPreview(FreePreview.PbdbImportResult2 preview,string profilePath) {
return new FreePreview.PbdbImportResult2 { Query=preview.Query, ProfilePath=profilePath, RequestUrl=preview.RequestUrl, RetrievedAtUtc=preview.RetrievedAtUtc, Conversion=preview.Conversion, Rows=preview.Rows, OccurrenceCount=preview.OccurrenceCount };
}
/// <summary>
/// Lists at most 12 warnings. For example, 15 warnings give 12 lines followed by "... and 3
/// additional warning(s).".
/// </summary>
private static string FormatValidationWarnings(IReadOnlyList<string> warnings) {
if(warnings.Count==0) return string.Empty;
var visible=warnings.Take(12).ToList(); var suffix=warnings.Count>12?$"\r\n... and {warnings.Count-12} additional warning(s).":string.Empty;
return "\r\n\r\nValidation warnings (the import continued):\r\n- "+string.Join("\r\n- ",visible)+suffix;
}
/// <summary>
/// Holds only the location fields, without formation, interval or taxon, so its LocationKey
/// identifies the region alone and does not change when those filters change.
/// </summary>
private CalteMex.Geology.Import.PbdbImportQuery CreateLookupQueryFromControls() {
var country=CurrentCountry; var state=CurrentStateProvince;
return new CalteMex.Geology.Import.PbdbImportQuery { Mode=CurrentMode, CountryCode=country?.Code, CountryName=country?.Name, StateProvince=state?.Value, LatitudeMinimum=_latMin.Value, LatitudeMaximum=_latMax.Value, LongitudeMinimum=_lngMin.Value, LongitudeMaximum=_lngMax.Value };
}
/// <summary>
/// Builds the full search options. A null formation means the "all formations" entry, and blank
/// interval or taxon text becomes null after trimming.
/// </summary>
private FreePreview.PbdbImportOptions CreateQueryFromControls() {
var country=CurrentCountry; var state=CurrentStateProvince;
return new FreePreview.PbdbImportOptions { Mode=CurrentMode, CountryCode=country?.Code, CountryName=country?.Name, StateProvince=state?.Value, LatitudeMinimum=_latMin.Value, LatitudeMaximum=_latMax.Value, LongitudeMinimum=_lngMin.Value, LongitudeMaximum=_lngMax.Value, Formation=CurrentFormation?.Value, Interval=string.IsNullOrWhiteSpace(_intervalCombo.Text)?null:_intervalCombo.Text.Trim(), BaseTaxon=string.IsNullOrWhiteSpace(_baseTaxonText.Text)?null:_baseTaxonText.Text.Trim() };
}
/// <summary>
/// Returns false when the combo is empty, nothing is selected or the key is null. Keys are compared
/// ordinally.
/// </summary>
private bool FormationListMatchesCurrentCriteria() {
if(_formationCombo.Items.Count==0 || _formationCombo.SelectedIndex<0) return false;
var locationQuery=CreateLookupQueryFromControls();
return string.Equals(_formationsLoadedForLocationKey,locationQuery.LocationKey,StringComparison.Ordinal);
}
/// <summary>
/// Labels follow the mode alone, while inputs are also disabled during any preview or lookup work,
/// so the user cannot change criteria mid-request.
/// </summary>
private void UpdateCriteriaState() {
bool working=_busy || _lookupBusy; bool political=CurrentMode==CalteMex.Geology.Import.PbdbImportMode.PoliticalRegion; bool coordinates=CurrentMode==CalteMex.Geology.Import.PbdbImportMode.BoundingBox;
bool countrySelected=CurrentCountry is not null; bool stateProvinceSelected=CurrentStateProvince is not null;
_modeCombo.Enabled=!working;
_countryLabel.Enabled=political; _countryCombo.Enabled=!working && political && _countryListLoaded;
_stateLabel.Enabled=political; _stateProvinceCombo.Enabled=!working && political && countrySelected;
_latMinLabel.Enabled=coordinates; _latMaxLabel.Enabled=coordinates; _lngMinLabel.Enabled=coordinates; _lngMaxLabel.Enabled=coordinates;
_latMin.Enabled=!working && coordinates; _latMax.Enabled=!working && coordinates; _lngMin.Enabled=!working && coordinates; _lngMax.Enabled=!working && coordinates;
// In bounding-box mode the region counts as ready when the lookup query validates, before any
// formations have loaded.
bool locationCriteriaReady=political ? (countrySelected && stateProvinceSelected) : CreateLookupQueryFromControls().Validate().Count==0;
_formationLabel.Enabled=locationCriteriaReady; _formationCombo.Enabled=!working && locationCriteriaReady && _formationCombo.Items.Count>0; _intervalCombo.Enabled=!working; _baseTaxonText.Enabled=!working;
_reloadListsButton.Enabled=!working; _previewButton.Enabled=!working && locationCriteriaReady && FormationListMatchesCurrentCriteria(); _selectAllButton.Enabled=!working && _preview?.Rows.Count>0; _selectNoneButton.Enabled=!working && _preview?.Rows.Count>0;
// Import also requires a non-read-only form and at least one checked row; the cancel button
// changes its label while work runs.
_importButton.Enabled=!_readOnlyPreview && !working && _preview is not null && SelectedKeys().Count>0; _progress.Visible=working; _cancelButton.Text=working ? "Cancel request" : "Cancel";
}
/// <summary>
/// The URL is shown only for valid criteria, and any exception while building it just blanks the
/// field.
/// </summary>
private void UpdateRequestText() {
try {
var query=CreateQueryFromControls();
_requestUrl.Text=query.GetValidationErrors().Count==0 ? App.Dialogs.PbdbTaxonomyClient.BuildOccurrencesListUrl(query.BuildCommand()) : string.Empty;
} catch { _requestUrl.Text=string.Empty; }
}
/// <summary>
/// Does nothing when there is no preview, so the summary text changes only when a loaded preview is
/// discarded.
/// </summary>
private void ClearPreview() {
if(_preview is null) return; _preview=null; _grid.Rows.Clear(); _summary.Text="Criteria changed; load taxa again."; _selectAllButton.Enabled=false; _selectNoneButton.Enabled=false; _importButton.Enabled=false;
}
/// <summary>
/// The timer is started only for a valid box, so an invalid box triggers no lookup at all.
/// </summary>
private void ScheduleFormationLoad() {
_coordinateDebounceTimer.Stop();
if(CurrentMode!=CalteMex.Geology.Import.PbdbImportMode.BoundingBox) return;
var locationQuery=CreateLookupQueryFromControls();
if(locationQuery.Validate().Count==0) { _status.Text="Coordinate region changed; loading formations from PBDB..."; _coordinateDebounceTimer.Start(); }
}
/// <summary>
/// The summary is recalculated once after all rows are set.
/// </summary>
private void ToggleAll(bool selected) { foreach(DataGridViewRow row in _grid.Rows) row.Cells["Import"].Value=selected; UpdateSelectionSummary(); }
/// <summary>
/// The summary reads, for example, "3 of 40 taxa selected"; an empty grid reads as no taxa found.
/// </summary>
private void UpdateSelectionSummary() {
int selected=SelectedKeys().Count; int total=_grid.Rows.Count;
_summary.Text=total==0 ? "No PBDB taxa found." : $"{selected:N0} of {total:N0} taxa selected";
_importButton.Enabled=!_readOnlyPreview && !_busy && !_lookupBusy && _preview is not null && selected>0;
}
/// <summary>
/// Collects the Taxon.Key of each row whose check cell holds true, in the grid's current display
/// order, which column sorting can change.
/// </summary>
private List<string> SelectedKeys() {
var values=new List<string>();
foreach(DataGridViewRow row in _grid.Rows) if(row.Tag is FreePreview.TaxonomyRow item && row.Cells["Import"].Value is bool checkedValue && checkedValue) values.Add(item.Taxon.Key);
return values;
}
/// <summary>
/// Clearing states also clears formations, since a formation list depends on the chosen state.
/// </summary>
private void ClearStateProvinceCombo() { _suppressLookupEvents=true; try { _stateProvinceCombo.Items.Clear(); _stateProvinceCombo.SelectedIndex=-1; } finally { _suppressLookupEvents=false; } ClearFormationCombo(); }
/// <summary>
/// Resetting the loaded key keeps preview disabled until formations are fetched again for the
/// current region.
/// </summary>
private void ClearFormationCombo() { _formationsLoadedForLocationKey=null; _suppressLookupEvents=true; try { _formationCombo.Items.Clear(); _formationCombo.SelectedIndex=-1; } finally { _suppressLookupEvents=false; } }
/// <summary>
/// The source is set to null after disposal, so later null-conditional calls skip it.
/// </summary>
private void CancelLookupRequest() { _lookupCancellation?.Cancel(); _lookupCancellation?.Dispose(); _lookupCancellation=null; }
/// <summary>
/// While work runs, Cancel and Escape only cancel the requests and the form stays open; when idle
/// they close the form with Cancel.
/// </summary>
private void CancelClicked(object? sender,EventArgs e) { if(_busy || _lookupBusy) { _requestCancellation?.Cancel(); _lookupCancellation?.Cancel(); _status.Text="Cancelling PBDB request..."; return; } DialogResult=DialogResult.Cancel; Close(); }
private void SetBusy(bool busy,string status) { _busy=busy; _status.Text=status; UpdateCriteriaState(); }
private void SetLookupBusy(bool busy,string status) { _lookupBusy=busy; _status.Text=status; UpdateCriteriaState(); }
private void GridValueChanged(object? sender,DataGridViewCellEventArgs e) { if(e.RowIndex>=0 && _grid.Columns[e.ColumnIndex].Name=="Import") UpdateSelectionSummary(); }
/// <summary>
/// Closing cancels outstanding requests; the token sources themselves are disposed in Dispose.
/// </summary>
private void OnFormClosing(object? sender,FormClosingEventArgs e) { _requestCancellation?.Cancel(); _lookupCancellation?.Cancel(); }
private void ReportStatus(string message) { _status.Text=message; }
private CalteMex.Geology.Import.PbdbCountryOption? CurrentCountry => _countryCombo.SelectedItem as CalteMex.Geology.Import.PbdbCountryOption;
private CalteMex.Geology.Import.PbdbLookupOption? CurrentStateProvince => _stateProvinceCombo.SelectedItem as CalteMex.Geology.Import.PbdbLookupOption;
private FormationOption? CurrentFormation => _formationCombo.SelectedItem as FormationOption;
/// <summary>
/// Falls back to PoliticalRegion when no mode item is selected.
/// </summary>
private CalteMex.Geology.Import.PbdbImportMode CurrentMode => (_modeCombo.SelectedItem as ImportModeOption)?.Mode ?? CalteMex.Geology.Import.PbdbImportMode.PoliticalRegion;
/// <summary>
/// Country codes are matched with an ordinal, case-insensitive comparison, while IndexOfLookup
/// compares values with the current culture, ignoring case.
/// </summary>
private int IndexOfCountry(string code) { for(int i=0;i<_countryCombo.Items.Count;i++) if(_countryCombo.Items[i] is CalteMex.Geology.Import.PbdbCountryOption item && string.Equals(item.Code,code,StringComparison.OrdinalIgnoreCase)) return i; return -1; }
private static int IndexOfLookup(ComboBox combo,string value) { for(int i=0;i<combo.Items.Count;i++) if(combo.Items[i] is CalteMex.Geology.Import.PbdbLookupOption item && string.Equals(item.Value,value,StringComparison.CurrentCultureIgnoreCase)) return i; return -1; }
private static Label CreateLabel(string value) => new() {Text=value,AutoSize=true,Anchor=AnchorStyles.Left};
/// <summary>
/// Five decimal places with a 0.01 step, clamped to the given minimum and maximum.
/// </summary>
private static NumericUpDown MakeInput(decimal minimum,decimal maximum,decimal value) => new() {Minimum=minimum,Maximum=maximum,DecimalPlaces=5,Increment=0.01m,Value=value,Width=150,ThousandsSeparator=false};

/// <summary>
/// ToString supplies the text the mode combo displays.
/// </summary>
private sealed record ImportModeOption(CalteMex.Geology.Import.PbdbImportMode Mode,string Label) { public override string ToString()=>Label; }
/// <summary>
/// Value is null for the "all formations" entry. The count suffix appears only when it is above
/// zero, formatted with group separators, for example "(1,234)".
/// </summary>
private sealed record FormationOption(string? Value,string Label,int RecordCount) { public override string ToString()=>RecordCount>0 ? $"{Label} ({RecordCount:N0})" : Label; }
}
}
