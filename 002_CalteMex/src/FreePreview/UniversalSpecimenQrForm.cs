/*
 * Provides two modal dialogs for reshaping specimen structure. MainSpecimenPickerForm lists the
 * supplied records in a filterable grid and returns the chosen row as the new main specimen,
 * tagging the current parent. BulkSubSpecimenForm edits a grid of component rows with
 * auto-assigned letter codes. A nested SubSpecimenDialog can refine any row, and the non-blank
 * rows become CreateSubSpecimenRequest objects sharing one set of copy-from-main flags. Callers
 * read SelectedRecord or Requests after ShowDialog returns OK.
 */
using CalteMex.SpecimenStructures;
using CalteMex.Theming;

namespace FreePreview
{
    internal sealed class MainSpecimenPickerForm : Form
    {
        /// <summary>
        /// The full, unfiltered list; Refill filters it again on every change and never modifies
        /// it.
        /// </summary>
        private readonly IReadOnlyList<SpecimenStructureRecordInfo> _all;
        private readonly TextBox _filter = new();
        private readonly DataGridView _grid = new();
        /// <summary>
        /// Each grid row carries its record in Tag, so this is null when there is no current row.
        /// </summary>
        public SpecimenStructureRecordInfo? SelectedRecord => _grid.CurrentRow?.Tag as SpecimenStructureRecordInfo;
        /// <summary>
        /// currentParentId is used only to append "[current]" to the matching row, and the filter
        /// box rebuilds the grid on every keystroke.
        /// </summary>
        public MainSpecimenPickerForm(IReadOnlyList<SpecimenStructureRecordInfo> all, Guid? currentParentId)
        { _all = all; Text = "Select New Main Specimen"; StartPosition = FormStartPosition.CenterParent; Width = 760; Height = 560; MinimizeBox = false; MaximizeBox = false; ShowInTaskbar = false;
            TableLayoutPanel filterPanel = new(){Dock=DockStyle.Top,Height=46,Padding=new Padding(10,8,10,4),ColumnCount=2}; filterPanel.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize)); filterPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
            filterPanel.Controls.Add(new Label{Text="Find specimen",AutoSize=true,Anchor=AnchorStyles.Left},0,0); _filter.Dock=DockStyle.Fill; _filter.TextChanged += (_,_)=>Refill(currentParentId); filterPanel.Controls.Add(_filter,1,0);
            // RowIndex is -1 for a header double-click, which therefore does not close the dialog.
            _grid.Dock=DockStyle.Fill; _grid.ReadOnly=true; _grid.AllowUserToAddRows=false; _grid.AllowUserToDeleteRows=false; _grid.RowHeadersVisible=false; _grid.MultiSelect=false; _grid.SelectionMode=DataGridViewSelectionMode.FullRowSelect; _grid.AutoGenerateColumns=false; _grid.Columns.Add(new DataGridViewTextBoxColumn{HeaderText="Inventory",Width=120}); _grid.Columns.Add(new DataGridViewTextBoxColumn{HeaderText="Taxon",Width=220}); _grid.Columns.Add(new DataGridViewTextBoxColumn{HeaderText="Current role",Width=120}); _grid.Columns.Add(new DataGridViewTextBoxColumn{HeaderText="Record",AutoSizeMode=DataGridViewAutoSizeColumnMode.Fill}); _grid.CellDoubleClick += (_,e)=>{ if(e.RowIndex>=0){DialogResult=DialogResult.OK;Close();} };
            // WinForms copies the button's DialogResult to the form before Click handlers run, so
            // resetting it to None here keeps the dialog open when no row is selected.
            FlowLayoutPanel buttons = new(){Dock=DockStyle.Bottom,Height=50,Padding=new Padding(8),FlowDirection=FlowDirection.RightToLeft}; Button ok=new(){Text="Use as Main",DialogResult=DialogResult.OK,AutoSize=true}; Button cancel=new(){Text="Cancel",DialogResult=DialogResult.Cancel,AutoSize=true}; ok.Click+=(_,_)=>{if(SelectedRecord is null)DialogResult=DialogResult.None;}; buttons.Controls.Add(ok); buttons.Controls.Add(cancel);
            // The Fill grid is added first so that it is docked last and takes only the space left
            // by the top and bottom panels.
            Controls.Add(_grid); Controls.Add(filterPanel); Controls.Add(buttons); AcceptButton=ok; CancelButton=cancel; Refill(currentParentId); ApplicationThemeManager.Register(this);
        }
        /// <summary>
        /// Matches the trimmed filter, case-insensitively in the current culture, against
        /// InventoryOrFile or Taxon, so "rex" finds a taxon "Tyrannosaurus rex". An empty filter
        /// shows every record. The first row is then selected.
        /// </summary>
        private void Refill(Guid? currentParentId)
        {
            string filter=_filter.Text.Trim(); IEnumerable<SpecimenStructureRecordInfo> items=_all; if(filter.Length>0) items=items.Where(i=>i.InventoryOrFile.Contains(filter,StringComparison.CurrentCultureIgnoreCase)||i.Taxon.Contains(filter,StringComparison.CurrentCultureIgnoreCase));
            _grid.Rows.Clear(); foreach(SpecimenStructureRecordInfo item in items){string role=item.ParentUniqueId is null?"Top level":"Sub-specimen";string current=item.InventoryOrFile+(currentParentId==item.UniqueId?"  [current]":string.Empty);int index=_grid.Rows.Add(current,item.Taxon,role,Path.GetFileName(item.Path));_grid.Rows[index].Tag=item;} if(_grid.Rows.Count>0)_grid.Rows[0].Selected=true;
        }
    }

    internal sealed class BulkSubSpecimenForm : Form
    {
        private readonly string _parentInventory;
        /// <summary>
        /// Case-insensitive, so an existing code "a" also blocks "A" when AddRow picks the next
        /// code.
        /// </summary>
        private readonly HashSet<string> _usedCodes;
        private readonly DataGridView _grid = new();
        private readonly CheckBox _copyTaxonomy=new(){Text="Taxonomy",Checked=true,AutoSize=true};
        private readonly CheckBox _copyGeology=new(){Text="Geology/context",Checked=true,AutoSize=true};
        private readonly CheckBox _copyProvenance=new(){Text="Locality/provenance",Checked=true,AutoSize=true};
        private readonly CheckBox _copyAcquisition=new(){Text="Acquisition",Checked=true,AutoSize=true};
        private readonly CheckBox _copyField=new(){Text="Field session",Checked=true,AutoSize=true};
        /// <summary>
        /// Rebuilt from the grid on every read, so it reflects the rows as they stand when the
        /// dialog closes.
        /// </summary>
        public IReadOnlyList<CreateSubSpecimenRequest> Requests=>BuildRequests();
        public BulkSubSpecimenForm(string parentInventory,IEnumerable<string> usedCodes)
        {
            // A null inventory becomes empty, which makes AddRow leave new rows without an
            // inventory; a null code list becomes an empty set.
            _parentInventory=(parentInventory??string.Empty).Trim(); _usedCodes=new HashSet<string>(usedCodes??Array.Empty<string>(),StringComparer.OrdinalIgnoreCase);
            Text="Bulk Add Sub-specimens"; StartPosition=FormStartPosition.CenterParent; Width=1020; Height=650; MinimumSize=new Size(850,520); ShowInTaskbar=false;
            Label help=new(){Dock=DockStyle.Top,Height=52,Padding=new Padding(10,10,10,4),Text="Create several physical components under the selected main specimen. Add/edit rows below; blank inventory rows are ignored. Use Edit Details for type-aware fields and dropdowns."};
            _grid.Dock=DockStyle.Fill; _grid.AllowUserToAddRows=false; _grid.AllowUserToDeleteRows=true; _grid.RowHeadersVisible=false; _grid.AutoGenerateColumns=false;
            _grid.Columns.Add(new DataGridViewTextBoxColumn{HeaderText="Inventory",Width=125});_grid.Columns.Add(new DataGridViewTextBoxColumn{HeaderText="Code",Width=65});_grid.Columns.Add(new DataGridViewTextBoxColumn{HeaderText="Type",Width=90});_grid.Columns.Add(new DataGridViewTextBoxColumn{HeaderText="Context",Width=120});_grid.Columns.Add(new DataGridViewTextBoxColumn{HeaderText="Detail",Width=145});_grid.Columns.Add(new DataGridViewTextBoxColumn{HeaderText="Side / Face",Width=90});_grid.Columns.Add(new DataGridViewTextBoxColumn{HeaderText="Position / no.",AutoSizeMode=DataGridViewAutoSizeColumnMode.Fill,MinimumWidth=125});
            // The remove handler gathers the distinct rows of all selected cells and deletes them
            // from the highest index down, so earlier removals do not shift the indexes still
            // pending.
            FlowLayoutPanel gridButtons=new(){Dock=DockStyle.Top,Height=44,Padding=new Padding(8,4,8,4)}; Button add=new(){Text="Add Row",AutoSize=true}; Button add5=new(){Text="Add 5",AutoSize=true}; Button edit=new(){Text="Edit Details...",AutoSize=true}; Button remove=new(){Text="Remove Selected",AutoSize=true}; add.Click+=(_,_)=>AddRow(); add5.Click+=(_,_)=>{for(int i=0;i<5;i++)AddRow();}; edit.Click+=(_,_)=>EditSelected(); remove.Click+=(_,_)=>{foreach(DataGridViewRow row in _grid.SelectedCells.Cast<DataGridViewCell>().Select(c=>c.OwningRow).OfType<DataGridViewRow>().Distinct().OrderByDescending(r=>r.Index).ToList()) if(!row.IsNewRow)_grid.Rows.RemoveAt(row.Index);}; gridButtons.Controls.AddRange(new Control[]{add,add5,edit,remove}); _grid.CellDoubleClick+=(_,e)=>{if(e.RowIndex>=0)EditSelected(e.RowIndex);};
            FlowLayoutPanel copy=new(){Dock=DockStyle.Bottom,Height=42,Padding=new Padding(8,8,8,2)};copy.Controls.Add(new Label{Text="Copy from main:",AutoSize=true,Margin=new Padding(4,4,8,0)});copy.Controls.AddRange(new Control[]{_copyTaxonomy,_copyGeology,_copyProvenance,_copyAcquisition,_copyField});
            // Refuses to close while every row has a blank inventory, because BuildRequests would
            // return nothing.
            FlowLayoutPanel footer=new(){Dock=DockStyle.Bottom,Height=52,Padding=new Padding(8),FlowDirection=FlowDirection.RightToLeft}; Button ok=new(){Text="Create Components",DialogResult=DialogResult.OK,AutoSize=true};Button cancel=new(){Text="Cancel",DialogResult=DialogResult.Cancel,AutoSize=true}; ok.Click+=(_,_)=>{if(Requests.Count==0){MessageBox.Show(this,"Enter at least one inventory number.","Bulk Add Components",MessageBoxButtons.OK,MessageBoxIcon.Information);DialogResult=DialogResult.None;}}; footer.Controls.Add(ok);footer.Controls.Add(cancel);
            Controls.Add(_grid);Controls.Add(gridButtons);Controls.Add(help);Controls.Add(copy);Controls.Add(footer);AcceptButton=ok;CancelButton=cancel;
            for(int i=0;i<5;i++)AddRow();ApplicationThemeManager.Register(this);
        }
        /// <summary>
        /// Picks the first label from A to ZZ (702 labels) that is not already a used code or a
        /// code in the grid. For example, with used {A, B}, a grid holding C, and parent "P12", the
        /// new row gets code D and inventory "P12-D". If the parent inventory is empty or all
        /// labels are taken, the inventory stays blank and the row is later ignored.
        /// </summary>
        private void AddRow()
        {
            HashSet<string> codes = new(_usedCodes, StringComparer.OrdinalIgnoreCase);foreach(DataGridViewRow row in _grid.Rows){string code=Convert.ToString(row.Cells[1].Value)?.Trim()??string.Empty;if(code.Length>0)codes.Add(code);} 
            string nextCode=string.Empty;for(int i=0;i<702;i++){string candidate=ToColumnLabel(i);if(!codes.Contains(candidate)){nextCode=candidate;break;}}
            string inventory=_parentInventory.Length==0||nextCode.Length==0?string.Empty:_parentInventory+"-"+nextCode;
            int index=_grid.Rows.Add(inventory,nextCode,"Component",string.Empty,string.Empty,string.Empty,string.Empty);_grid.Rows[index].Cells[0].Selected=true;
        }
        /// <summary>
        /// Skips rows with a blank inventory. A blank category is inferred from the detail text,
        /// and a blank type becomes "Component". The relationship comes from the row Tag that
        /// EditSelected stored, or otherwise from the type's default. Confidence and physical
        /// status are fixed, and the copy flags are the same for every row.
        /// </summary>
        private IReadOnlyList<CreateSubSpecimenRequest> BuildRequests()
        {
            List<CreateSubSpecimenRequest> requests=new();
            foreach(DataGridViewRow row in _grid.Rows){string inventory=Cell(row,0);if(inventory.Length==0)continue;string category=Cell(row,3);string detail=Cell(row,4);if(category.Length==0)category=SpecimenStructureVocabulary.InferElementCategory(detail);requests.Add(new CreateSubSpecimenRequest{InventoryNumber=inventory,ComponentCode=Cell(row,1),ComponentType=Cell(row,2).Length==0?"Component":Cell(row,2),ElementCategory=category,AnatomicalElement=detail,Side=Cell(row,5),ElementPosition=Cell(row,6),RelationshipToParent=row.Tag as string??SpecimenStructureVocabulary.GetDefinition(Cell(row,2)).DefaultRelationship,Confidence="Confirmed",IsPhysicalObject=true,CopyTaxonomy=_copyTaxonomy.Checked,CopyGeologyAndContext=_copyGeology.Checked,CopyProvenance=_copyProvenance.Checked,CopyAcquisitionDetails=_copyAcquisition.Checked,CopyFieldCollectingSession=_copyField.Checked});}return requests;
        }
        /// <summary>
        /// A null cell value yields an empty string, and the result is always trimmed.
        /// </summary>
        private static string Cell(DataGridViewRow row,int index){return Convert.ToString(row.Cells[index].Value)?.Trim()??string.Empty;}
        /// <summary>
        /// Converts a zero-based index to spreadsheet-style bijective base-26 letters: 0 gives A,
        /// 25 gives Z, 26 gives AA and 701 gives ZZ. Tracing 27: value 28 drops to 27, and 27 mod
        /// 26 is 1, giving B; then 27/26 is 1, which drops to 0, giving A, so the result is "AB".
        /// Negative input gives an empty string.
        /// </summary>
        public static string ToColumnLabel(int index){if(index<0)return string.Empty;string result=string.Empty;for(int value=index+1;value>0;value/=26){value--;char c=(char)('A'+value%26);result=c+result;}return result;}
        private void EditSelected(int? rowIndex=null)
        {
            // Uses the given index when it is in range, otherwise the single selected row,
            // otherwise the current row.
            DataGridViewRow? row = rowIndex is int index && index>=0 && index<_grid.Rows.Count ? _grid.Rows[index] : _grid.SelectedRows.Count==1 ? _grid.SelectedRows[0] : _grid.CurrentRow;
            if (row is null || row.IsNewRow) return;
            using SubSpecimenDialog form=new("Component Details",false,string.Empty,Cell(row,1),Cell(row,2).Length==0?"Component":Cell(row,2),Cell(row,3),Cell(row,4),Cell(row,5),Cell(row,6));
            // Writes the dialog's values back into the row and stores the chosen relationship in
            // Tag, since the grid has no column for it and BuildRequests reads it from there.
            if(form.ShowDialog(this)!=DialogResult.OK)return;CreateSubSpecimenRequest request=form.Request;row.Cells[1].Value=request.ComponentCode;row.Cells[2].Value=request.ComponentType;row.Cells[3].Value=request.ElementCategory;row.Cells[4].Value=request.AnatomicalElement;row.Cells[5].Value=request.Side;row.Cells[6].Value=request.ElementPosition;row.Tag=request.RelationshipToParent;
        }
    }
}
