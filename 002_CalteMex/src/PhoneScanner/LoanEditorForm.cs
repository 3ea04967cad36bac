/*
 * A modal dialog edits a CollectionLoan in place. The constructor builds a two-column table of
 * labelled inputs and fills them from the loan. Save checks the inputs, writes them back to the
 * same loan object, and closes with DialogResult.OK. Cancel closes without writing anything to the
 * loan. Destination choices are limited to active locations whose scope is "External", sorted by
 * display path, and an unchecked date picker means no date.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using CalteMex.Entities;
using CalteMex.Help.WinForms;
using CalteMex.LocationTracking;
using CalteMex.Theming;

namespace PhoneScanner;

internal sealed class LoanEditorForm : Form
{
    /// <summary>
    /// Used both to list the candidate destinations and to build their display paths.
    /// </summary>
    private readonly CollectionLocationCatalog _locations;
    /// <summary>
    /// Save writes straight into this instance, so after an OK result the caller reads the edited
    /// values from the object it passed in.
    /// </summary>
    public CollectionLoan Loan { get; }
    private readonly TextBox _txtNumber = new(), _txtPurpose = new(), _txtResponsible = new(), _txtEmail = new(), _txtPhone = new(), _txtNotes = new();
    private readonly ComboBox _cmbStatus = new(), _cmbDestination = new();
    private readonly DateTimePicker _dtSent = new(), _dtDue = new(), _dtReturned = new();

    /// <summary>
    /// Build must run before LoadLoan, because LoadLoan selects items that Build adds.
    /// </summary>
    public LoanEditorForm(CollectionLoan loan, CollectionLocationCatalog locations) { Loan = loan ?? throw new ArgumentNullException(nameof(loan)); _locations = locations ?? throw new ArgumentNullException(nameof(locations)); Text = loan.LoanId == Guid.Empty ? "Add Loan" : "Loan"; HtmlHelpService.SetContext(this, HelpContextIds.LoanManagement); StartPosition = FormStartPosition.CenterParent; FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox=false; MinimizeBox=false; ShowInTaskbar=false; Width=720; Height=690; Build(); LoadLoan(); ApplicationThemeManager.Register(this); }

    private void Build()
    {
        var main = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 13, Padding = new Padding(14) };
        main.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,150));
        main.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
        Controls.Add(main);
        _cmbStatus.DropDownStyle = ComboBoxStyle.DropDownList; _cmbStatus.Items.AddRange(CollectionLoanStatuses.All);
        _cmbDestination.DropDownStyle = ComboBoxStyle.DropDownList; _cmbDestination.DisplayMember = nameof(LocationItem.Display);
        // The scope match ignores case. Each item keeps its path text, so LoadLoan and Save never
        // rebuild it.
        foreach (CollectionLocation x in _locations.Locations.Where(x=>x.Active && string.Equals(x.Scope,"External",StringComparison.OrdinalIgnoreCase)).OrderBy(LocationPath,StringComparer.CurrentCultureIgnoreCase))
            _cmbDestination.Items.Add(new LocationItem(x, CollectionLocationStore.GetDisplayPath(_locations,x.Id," › ")));
        Date(_dtSent); Date(_dtDue); Date(_dtReturned); _txtNotes.Multiline=true; _txtNotes.AcceptsReturn=true; _txtNotes.ScrollBars=ScrollBars.Vertical; _txtNotes.Height=88;
        Row(main,0,"Loan number *",_txtNumber); Row(main,1,"Status",_cmbStatus); Row(main,2,"Purpose",_txtPurpose); Row(main,3,"Destination",_cmbDestination);
        Row(main,4,"Responsible person",_txtResponsible); Row(main,5,"Email",_txtEmail); Row(main,6,"Phone",_txtPhone); Row(main,7,"Sent date",_dtSent);
        Row(main,8,"Expected return",_dtDue); Row(main,9,"Returned date",_dtReturned); Row(main,10,"Notes",_txtNotes);
        var hint=new Label{Text="Specimens are associated from the Loan Manager or when recording an external specimen move.",Dock=DockStyle.Fill,AutoSize=true,ForeColor=SystemColors.GrayText}; main.Controls.Add(hint,0,11); main.SetColumnSpan(hint,2);
        var buttons=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.RightToLeft,AutoSize=true}; var ok=new Button{Text="Save",Width=90}; var cancel=new Button{Text="Cancel",Width=90,DialogResult=DialogResult.Cancel}; ok.Click+=(_,_)=>Save(); buttons.Controls.Add(ok); buttons.Controls.Add(cancel); main.Controls.Add(buttons,0,12); main.SetColumnSpan(buttons,2); AcceptButton=ok; CancelButton=cancel;
    }
    /// <summary>
    /// A null or unknown status falls back to "Draft". The destination is matched by Id. If the
    /// stored location is not in the list (inactive, not external or gone), nothing is selected,
    /// and a later Save sets DestinationLocationId and the snapshot to null.
    /// </summary>
    private void LoadLoan(){_txtNumber.Text=Loan.LoanNumber;_cmbStatus.SelectedItem=CollectionLoanStatuses.All.Contains(Loan.Status)?Loan.Status:"Draft";_txtPurpose.Text=Loan.Purpose??"";_txtResponsible.Text=Loan.ResponsiblePerson??"";_txtEmail.Text=Loan.ContactEmail??"";_txtPhone.Text=Loan.ContactPhone??"";_txtNotes.Text=Loan.Notes??"";SetDate(_dtSent,Loan.SentDate);SetDate(_dtDue,Loan.ExpectedReturnDate);SetDate(_dtReturned,Loan.ReturnedDate);if(Loan.DestinationLocationId is{} id)for(int i=0;i<_cmbDestination.Items.Count;i++)if(_cmbDestination.Items[i] is LocationItem x&&x.Location.Id==id){_cmbDestination.SelectedIndex=i;break;}}
    /// <summary>
    /// Each check returns early, so the loan is changed only after all checks pass. An "Active"
    /// status needs a destination. Dates are compared at noon, so a sent and expected date on the
    /// same day compare equal and are rejected. A "Returned" status with no returned date is
    /// stamped with the current time.
    /// </summary>
    private void Save(){if(string.IsNullOrWhiteSpace(_txtNumber.Text)){MessageBox.Show(this,"Enter a loan number.","Loan",MessageBoxButtons.OK,MessageBoxIcon.Warning);return;}string status=_cmbStatus.SelectedItem?.ToString()??"Draft";var dest=_cmbDestination.SelectedItem as LocationItem;if(status=="Active"&&dest is null){MessageBox.Show(this,"Select an external destination before activating the loan.","Loan",MessageBoxButtons.OK,MessageBoxIcon.Warning);return;}var sent=GetDate(_dtSent);var due=GetDate(_dtDue);var returned=GetDate(_dtReturned);if(sent is {} s&&due is {} d&&d<=s){MessageBox.Show(this,"The expected return date must be after the sent date.","Loan",MessageBoxButtons.OK,MessageBoxIcon.Warning);return;}if(status=="Returned"&&returned is null)returned=DateTimeOffset.Now;Loan.LoanNumber=_txtNumber.Text.Trim();Loan.Status=status;Loan.Purpose=Clean(_txtPurpose.Text);Loan.ResponsiblePerson=Clean(_txtResponsible.Text);Loan.ContactEmail=Clean(_txtEmail.Text);Loan.ContactPhone=Clean(_txtPhone.Text);Loan.Notes=Clean(_txtNotes.Text);Loan.SentDate=sent;Loan.ExpectedReturnDate=due;Loan.ReturnedDate=returned;Loan.DestinationLocationId=dest?.Location.Id;Loan.DestinationPathSnapshot=dest?.Display;DialogResult=DialogResult.OK;Close();}
    /// <summary>
    /// Every picker starts unchecked, so a date the user never touches saves as null.
    /// </summary>
    private static void Date(DateTimePicker p){p.Format=DateTimePickerFormat.Custom;p.CustomFormat="yyyy-MM-dd";p.ShowCheckBox=true;p.Checked=false;}
    /// <summary>
    /// A null value only unchecks the picker and leaves its displayed date as it was.
    /// </summary>
    private static void SetDate(DateTimePicker p,DateTimeOffset? v){p.Checked=v is not null;if(v is { } x)p.Value=x.LocalDateTime;}
    /// <summary>
    /// The time is fixed at 12:00 with the local offset looked up for that moment. For example,
    /// picking a date gives noon that day, so two picks on the same day give equal values.
    /// </summary>
    private static DateTimeOffset? GetDate(DateTimePicker p){if(!p.Checked)return null;var l=DateTime.SpecifyKind(p.Value.Date.AddHours(12),DateTimeKind.Unspecified);return new DateTimeOffset(l,TimeZoneInfo.Local.GetUtcOffset(l));}
    /// <summary>
    /// Whitespace-only text becomes null; any other text is trimmed.
    /// </summary>
    private static string? Clean(string? t)=>string.IsNullOrWhiteSpace(t)?null:t.Trim();
    /// <summary>
    /// Each call appends one RowStyle, so calls must come in row order 0 to 10 for the styles to
    /// line up with the row indices. Row 10 (Notes) gets a fixed 100-pixel height; every other row
    /// sizes to fit.
    /// </summary>
    private static void Row(TableLayoutPanel p,int r,string t,Control c){p.RowStyles.Add(new RowStyle(r==10?SizeType.Absolute:SizeType.AutoSize,r==10?100:0));p.Controls.Add(new Label{Text=t,AutoSize=true,Anchor=AnchorStyles.Left,Margin=new Padding(3,9,8,3)},0,r);c.Dock=DockStyle.Fill;c.Margin=new Padding(3,4,3,4);p.Controls.Add(c,1,r);}
    private string LocationPath(CollectionLocation l)=>CollectionLocationStore.GetDisplayPath(_locations,l.Id," › ");
    /// <summary>
    /// Display is the text shown in the combo box through DisplayMember and is also what Save
    /// stores as DestinationPathSnapshot.
    /// </summary>
    private sealed record LocationItem(CollectionLocation Location,string Display);
}
