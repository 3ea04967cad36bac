/*
 * Modal Windows Forms dialog for adding or editing a named file location, made of a display name,
 * a root folder and a type category. The constructor works on existing?.Clone(), or on a new
 * location, and Build lays the fields out in a three-column grid. The folder text comes from
 * CollectionFileLocationStore.ResolveRoot, falling back to the stored value. On OK, SaveAndClose
 * validates the input, makes the folder absolute, converts it back to stored form and exposes the
 * location through Result.
 */
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using CalteMex.Collections;
namespace DataQualityForms;
/// <summary>
/// _working is the object SaveAndClose fills in and hands out as Result.
/// </summary>
internal sealed class FileLocationDialog:Form{private readonly string _dataFolder;private readonly CollectionFileLocation _working;private readonly TextBox _name=new TextBox();private readonly TextBox _folder=new TextBox();private readonly ComboBox _type=new ComboBox();
public FileLocationDialog(string dataFolder,CollectionFileLocation? existing=null){_dataFolder=dataFolder;_working=existing?.Clone()??new CollectionFileLocation();Text=existing==null?"Add File Location":"Edit File Location";StartPosition=FormStartPosition.CenterParent;Width=720;Height=270;MinimumSize=new Size(620,250);MaximizeBox=false;MinimizeBox=false;Build();}
/// <summary>
/// Stays null unless SaveAndClose completes, so Cancel or closing the window leaves it null.
/// </summary>
public CollectionFileLocation? Result{get;private set;}
/// <summary>
/// The type lookup ignores case, and a null or unrecognised type selects "Files". The three
/// 38-pixel rows hold the fields, and the last row takes the remaining height for the buttons.
/// Because the flow runs right to left, Cancel sits at the right edge and OK sits to its left.
/// </summary>
private void Build(){var root=new TableLayoutPanel{Dock=DockStyle.Fill,Padding=new Padding(14),ColumnCount=3,RowCount=4};root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,120));root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,100));root.RowStyles.Add(new RowStyle(SizeType.Absolute,38));root.RowStyles.Add(new RowStyle(SizeType.Absolute,38));root.RowStyles.Add(new RowStyle(SizeType.Absolute,38));root.RowStyles.Add(new RowStyle(SizeType.Percent,100));_name.Dock=DockStyle.Fill;_name.Text=_working.Name;_folder.Dock=DockStyle.Fill;_folder.Text=TryResolvedRoot(_working.Path);_type.Dock=DockStyle.Left;_type.Width=220;_type.DropDownStyle=ComboBoxStyle.DropDownList;_type.Items.AddRange(["Images","Documents","Maps","Drawings","Media","Files"]);_type.SelectedItem=_type.Items.Cast<object>().FirstOrDefault(t=>string.Equals(t.ToString(),_working.Type,StringComparison.OrdinalIgnoreCase))??"Files";var browse=new Button{Text="Browse...",Dock=DockStyle.Fill};browse.Click+=(_,_)=>BrowseFolder();root.Controls.Add(new Label{Text="Name",AutoSize=true,Anchor=AnchorStyles.Left},0,0);root.Controls.Add(_name,1,0);root.SetColumnSpan(_name,2);root.Controls.Add(new Label{Text="Folder",AutoSize=true,Anchor=AnchorStyles.Left},0,1);root.Controls.Add(_folder,1,1);root.Controls.Add(browse,2,1);root.Controls.Add(new Label{Text="Type",AutoSize=true,Anchor=AnchorStyles.Left},0,2);root.Controls.Add(_type,1,2);var buttons=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.RightToLeft,WrapContents=false};var cancel=new Button{Text="Cancel",Width=100,Height=30};var ok=new Button{Text="OK",Width=100,Height=30};cancel.Click+=(_,_)=>{DialogResult=DialogResult.Cancel;Close();};ok.Click+=(_,_)=>SaveAndClose();buttons.Controls.Add(cancel);buttons.Controls.Add(ok);root.Controls.Add(buttons,0,3);root.SetColumnSpan(buttons,3);AcceptButton=ok;CancelButton=cancel;Controls.Add(root);}
/// <summary>
/// Any exception from the store shows the raw stored text instead of failing the dialog.
/// </summary>
private string TryResolvedRoot(string stored){try{return new CollectionFileLocationStore(_dataFolder).ResolveRoot(stored);}catch{return stored;}}
/// <summary>
/// The picker starts at the typed folder only if that folder already exists.
/// </summary>
private void BrowseFolder(){using var dialog=new FolderBrowserDialog{Description="Select the root folder represented by this location",UseDescriptionForTitle=true,ShowNewFolderButton=true}; if(Directory.Exists(_folder.Text))dialog.SelectedPath=_folder.Text; if(dialog.ShowDialog(this)==DialogResult.OK)_folder.Text=dialog.SelectedPath;}
/// <summary>
/// Surrounding quotes are stripped before expansion, so a pasted "%USERPROFILE%\Maps" becomes a
/// plain expanded path. GetFullPath resolves relative text against the current directory, and its
/// exceptions land in the catch below. Answering No to the missing-folder prompt returns with the
/// dialog still open.
/// </summary>
private void SaveAndClose(){var name=_name.Text.Trim();var folder=Environment.ExpandEnvironmentVariables(_folder.Text.Trim().Trim('"'));if(string.IsNullOrWhiteSpace(name)){MessageBox.Show(this,"Enter a friendly name for this location.","File Location",MessageBoxButtons.OK,MessageBoxIcon.Information);_name.Focus();return;}if(string.IsNullOrWhiteSpace(folder)){MessageBox.Show(this,"Select a folder.","File Location",MessageBoxButtons.OK,MessageBoxIcon.Information);_folder.Focus();return;}try{var absolute=Path.GetFullPath(folder);if(!Directory.Exists(absolute)&&MessageBox.Show(this,"The selected folder does not currently exist. Save it anyway?","Missing Folder",MessageBoxButtons.YesNo,MessageBoxIcon.Question)!=DialogResult.Yes)return;var store=new CollectionFileLocationStore(_dataFolder);_working.Name=name;_working.Path=store.NormalizeRootForStorage(absolute);_working.Type=_type.SelectedItem?.ToString()??"Files";Result=_working;DialogResult=DialogResult.OK;Close();}catch(Exception ex){MessageBox.Show(this,ex.Message,"Invalid Folder",MessageBoxButtons.OK,MessageBoxIcon.Error);}}
}
