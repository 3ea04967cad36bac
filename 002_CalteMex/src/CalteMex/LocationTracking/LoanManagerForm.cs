/*
 * A WinForms dialog for listing collection loans from a CollectionLoanStore and for adding or
 * editing loans and attaching or detaching one specimen. The constructor builds the controls and
 * then loads the catalog. Each change edits a CollectionLoan in memory, saves the whole catalog,
 * reloads the list and reselects that loan by id. The same Can* checks drive both button enabling
 * and the guards in each action; they combine the read-only flag, whether a specimen was given,
 * and LocationEditionPolicy.HasInstitutionalLoans. SpecimenActiveLoanId is public so the opening
 * code can read which active loan holds the specimen.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using CalteMex.Collections;
using CalteMex.Entities;
using CalteMex.Help.WinForms;
using CalteMex.Licensing;
using CalteMex.Theming;
using PhoneScanner;

namespace CalteMex.LocationTracking;

public sealed class LoanManagerForm : Form
{
    private readonly CollectionPaths _paths;
    private readonly CollectionLoanStore _store;
    private readonly CollectionLocationCatalog _locations;
    private readonly bool _readOnly;
    /// <summary>
    /// The specimen the dialog was opened for. Null means catalog-wide mode, where attach and
    /// detach are never enabled.
    /// </summary>
    private readonly Guid? _contextSpecimenId;
    /// <summary>
    /// Replaced on every load. List item Tags refer to loans in this catalog, so changing a
    /// selected loan changes this catalog directly.
    /// </summary>
    private CollectionLoanCatalog _catalog = new();
    /// <summary>
    /// Starts as the activeLoanId that was passed in. Add, edit, attach and detach update it only
    /// for loans that hold the context specimen.
    /// </summary>
    public Guid? SpecimenActiveLoanId { get; private set; }

    private readonly ListView _list = new();
    private readonly Label _lblDetails = new();
    private readonly Button _btnAdd = new();
    private readonly Button _btnEdit = new();
    private readonly Button _btnAttach = new();
    private readonly Button _btnDetach = new();

    public LoanManagerForm(CollectionPaths paths, CollectionLocationCatalog locations, Guid? specimenId = null, Guid? activeLoanId = null, bool readOnly = false)
    {
        _paths = paths ?? throw new ArgumentNullException(nameof(paths));
        _locations = locations ?? throw new ArgumentNullException(nameof(locations));
        _store = new CollectionLoanStore(paths);
        _contextSpecimenId = specimenId;
        SpecimenActiveLoanId = activeLoanId;
        // Read-only when the caller asks for it, when the license cannot modify, or in
        // catalog-wide mode without institutional loans. For example, with specimenId null and
        // HasInstitutionalLoans false, the dialog is read-only even when the license allows
        // changes.
        _readOnly = readOnly || !CalteMexLicenseSession.Current.CanModify || (!specimenId.HasValue && !LocationEditionPolicy.HasInstitutionalLoans);
        Text = specimenId.HasValue ? "Loans / External Custody — Current Specimen" : "Loan Manager";
        HtmlHelpService.SetContext(this, HelpContextIds.LoanManagement);
        StartPosition = FormStartPosition.CenterParent;
        Width = 1040;
        Height = 680;
        MinimumSize = new Size(820, 520);
        BuildUi();
        LoadCatalog();
        ApplicationThemeManager.Register(this);
    }

    /// <summary>
    /// MultiSelect is false, so at most one item is selected. A missing or non-loan Tag gives null.
    /// </summary>
    private CollectionLoan? SelectedLoan =>
        _list.SelectedItems.Count == 0 ? null : _list.SelectedItems[0].Tag as CollectionLoan;

    private void BuildUi()
    {
        var header = new Panel { Dock = DockStyle.Top, Height = 64, Padding = new Padding(10, 8, 10, 4) };
        Controls.Add(header);
        header.Controls.Add(new Label
        {
            Text = "Loans and External Custody",
            Font = new Font("Segoe UI", 13F, FontStyle.Bold),
            AutoSize = true,
            Location = new Point(10, 7)
        });
        header.Controls.Add(new Label
        {
            Text = _contextSpecimenId.HasValue
                ? (LocationEditionPolicy.HasInstitutionalLoans
                    ? "Manage collection loan records and associate the current specimen with a loan."
                    : "Manage single-specimen research loans for the current specimen. Institutional multi-specimen loans remain read-only.")
                : "Manage multi-specimen research, exhibition and external-custody loan records.",
            AutoSize = true,
            Location = new Point(12, 36)
        });

        var footer = new Panel { Dock = DockStyle.Bottom, Height = 54, Padding = new Padding(10) };
        Controls.Add(footer);
        var close = new Button { Text = "Close", Width = 90, Dock = DockStyle.Right };
        close.Click += (_, _) => Close();
        footer.Controls.Add(close);

        var split = new SplitContainer { Dock = DockStyle.Fill, FixedPanel = FixedPanel.Panel2 };
        Controls.Add(split);
        // Bringing the fill-docked split to the front makes it dock last, so it takes only the
        // space left between the header and the footer.
        split.BringToFront();
        // Set once the split is docked to the form's width, so it is not clamped to the default.
        split.SplitterDistance = 690;

        _list.Dock = DockStyle.Fill;
        _list.View = View.Details; _list.FullRowSelect = true; _list.HideSelection = false; _list.MultiSelect = false;
        _list.Columns.Add("Loan", 145); _list.Columns.Add("Status", 90); _list.Columns.Add("Destination", 245);
        _list.Columns.Add("Due", 95); _list.Columns.Add("Specimens", 75);
        _list.SelectedIndexChanged += (_, _) => UpdateButtons();
        _list.DoubleClick += (_, _) => EditLoan();
        split.Panel1.Controls.Add(_list);
        var toolbar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 44, Padding = new Padding(4), FlowDirection = FlowDirection.LeftToRight };
        _btnAdd.Text = "Add Loan"; _btnEdit.Text = "Edit"; _btnAttach.Text = "Attach Specimen"; _btnDetach.Text = "Detach Specimen";
        foreach (var button in new[] { _btnAdd, _btnEdit, _btnAttach, _btnDetach }) { button.AutoSize = true; toolbar.Controls.Add(button); }
        split.Panel1.Controls.Add(toolbar);
        // Brought to the front so the fill-docked list sits below the top-docked toolbar instead
        // of behind it.
        _list.BringToFront();
        _btnAdd.Click += (_, _) => AddLoan();
        _btnEdit.Click += (_, _) => EditLoan();
        _btnAttach.Click += (_, _) => AttachSpecimen();
        _btnDetach.Click += (_, _) => DetachSpecimen();

        var details = new Panel { Dock = DockStyle.Fill, Padding = new Padding(14) };
        split.Panel2.Controls.Add(details);
        details.Controls.Add(new Label { Text = "Selected Loan", Font = new Font("Segoe UI", 11F, FontStyle.Bold), Dock = DockStyle.Top, Height = 32 });
        _lblDetails.Dock = DockStyle.Fill; _lblDetails.Padding = new Padding(0, 10, 0, 0);
        details.Controls.Add(_lblDetails);
        // Same docking order as the list: the fill label starts below the top-docked title.
        _lblDetails.BringToFront();
    }

    private void LoadCatalog(Guid? selectedLoanId = null)
    {
        // If loading fails, the error is shown and the dialog goes on with an empty catalog, so
        // the list is still built.
        try { _catalog = _store.Load(); }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "Loan Manager", MessageBoxButtons.OK, MessageBoxIcon.Error); _catalog = new CollectionLoanCatalog(); }
        _list.BeginUpdate();
        try
        {
            _list.Items.Clear();
            // Active loans come first, then loans by newest SentDate, then by loan number ignoring
            // case. A missing SentDate counts as MinValue and so sorts last. Example: Draft sent
            // in March, Active sent in January, Active with no date gives Active January, Active
            // no-date, then Draft.
            foreach (var loan in _catalog.Loans.OrderBy(d => d.Status == "Active" ? 0 : 1).ThenByDescending(d => d.SentDate ?? DateTimeOffset.MinValue).ThenBy(d => d.LoanNumber, StringComparer.CurrentCultureIgnoreCase))
            {
                var destination = ResolveDestination(loan);
                var item = new ListViewItem(loan.LoanNumber) { Tag = loan };
                item.SubItems.Add(loan.Status); item.SubItems.Add(destination); item.SubItems.Add(loan.ExpectedReturnDate?.LocalDateTime.ToString("yyyy-MM-dd") ?? ""); item.SubItems.Add(loan.SpecimenIds.Count.ToString());
                // Bold marks the loans that already include the context specimen.
                if (_contextSpecimenId.HasValue && loan.SpecimenIds.Contains(_contextSpecimenId.Value)) item.Font = new Font(item.Font, FontStyle.Bold);
                _list.Items.Add(item);
                // Items are rebuilt from scratch, so the earlier selection is restored by matching
                // LoanId.
                if (selectedLoanId.HasValue && loan.LoanId == selectedLoanId.Value) item.Selected = true;
            }
        }
        finally { _list.EndUpdate(); }
        // Called after EndUpdate so that buttons and details match the rebuilt list, including
        // when nothing is selected.
        UpdateButtons();
    }

    private void UpdateButtons()
    {
        var loan = SelectedLoan;
        // In specimen context, adding is allowed even without institutional loans. This matches
        // the guard in AddLoan.
        _btnAdd.Enabled = !_readOnly && (_contextSpecimenId.HasValue || LocationEditionPolicy.HasInstitutionalLoans);
        _btnEdit.Enabled = CanEditLoan(loan);
        _btnAttach.Enabled = CanAttach(loan);
        _btnDetach.Enabled = CanDetach(loan);
        if (loan == null)
        {
            // Tells an empty catalog apart from a list where nothing is selected.
            _lblDetails.Text = _catalog.Loans.Count == 0 ? "No loan records have been created yet." : "Select a loan to see its details.";
            return;
        }
        var attached = _contextSpecimenId.HasValue && loan.SpecimenIds.Contains(_contextSpecimenId.Value);
        _lblDetails.Text =
            $"Loan: {loan.LoanNumber}\r\n" +
            $"Status: {loan.Status}\r\n" +
            $"Purpose: {loan.Purpose ?? "—"}\r\n" +
            $"Destination: {ResolveDestination(loan)}\r\n" +
            $"Responsible: {loan.ResponsiblePerson ?? "—"}\r\n" +
            $"Sent: {loan.SentDate?.LocalDateTime.ToString("yyyy-MM-dd") ?? "—"}\r\n" +
            $"Expected return: {loan.ExpectedReturnDate?.LocalDateTime.ToString("yyyy-MM-dd") ?? "—"}\r\n" +
            $"Returned: {loan.ReturnedDate?.LocalDateTime.ToString("yyyy-MM-dd") ?? "—"}\r\n" +
            $"Specimens: {loan.SpecimenIds.Count}" +
            (_contextSpecimenId.HasValue ? $"\r\nCurrent specimen: {(attached ? "Attached" : "Not attached")}" : string.Empty) +
            (string.IsNullOrWhiteSpace(loan.Notes) ? string.Empty : $"\r\n\r\nNotes:\r\n{loan.Notes}");
    }

    private void AddLoan()
    {
        if (_readOnly || (!_contextSpecimenId.HasValue && !LocationEditionPolicy.HasInstitutionalLoans)) return;
        // LoanId stays Guid.Empty while the editor is open. The defaults are Draft status, sent
        // now, and return due six months later.
        var loan = new CollectionLoan { LoanId = Guid.Empty, Status = "Draft", SentDate = DateTimeOffset.Now, ExpectedReturnDate = DateTimeOffset.Now.AddMonths(6) };
        // In specimen context, the new loan already includes the current specimen.
        if (_contextSpecimenId.HasValue) loan.SpecimenIds.Add(_contextSpecimenId.Value);
        using var dialog = new LoanEditorForm(loan, _locations);
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        // The real id is assigned only after OK, so a cancelled draft never enters the catalog.
        loan.LoanId = Guid.NewGuid();
        _catalog.Loans.Add(loan);
        SaveCatalog(loan.LoanId);
        // The new loan becomes the specimen's active loan only when it was saved with status
        // Active.
        if (_contextSpecimenId.HasValue && loan.Status == "Active") SpecimenActiveLoanId = loan.LoanId;
    }

    private void EditLoan()
    {
        var loan = SelectedLoan;
        // Double-click also reaches this method, so the check is repeated even though the Edit
        // button may be disabled.
        if (loan == null || !CanEditLoan(loan)) return;
        using var dialog = new LoanEditorForm(loan, _locations);
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        // Nothing is copied back here. The catalog that holds this same loan object is saved as it
        // is.
        SaveCatalog(loan.LoanId);
        // If an edited loan that includes the specimen is no longer Active, the specimen's active
        // loan id is cleared.
        if (_contextSpecimenId.HasValue && loan.SpecimenIds.Contains(_contextSpecimenId.Value))
            SpecimenActiveLoanId = loan.Status == "Active" ? loan.LoanId : null;
    }

    private void AttachSpecimen()
    {
        var loan = SelectedLoan;
        if (loan == null || !CanAttach(loan) || !_contextSpecimenId.HasValue) return;
        // The check keeps the specimen listed only once in the loan.
        if (!loan.SpecimenIds.Contains(_contextSpecimenId.Value))
            loan.SpecimenIds.Add(_contextSpecimenId.Value);
        // Attaching to a loan that is not Active leaves SpecimenActiveLoanId unchanged.
        if (loan.Status == "Active") SpecimenActiveLoanId = loan.LoanId;
        SaveCatalog(loan.LoanId);
    }

    private void DetachSpecimen()
    {
        var loan = SelectedLoan;
        if (loan == null || !CanDetach(loan) || !_contextSpecimenId.HasValue) return;
        // RemoveAll drops every occurrence of the specimen id, not just the first.
        loan.SpecimenIds.RemoveAll(id => id == _contextSpecimenId.Value);
        // Cleared only when it pointed at this loan, so an active loan recorded elsewhere is kept.
        if (SpecimenActiveLoanId == loan.LoanId) SpecimenActiveLoanId = null;
        SaveCatalog(loan.LoanId);
    }

    private bool CanEditLoan(CollectionLoan? loan)
    {
        if (_readOnly || loan == null) return false;
        if (LocationEditionPolicy.HasInstitutionalLoans) return true;
        if (!_contextSpecimenId.HasValue) return false;
        // Without institutional loans, only a loan that is empty or holds just the context
        // specimen can be edited. For example, a loan with two specimens stays read-only.
        return loan.SpecimenIds.Count == 0 || (loan.SpecimenIds.Count == 1 && loan.SpecimenIds.Contains(_contextSpecimenId.Value));
    }

    private bool CanAttach(CollectionLoan? loan)
    {
        if (_readOnly || loan == null || !_contextSpecimenId.HasValue || loan.SpecimenIds.Contains(_contextSpecimenId.Value)) return false;
        if (LocationEditionPolicy.HasInstitutionalLoans) return true;
        // Without institutional loans, a specimen can be attached only to an empty loan, so each
        // loan keeps at most one specimen.
        return loan.SpecimenIds.Count == 0;
    }

    private bool CanDetach(CollectionLoan? loan)
    {
        if (_readOnly || loan == null || !_contextSpecimenId.HasValue || !loan.SpecimenIds.Contains(_contextSpecimenId.Value)) return false;
        // Without institutional loans, detaching is allowed only when the context specimen is the
        // loan's sole specimen. This leaves the loan empty.
        return LocationEditionPolicy.HasInstitutionalLoans || loan.SpecimenIds.Count == 1;
    }

    private void SaveCatalog(Guid? selectedLoanId)
    {
        // Reloading replaces _catalog with what the store returns and rebuilds the list with the
        // saved state.
        try { _store.Save(_catalog); LoadCatalog(selectedLoanId); }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Loan Manager", MessageBoxButtons.OK, MessageBoxIcon.Error);
            // After a failed save, reloading from the store drops the unsaved in-memory change
            // from the list.
            LoadCatalog(selectedLoanId);
        }
    }

    private string ResolveDestination(CollectionLoan loan)
    {
        // Uses the current display path from the location catalog, joined with " › ". If that is
        // blank, it falls back to the stored snapshot, then to a dash.
        var current = CollectionLocationStore.GetDisplayPath(_locations, loan.DestinationLocationId, " › ");
        if (!string.IsNullOrWhiteSpace(current)) return current;
        return string.IsNullOrWhiteSpace(loan.DestinationPathSnapshot) ? "—" : loan.DestinationPathSnapshot!;
    }
}
