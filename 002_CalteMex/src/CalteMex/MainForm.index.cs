using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using WinFormsMdiPrototype;
using CalteMex.Licensing;
using CalteMex.Search;
using CalteMex.Theming;
using CalteMex.UI;
using TaxonomyImpact;

namespace CalteMex
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// The flag rejects a nested open while one is running. A request whose kind no longer
        /// matches the current mode is dropped. The finally block always clears the flag and the
        /// path, so a failed load does not block later opens. The menus and the index refresh run
        /// whether or not the load succeeded. Site records reuse the first site view that is not
        /// disposed and open a new one only when none is left.
        /// </summary>
        private void OpenIndexItem(string path,CollectionKind kind) { if (_isOpeningIndexItem || kind!=_currentKind) return; if (string.IsNullOrWhiteSpace(path)) return; path=Path.GetFullPath(path); Stopwatch totalWatch=Stopwatch.StartNew(); TraceNavigation($"OpenIndex START kind={kind} path='{Path.GetFileName(path)}'"); _isOpeningIndexItem=true; _openingIndexItemPath=path; UseWaitCursor=true; try { if (kind==CollectionKind.Specimens) { SetStatus("Loading specimen: "+Path.GetFileName(path)+"..."); Stopwatch stepWatch=Stopwatch.StartNew(); ScientificClassificationViewForm view=EnsureClassificationView(path); TraceNavigation("OpenIndex GetOrCreateClassificationView="+FormatElapsed(stepWatch)); stepWatch.Restart(); view.LoadRecord(path); TraceNavigation("OpenIndex LoadRecord="+FormatElapsed(stepWatch)); stepWatch.Restart(); view.Activate(); TraceNavigation("OpenIndex Activate="+FormatElapsed(stepWatch)); stepWatch.Restart(); view.ResumePendingRecordDisplayRefresh(); TraceNavigation("OpenIndex ResumePendingRecordDisplayRefresh="+FormatElapsed(stepWatch)); stepWatch.Restart(); StartNeighborWarmup(path); TraceNavigation("OpenIndex QueueNeighborSpecimenWarmup="+FormatElapsed(stepWatch)); stepWatch.Restart(); SetStatus("Selected specimen: "+Path.GetFileName(path)); TraceNavigation("OpenIndex SetStatus="+FormatElapsed(stepWatch)); } else { FossilSiteViewForm? siteView=Enumerable.OfType<FossilSiteViewForm>(MdiChildren).FirstOrDefault(static form=>!form.IsDisposed); if (siteView!=null) { siteView.LoadRecord(path); siteView.Activate(); SetStatus("Loaded in main site view: "+Path.GetFileName(path)); } else { FossilSiteViewForm newSiteView=OpenSiteView(Path.GetFileName(path),path); newSiteView.LoadRecord(path); SetStatus("Opened site view: "+Path.GetFileName(path)); } } } catch (Exception ex) { MessageBox.Show(this,ex.Message,"Opening error",MessageBoxButtons.OK,MessageBoxIcon.Error); SetStatus("Failed opening selected item in reusable view"); } finally { UseWaitCursor=false; _isOpeningIndexItem=false; _openingIndexItemPath=null; Stopwatch menuWatch=Stopwatch.StartNew(); UpdateAnatomyMorphologyMenus(); TraceNavigation("OpenIndex AnatomyMorphologyVisibility="+FormatElapsed(menuWatch)); Stopwatch focusWatch=Stopwatch.StartNew(); ScheduleIndexRefresh(); TraceNavigation("OpenIndex RestoreFocusToIndexList="+FormatElapsed(focusWatch)); TraceNavigation($"OpenIndex END total={FormatElapsed(totalWatch)} path='{Path.GetFileName(path)}'"); } }
        /// <summary>
        /// For specimens only the window is created here. A site record always opens in a new
        /// window, even when a site view is already open.
        /// </summary>
        private void OpenSelectedItemInNewWindow() { IndexEntry? entry=GetSelectedIndexEntry(); if (entry==null) return; string? path=GetEntryPath(entry); if (string.IsNullOrWhiteSpace(path)) return; path=Path.GetFullPath(path); try { if (_currentKind==CollectionKind.Specimens) { SetStatus("Opening specimen: "+Path.GetFileName(path)+"..."); RunWithWaitDialog<ScientificClassificationViewForm>("Please wait while CalteMex creates the specimen window...\n\n"+Path.GetFileName(path),()=>EnsureClassificationView(path)); } else { OpenSiteView(Path.GetFileName(path),path).LoadRecord(path); SetStatus("Opened in new site window: "+Path.GetFileName(path)); } UpdateAnatomyMorphologyMenus(); } catch (Exception ex) { MessageBox.Show(this,ex.Message,"Opening error",MessageBoxButtons.OK,MessageBoxIcon.Error); SetStatus("Failed opening selected item in new window"); } }
        /// <summary>
        /// The 2 to 4 limit here counts the selected entries. OpenComparisonViews checks it again
        /// after removing missing and duplicate files.
        /// </summary>
        private void CompareSelectedSpecimens() { if (_currentKind!=CollectionKind.Specimens) { MessageBox.Show(this,"Comparison is available only in Specimens mode.","Fossil comparison",MessageBoxButtons.OK,MessageBoxIcon.Information); return; } List<string> paths=GetSelectedFilePaths(); if (paths.Count<2) { MessageBox.Show(this,"Select at least 2 specimens in the index.","Fossil comparison",MessageBoxButtons.OK,MessageBoxIcon.Information); return; } if (paths.Count>4) { MessageBox.Show(this,"You can compare a maximum of 4 specimens side by side.","Fossil comparison",MessageBoxButtons.OK,MessageBoxIcon.Information); return; } ApplySearchResults(paths); }
        /// <summary>
        /// The paths are copied into an array before the delegates capture them, so later changes
        /// to the caller's list cannot reach the deferred call. A null list becomes empty.
        /// FeatureUiManager picks between the full comparison and the read-only preview.
        /// </summary>
        private void ApplySearchResults(IReadOnlyList<string> paths) { var capturedPaths=(paths??Array.Empty<string>()).ToArray(); FeatureUiManager.Execute(this,CalteMexFeature.CompareSpecimens,()=>OpenComparisonViews(capturedPaths),()=>PreviewCompareSpecimens(capturedPaths),EntitlementOperation.View); }
        /// <summary>
        /// Missing files are removed and duplicates are merged ignoring case before the 2 to 4
        /// limits are checked again. For example, 3 selected paths with 1 deleted still give 2
        /// windows. More than 4 is rejected, not cut down. A window that fails to open is dropped,
        /// and with fewer than 2 left the method returns without a further message. Windows are
        /// tiled before the first one is activated and before they are linked.
        /// </summary>
        private void OpenComparisonViews(IReadOnlyList<string> paths) { string[] existingPaths=(paths??Array.Empty<string>()).Where(static path=>File.Exists(path)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray(); if (existingPaths.Length<2) { MessageBox.Show(this,"At least 2 available specimen records are required for comparison.","Fossil comparison",MessageBoxButtons.OK,MessageBoxIcon.Information); return; } if (existingPaths.Length>4) { MessageBox.Show(this,"You can compare a maximum of 4 specimens side by side.","Fossil comparison",MessageBoxButtons.OK,MessageBoxIcon.Information); return; } List<ScientificClassificationViewForm> views=new(); foreach (string path in existingPaths) { ScientificClassificationViewForm? view=OpenSpecimenView(path,false); if (view!=null&&!view.IsDisposed) views.Add(view); } if (views.Count<2) return; ApplySearchResults(views.Cast<Form>().ToList()); foreach (ScientificClassificationViewForm openView in views) openView.BringToFront(); views[0].Activate(); AttachComparisonForms(views); SetStatus($"{views.Count} specimen(s) arranged side by side for comparison"); }
        /// <summary>
        /// Unlike the full comparison, the preview keeps the first 4 paths instead of rejecting
        /// more. It opens every record as a new read-only window.
        /// </summary>
        private void PreviewCompareSpecimens(IReadOnlyList<string> paths) { string[] existingPaths=(paths??Array.Empty<string>()).Where(static path=>File.Exists(path)).Distinct(StringComparer.OrdinalIgnoreCase).Take(4).ToArray(); if (existingPaths.Length<2) { MessageBox.Show(this,"Select at least 2 available specimens to preview Compare Specimens.","Compare Specimens — Pro Preview",MessageBoxButtons.OK,MessageBoxIcon.Information); return; } List<ScientificClassificationViewForm> views=new(); foreach (string path in existingPaths) { ScientificClassificationViewForm? view=OpenSpecimenView(path,true); if (view!=null&&!view.IsDisposed) views.Add(view); } if (views.Count<2) return; ApplySearchResults(views.Cast<Form>().ToList()); foreach (ScientificClassificationViewForm openView in views) openView.BringToFront(); views[0].Activate(); AttachComparisonForms(views); SetStatus($"Pro Preview: {views.Count} specimens arranged side by side (read-only)"); }
        /// <summary>
        /// A null Options value is treated the same as cancel. A null build result returns
        /// silently. When there are at most one output path, the dialog shows OutputPath. Otherwise
        /// it shows the page count and the folder of the first page, and that folder is also the
        /// one Open Folder uses.
        /// </summary>
        private void CreateSpecimenImagesCatalogue() { PathsOptionsBuilder builder=new(); if (_currentKind!=CollectionKind.Specimens) { MessageBox.Show(this,"Specimen Images Catalogue is available only in Specimens mode.","Specimen Images Catalogue",MessageBoxButtons.OK,MessageBoxIcon.Information); return; } builder.paths=GetSelectedFilePaths(); if (builder.paths.Count<2) { MessageBox.Show(this,"Select at least two specimens in the index.","Specimen Images Catalogue",MessageBoxButtons.OK,MessageBoxIcon.Information); return; } string? initialFolder=_collectionContext.Paths==null?null:Path.Combine(_collectionContext.Paths.ImagesFolder,"SpecimenImagesCatalogue"); using(CatalogueOptionsForm optionsForm=new(ExportOutputKind.Png,initialFolder,false,FeatureManager.IsAvailable(CalteMexFeature.AdvancedCatalogue))) { if (optionsForm.ShowDialog(this)!=DialogResult.OK||optionsForm.Options==null) return; builder.options=optionsForm.Options; try { SpecimenCompositeBuildResult? result=RunWithWaitDialog<SpecimenCompositeBuildResult>("Please wait while CalteMex builds the Specimen Images Catalogue...",builder.BuildPathsOptions); if (result==null) return; string skippedText=result.SkippedRecords.Count==0?string.Empty:Environment.NewLine+Environment.NewLine+$"Skipped records without a readable image: {result.SkippedRecords.Count}"; string locationText=result.OutputPaths.Count<=1?result.OutputPath:$"{result.OutputPaths.Count} catalogue page files created in:{Environment.NewLine}{Path.GetDirectoryName(result.OutputPaths[0])??string.Empty}{Environment.NewLine}{Environment.NewLine}First page: {Path.GetFileName(result.OutputPaths[0])}"; ShowCatalogueProgressDialog($"Specimen Images Catalogue created from {result.IncludedCount} specimens "+$"on {result.OutputPaths.Count} page(s).{Environment.NewLine}{Environment.NewLine}{locationText}{skippedText}",Path.GetDirectoryName(result.OutputPaths.Count>0?result.OutputPaths[0]:result.OutputPath)??string.Empty); SetStatus($"Specimen Images Catalogue created from {result.IncludedCount} specimens on {result.OutputPaths.Count} page(s)"); } catch (Exception ex) { MessageBox.Show(this,"The Specimen Images Catalogue could not be created."+Environment.NewLine+Environment.NewLine+ex.Message,"Specimen Images Catalogue",MessageBoxButtons.OK,MessageBoxIcon.Error); } } }
        /// <summary>
        /// Both buttons are placed by explicit Location, so the panel's Padding has no effect on
        /// them. The fill layout is added before the bottom panel so that WinForms docks the bottom
        /// panel first and the fill area stops above it. LayoutButtons sets the panel height from
        /// inside its own Resize handler; the equality check stops it from calling itself without
        /// end. For example, the panel starts at height 54, so 54 - 54 = 0, which clamps to 56. On
        /// the next pass 56 - 54 = 2, which also clamps to 56, so nothing changes. At width 560, OK
        /// sits at x = 466 and ends at 548, and Open Folder sits at x = 344 and ends at 456, both
        /// at y = 14. Enter and Esc both close through OK. Open Folder checks the folder again on
        /// click because it may have been removed after the dialog opened.
        /// </summary>
        private void ShowCatalogueProgressDialog(string message,string outputFolder) { Form dialog=new(){Text="Specimen Images Catalogue",StartPosition=FormStartPosition.CenterParent,FormBorderStyle=FormBorderStyle.FixedDialog,MinimizeBox=false,MaximizeBox=false,ShowInTaskbar=false,AutoScaleMode=AutoScaleMode.Dpi,ClientSize=new(560,205),MinimumSize=new(500,190)}; try { PictureBox icon=new(){Image=SystemIcons.Information.ToBitmap(),SizeMode=PictureBoxSizeMode.CenterImage,Width=48,Height=48,Margin=new(14,16,8,8)}; Label messageLabel=new(){Text=message,AutoSize=false,Dock=DockStyle.Fill,TextAlign=ContentAlignment.TopLeft,Padding=new(0,17,12,6),UseMnemonic=false}; TableLayoutPanel layout=new(){Dock=DockStyle.Fill,ColumnCount=2,RowCount=1,Padding=new(0),Margin=new(0)}; layout.ColumnStyles.Add(new(SizeType.Absolute,68)); layout.ColumnStyles.Add(new(SizeType.Percent,100)); layout.Controls.Add(icon,0,0); layout.Controls.Add(messageLabel,1,0); Panel bottom=new(){Dock=DockStyle.Bottom,Height=54,Padding=new(10,10,10,10)}; Button openFolderButton=new(){Text="Open Folder",Width=112,Height=32,Anchor=AnchorStyles.Top|AnchorStyles.Right,Enabled=!string.IsNullOrWhiteSpace(outputFolder)&&Directory.Exists(outputFolder)}; Button okButton=new(){Text="OK",DialogResult=DialogResult.OK,Width=82,Height=32,Anchor=AnchorStyles.Top|AnchorStyles.Right}; bottom.Controls.Add(openFolderButton); bottom.Controls.Add(okButton); void LayoutButtons() { int panelHeight=Math.Max(56,bottom.ClientSize.Height-54); if (bottom.Height!=panelHeight) bottom.Height=panelHeight; okButton.Location=new(bottom.ClientSize.Width-94,panelHeight-42); openFolderButton.Location=new(bottom.ClientSize.Width-216,panelHeight-42); }; bottom.Resize+=(_,_)=>LayoutButtons(); LayoutButtons(); openFolderButton.Click+=(_,_)=>{ if (!string.IsNullOrWhiteSpace(outputFolder)&&Directory.Exists(outputFolder)) try { Process.Start(new ProcessStartInfo{FileName=outputFolder,UseShellExecute=true}); } catch (Exception ex) { MessageBox.Show(dialog,ex.Message,"Specimen Images Catalogue",MessageBoxButtons.OK,MessageBoxIcon.Warning); } }; dialog.Controls.Add(layout); dialog.Controls.Add(bottom); dialog.AcceptButton=okButton; dialog.CancelButton=okButton; ApplicationThemeManager.Register(dialog); dialog.ShowDialog(this); } finally { dialog.Dispose(); } }
        /// <summary>
        /// Nothing is built or written here. Only the options form is shown.
        /// </summary>
        private void PreviewWordCatalogue(IReadOnlyList<string> paths) { if (_currentKind!=CollectionKind.Specimens||paths.Count<2) { MessageBox.Show(this,"Select at least two specimens in Specimens mode to preview the Word Specimen Images Catalogue.","Specimen Images Catalogue (Word) — Pro Preview",MessageBoxButtons.OK,MessageBoxIcon.Information); return; }
            string? initialFolder=_collectionContext.Paths==null?null:Path.Combine(_collectionContext.Paths.DocumentsFolder,"WordExports"); using CatalogueOptionsForm optionsForm=new(ExportOutputKind.WordCataloguePages,initialFolder,true,true); if (optionsForm.ShowDialog(this)==DialogResult.OK) MessageBox.Show(this,"You have previewed the Word catalogue options. No Word document was created and no collection data was changed. Activate CalteMex Pro to generate the catalogue.","Specimen Images Catalogue (Word) — Pro Preview",MessageBoxButtons.OK,MessageBoxIcon.Information); }
        /// <summary>
        /// A failure to launch the created file is ignored, so the summary is still shown. No upper
        /// count limit is checked here.
        /// </summary>
        private void CreateWordCatalogue(IReadOnlyList<string> paths) { ExternalPathsBuilder builder=new(); builder.paths=paths; if (_currentKind!=CollectionKind.Specimens) { MessageBox.Show(this,"The Specimen Images Catalogue Word version is available only in Specimens mode.","Specimen Images Catalogue (Word)",MessageBoxButtons.OK,MessageBoxIcon.Information); return; } if (builder.paths.Count<2) { MessageBox.Show(this,"Select at least two specimens in the index.","Specimen Images Catalogue (Word)",MessageBoxButtons.OK,MessageBoxIcon.Information); return; } string? initialFolder=_collectionContext.Paths==null?null:Path.Combine(_collectionContext.Paths.DocumentsFolder,"WordExports"); using(CatalogueOptionsForm optionsForm=new(ExportOutputKind.WordCataloguePages,initialFolder,false,true)) { if (optionsForm.ShowDialog(this)!=DialogResult.OK||optionsForm.Options==null) return; builder.options=optionsForm.Options; try { SpecimenCompositeBuildResult? result=RunWithWaitDialog<SpecimenCompositeBuildResult>("Please wait while CalteMex builds the Word Specimen Images Catalogue...",builder.BuildExternalPaths); if (result==null) return; try { Process.Start(new ProcessStartInfo{FileName=result.OutputPath,UseShellExecute=true}); } catch {} string skippedText=result.SkippedRecords.Count==0?string.Empty:Environment.NewLine+Environment.NewLine+$"Skipped records without a readable image: {result.SkippedRecords.Count}"; ShowCatalogueProgressDialog($"Word Specimen Images Catalogue created from {result.IncludedCount} specimens.{Environment.NewLine}{Environment.NewLine}{result.OutputPath}{skippedText}",Path.GetDirectoryName(result.OutputPath)??string.Empty); SetStatus($"Word Specimen Images Catalogue created from {result.IncludedCount} specimens"); } catch (Exception ex) { MessageBox.Show(this,"The Word Specimen Images Catalogue could not be created."+Environment.NewLine+Environment.NewLine+ex.Message,"Specimen Images Catalogue (Word)",MessageBoxButtons.OK,MessageBoxIcon.Error); } } }
        /// <summary>
        /// One editable document takes between 2 and 64 specimens.
        /// </summary>
        private void CreateEditableWordCatalogue(IReadOnlyList<string> paths) { EditableWordCatalogueState builder=new(); builder.paths=paths; if (_currentKind!=CollectionKind.Specimens) { MessageBox.Show(this,"The editable Specimen Images Catalogue is available only in Specimens mode.","Specimen Images Catalogue Word document",MessageBoxButtons.OK,MessageBoxIcon.Information); return; } if (builder.paths.Count<2) { MessageBox.Show(this,"Select at least two specimens in the index.","Specimen Images Catalogue Word document",MessageBoxButtons.OK,MessageBoxIcon.Information); return; } if (builder.paths.Count>64) { MessageBox.Show(this,"Select no more than 64 specimens for one Specimen Images Catalogue Word document.","Specimen Images Catalogue Word document",MessageBoxButtons.OK,MessageBoxIcon.Information); return; }
            string? initialFolder=_collectionContext.Paths==null?null:Path.Combine(_collectionContext.Paths.DocumentsFolder,"WordExports"); using(CatalogueOptionsForm optionsForm=new(ExportOutputKind.WordDocument,initialFolder,false,FeatureManager.IsAvailable(CalteMexFeature.AdvancedCatalogue))) { if (optionsForm.ShowDialog(this)!=DialogResult.OK||optionsForm.Options==null) return; builder.options=optionsForm.Options; try { SpecimenCompositeBuildResult? result=RunWithWaitDialog<SpecimenCompositeBuildResult>("Please wait while CalteMex builds the editable Specimen Images Catalogue...",builder.BuildExternalPathsS); if (result==null) return; try { Process.Start(new ProcessStartInfo{FileName=result.OutputPath,UseShellExecute=true}); } catch {} string skippedText=result.SkippedRecords.Count==0?string.Empty:Environment.NewLine+Environment.NewLine+$"Skipped records without a readable image: {result.SkippedRecords.Count}"; MessageBox.Show(this,$"Editable Specimen Images Catalogue created from {result.IncludedCount} specimens.{Environment.NewLine}{Environment.NewLine}{result.OutputPath}{skippedText}","Specimen Images Catalogue Word document",MessageBoxButtons.OK,MessageBoxIcon.Information); SetStatus($"Editable Specimen Images Catalogue created from {result.IncludedCount} specimens"); } catch (Exception ex) { MessageBox.Show(this,"The Specimen Images Catalogue Word document could not be created."+Environment.NewLine+Environment.NewLine+ex.Message,"Specimen Images Catalogue Word document",MessageBoxButtons.OK,MessageBoxIcon.Error); } } }
        /// <summary>
        /// Preview never reuses an open window, so a preview cannot turn an editable view
        /// read-only. A reused view is set to Normal so that later tiling applies. Errors are shown
        /// here and return null, and callers skip the null.
        /// </summary>
        private ScientificClassificationViewForm? OpenSpecimenView(string path,bool previewOnly=false) { try { path=Path.GetFullPath(path); ScientificClassificationViewForm? existing=previewOnly?null:FindOpenSpecimenView(path); if (existing!=null) { existing.WindowState=FormWindowState.Normal; CalteMex.Help.WinForms.HtmlHelpService.SetContext(existing,7200); existing.LoadRecord(path); return existing; } ScientificClassificationViewForm view=OpenSpecimenView(previewOnly?"[PRO PREVIEW] "+Path.GetFileName(path):Path.GetFileName(path),path,false,false,previewOnly); CalteMex.Help.WinForms.HtmlHelpService.SetContext(view,7200); view.LoadRecord(path); if (previewOnly) view.SetCollectionReadOnly(true); return view; } catch (Exception ex) { MessageBox.Show(this,ex.Message,"Fossil comparison",MessageBoxButtons.OK,MessageBoxIcon.Error); return null; } }
        /// <summary>
        /// Both paths are made full and compared ignoring case, so different spellings of the same
        /// file match.
        /// </summary>
        private ScientificClassificationViewForm? FindOpenSpecimenView(string path) { string fullPath=path; fullPath=Path.GetFullPath(fullPath); return Enumerable.OfType<ScientificClassificationViewForm>(MdiChildren).FirstOrDefault(view=>view.CurrentRecordPath!=null&&string.Equals(Path.GetFullPath(view.CurrentRecordPath),fullPath,StringComparison.OrdinalIgnoreCase)); }
        /// <summary>
        /// Each window gets an equal share of the width and the last one takes the remainder, so
        /// the total always equals the client width. For example, width 1000 with 3 windows gives
        /// 333, 333 and 334. Windows are set to Normal first because a maximized or minimized child
        /// does not take its new Bounds. Nothing is arranged when the client area has no size.
        /// </summary>
        private void ApplySearchResults(IReadOnlyList<Form> forms) { if (_mdiClient==null) return; var openForms=forms.Where(static form=>form!=null&&!form.IsDisposed).Distinct().ToList(); if (openForms.Count==0) return; Rectangle area=_mdiClient.ClientRectangle; if (area.Width<=0||area.Height<=0) return; int left=area.Left; int remainingWidth=area.Width; int remainingCount=openForms.Count; foreach (Form form in openForms) { int width=remainingCount==1?remainingWidth:remainingWidth/remainingCount; form.WindowState=FormWindowState.Normal; form.Bounds=new(left,area.Top,width,area.Height); left+=width; remainingWidth-=width; remainingCount--; } }
        /// <summary>
        /// A path refreshed less than IndexRefreshThrottle ago is queued instead of refreshed. Keys
        /// are full paths, so repeated edits to the same file make a single queued entry. A direct
        /// refresh also clears any queued entry for that path, so the timer does not refresh it a
        /// second time.
        /// </summary>
        private void RefreshIndexItem(string path) { if (string.IsNullOrWhiteSpace(path)) return; path=Path.GetFullPath(path); DateTime now=DateTime.UtcNow; if (_lastItemRefreshUtc.TryGetValue(path,out DateTime lastRefresh)&&now-lastRefresh<IndexRefreshThrottle) { _pendingItemRefreshPaths[path]=path; if (!_indexRefreshTimer.Enabled) _indexRefreshTimer.Start(); return; } RefreshFileInIndex(path); _lastItemRefreshUtc[path]=now; _pendingItemRefreshPaths.Remove(path); if (_pendingItemRefreshPaths.Count==0) _indexRefreshTimer.Stop(); }
        /// <summary>
        /// The keys are copied with ToList because entries are removed while looping. Paths still
        /// inside the throttle window stay queued for a later tick. The timer stops once the queue
        /// is empty.
        /// </summary>
        private void OnIndexRefreshTimerTick(object? sender,EventArgs e) { if (_pendingItemRefreshPaths.Count==0) { _indexRefreshTimer.Stop(); return; } DateTime now=DateTime.UtcNow; foreach (string pendingPath in _pendingItemRefreshPaths.Keys.ToList()) { if (!_lastItemRefreshUtc.TryGetValue(pendingPath,out DateTime lastRefresh)||now-lastRefresh>=IndexRefreshThrottle) { RefreshFileInIndex(pendingPath); _lastItemRefreshUtc[pendingPath]=now; _pendingItemRefreshPaths.Remove(pendingPath); } } if (_pendingItemRefreshPaths.Count==0) _indexRefreshTimer.Stop(); }
        /// <summary>
        /// Any read or parse failure is ignored and leaves existing entries unchanged. A record
        /// that does not parse still gets a default IndexInfo, so it stays listed. A failure to
        /// build the search metadata does not stop the full-text index update. The kind is taken
        /// from the current mode at call time.
        /// </summary>
        private void LoadIndexItemMetadata(string path,bool refreshList=true) { try { if (string.IsNullOrWhiteSpace(path)) return; path=Path.GetFullPath(path); if (!File.Exists(path)) return; CollectionKind kind=_currentKind; string json=File.ReadAllText(path,System.Text.Encoding.UTF8); IndexInfo info; if (TryParseRecord(json,path,kind,out var parsed)) info=parsed; else { info=IndexInfo.Create(path,kind); } _indexInfoByPath[path]=info; try { _searchMetaByPath[path]=FossilSearchMeta.FromJson(path,json); } catch {} _searchIndex.AddOrUpdateDocument(path,json); RefreshIndexList(refreshList); } catch {} }
    }
}
