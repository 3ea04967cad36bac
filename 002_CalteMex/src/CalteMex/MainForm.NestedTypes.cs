/*
 * Defines small helper classes nested in MainForm. Each one holds a reference back to the form
 * plus the per-use state a handler needs, so event handlers, task continuations and search
 * predicates can be passed as plain delegates. IndexBuildContext runs an anatomy index build and
 * sends the menu refresh back to the UI thread. SplitterDragController tracks a press, move and
 * release drag of the index panel splitter with a guide panel, and applies the new width only at
 * the end. Other context classes supply predicates over FossilSearchMeta or cleanup when a form
 * closes. AsyncStateHolder carries the menu click handlers; it routes gated features through
 * FeatureUiManager.Execute and caches the lambdas it builds.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using DataQualityForms;
using CalteMex.Collections;
using CalteMex.Licensing;
using CalteMex.Search;
using CalteMex.UI;
using PhoneScanner;
using WinFormsMdiPrototype;

namespace CalteMex
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Carries the owning form and the root path into a background index build and its
        /// continuation. BuildIndex is the work, and OnIndexBuildCompleted receives the finished
        /// Task.
        /// </summary>
        private sealed class IndexBuildContext
        {
            public MainForm Owner;

            /// <summary>
            /// Root passed to BuildAnatomyIndex and repeated in the failure trace.
            /// </summary>
            public string fullRoot;

            internal void BuildIndex()
            {
                Owner.BuildAnatomyIndex(fullRoot);
            }

            /// <summary>
            /// Continuation for the build task. A faulted or canceled build is only traced, and the
            /// menus are left as they were. A successful build schedules
            /// UpdateAnatomyMorphologyMenus on the form's UI thread.
            /// </summary>
            internal void OnIndexBuildCompleted(Task task)
            {
                if (task.IsFaulted || task.IsCanceled)
                {
                    // Logs a line of the form [PERF][MainForm][HH:mm:ss.fff][ANATOMY] Index build
                    // failed root='…' error='…'. A canceled task has a null Exception, so the ?.
                    // leaves the error text empty. For a fault, GetBaseException unwraps the
                    // AggregateException to the innermost cause.
                    Trace.WriteLine($"[PERF][MainForm][{DateTime.Now:HH:mm:ss.fff}][ANATOMY] " + $"Index build failed root='{fullRoot}' error='{task.Exception?.GetBaseException().Message}'");
                    return;
                }
                // The continuation can finish after the form has closed, and posting to a disposed
                // form would fail, so it stops here.
                if (Owner.IsDisposed || Owner.Disposing)
                {
                    return;
                }
                // The form can still be disposed between the check above and BeginInvoke, which
                // then throws InvalidOperationException. The empty catch drops that and any other
                // exception, so the menu refresh is simply skipped.
                try
                {
                    // BeginInvoke queues the update on the thread that owns the form's handle,
                    // because the continuation can run on a thread-pool thread and menus must be
                    // changed on the UI thread. It returns without waiting for the update.
                    Owner.BeginInvoke(new Action(Owner.UpdateAnatomyMorphologyMenus));
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Implements live-preview resizing of the index panel. While the left button is held, a
        /// guide panel follows the cursor and only pendingWidth changes. The real panel width is
        /// applied once, on release or on capture loss. The fields are shared by the mouse handlers
        /// and hold meaningful values only while dragging is true.
        /// </summary>
        private sealed class SplitterDragController
        {
            public MainForm Owner;

            /// <summary>
            /// Panel shown as a vertical line at the candidate width during a drag and hidden
            /// otherwise.
            /// </summary>
            public Panel dragGuide;

            public bool dragging;

            /// <summary>
            /// Screen X of the cursor when the drag began; every delta is measured from it.
            /// </summary>
            public int dragStartX;

            /// <summary>
            /// Index panel width at the start of the drag, the base the delta is added to.
            /// </summary>
            public int startWidth;

            /// <summary>
            /// Clamped width the guide currently shows, and the width that EndSplitterDrag commits.
            /// </summary>
            public int pendingWidth;

            /// <summary>
            /// Places the guide with its left edge at the given x, running from just under the menu
            /// strip to just above the status strip. Height is floored at 0, so a window shorter
            /// than menu plus status gives an empty guide instead of a negative size. BringToFront
            /// keeps the guide above the panels and the MDI area it overlaps.
            /// </summary>
            internal void PositionDragGuide(int left)
            {
                int top = Owner._menu.Height;
                int height = Math.Max(0, Owner.ClientSize.Height - top - Owner._status.Height);
                dragGuide.Bounds = new Rectangle(left, top, dragGuide.Width, height);
                dragGuide.BringToFront();
            }

            /// <summary>
            /// Starts a drag on a left-button press only. Reading Cursor.Position rather than e.X
            /// keeps the delta in screen coordinates, so it does not depend on where the splitter
            /// itself sits.
            /// </summary>
            internal void BeginSplitterDrag(object sender, MouseEventArgs e)
            {
                if (e.Button != MouseButtons.Left)
                {
                    return;
                }
                dragging = true;
                dragStartX = Cursor.Position.X;
                startWidth = Owner._indexPanel.Width;
                pendingWidth = startWidth;
                PositionDragGuide(pendingWidth);
                dragGuide.Visible = true;
                // Capturing the mouse on the splitter keeps MouseMove and MouseUp arriving there
                // even when the cursor leaves the splitter's narrow area.
                Owner._splitter.Capture = true;
            }

            /// <summary>
            /// Recomputes the candidate width on each move. The guide moves only when the clamped
            /// value changes, so moves past a limit cost nothing.
            /// </summary>
            internal void UpdateSplitterDrag(object sender, MouseEventArgs e)
            {
                if (!dragging)
                {
                    return;
                }
                int delta = Cursor.Position.X - dragStartX;
                // Lower bound: the panel never gets narrower than IndexMinWidth. For example,
                // startWidth 250 dragged 300 px left gives -50, which becomes IndexMinWidth.
                int width = Math.Max(IndexMinWidth, startWidth + delta);
                // Upper bound leaves MdiMinWidth plus SplitterWidth for the MDI area. On a window
                // so narrow that this bound falls below IndexMinWidth, the inner Max lifts it to
                // IndexMinWidth, so the lower bound takes precedence.
                width = Math.Min(Math.Max(IndexMinWidth, Owner.ClientSize.Width - MdiMinWidth - SplitterWidth), width);
                if (pendingWidth != width)
                {
                    pendingWidth = width;
                    PositionDragGuide(pendingWidth);
                }
            }

            /// <summary>
            /// Ends a drag at most once: the dragging guard makes a second call, such as capture
            /// loss after mouse-up, do nothing. With commitWidth false, pendingWidth is discarded
            /// and the original width stays.
            /// </summary>
            internal void EndSplitterDrag(bool commitWidth)
            {
                if (!dragging)
                {
                    return;
                }
                dragging = false;
                // Releasing capture here can raise the capture-lost event, but dragging is already
                // false by then, so OnSplitterCaptureLost does not end the drag a second time.
                Owner._splitter.Capture = false;
                dragGuide.Visible = false;
                // Skips the relayout when the width did not change, as with a click and no
                // movement.
                if (commitWidth && Owner._indexPanel.Width != pendingWidth)
                {
                    // Layout is suspended so that setting the panel width and repositioning the
                    // MDI client produce a single layout pass. The finally block makes
                    // ResumeLayout run even if LayoutMdiClient throws; otherwise the form would
                    // stay suspended.
                    Owner.SuspendLayout();
                    try
                    {
                        Owner._indexPanel.Width = pendingWidth;
                        // _indexWidth keeps the width apart from the control for the settings save
                        // below.
                        Owner._indexWidth = pendingWidth;
                        Owner.LayoutMdiClient();
                    }
                    finally
                    {
                        Owner.ResumeLayout(performLayout: true);
                    }
                }
                // Called on every finished drag, whether or not the width was committed or
                // changed.
                Owner.ScheduleSettingsSave();
            }

            internal void OnSplitterMouseUp(object sender, MouseEventArgs e)
            {
                EndSplitterDrag(commitWidth: true);
            }

            /// <summary>
            /// Handles capture loss that EndSplitterDrag did not cause, such as another window
            /// taking the mouse mid-drag; the partial drag is committed as if released. The Capture
            /// check ignores notifications while the splitter still holds capture.
            /// </summary>
            internal void OnSplitterCaptureLost(object sender, EventArgs e)
            {
                if (dragging && !Owner._splitter.Capture)
                {
                    EndSplitterDrag(commitWidth: true);
                }
            }
        }

        /// <summary>
        /// Binds one section menu item to the persisted set of enabled section keys. The key is the
        /// string stored in item.Tag.
        /// </summary>
        private sealed class SectionMenuItemBinding
        {
            public ToolStripMenuItem item;
            public MainForm Owner;

            /// <summary>
            /// Writes the item's current check state into preferences, which it reloads from the
            /// store each time rather than caching. Any exception, including an
            /// InvalidCastException from a non-string Tag, is shown in a message box titled Profile
            /// with an error icon.
            /// </summary>
            internal void ToggleSection(object sender, EventArgs e)
            {
                try
                {
                    UserPreferences userPreferences = PreferencesStore.LoadOrDefault(null);
                    if (userPreferences.EnabledSectionKeys == null)
                    {
                        // A missing set is created case-insensitive, so keys that differ only in
                        // case count as one section.
                        userPreferences.EnabledSectionKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    }
                    string text = (string)item.Tag;
                    if (item.Checked)
                    {
                        // Add does nothing for a key already present, and Remove does nothing for
                        // a key already absent, so repeated toggles leave the set consistent.
                        _ = userPreferences.EnabledSectionKeys.Add(text);
                    }
                    else
                    {
                        _ = userPreferences.EnabledSectionKeys.Remove(text);
                    }
                    // At least one section must stay enabled. If unchecking emptied the set, the
                    // item is checked again and the method returns before saving. The stored
                    // preferences then keep their last key, and open views are not reloaded.
                    if (userPreferences.EnabledSectionKeys.Count == 0)
                    {
                        item.Checked = true;
                        return;
                    }
                    // The preferences are persisted first. Then open section views are reloaded
                    // and the status bar reports, for example, Section hidden: followed by the
                    // item's text.
                    PreferencesStore.Save(userPreferences, null);
                    Owner.ReloadOpenSectionViews();
                    Owner.SetStatus("Section " + (item.Checked ? "shown" : "hidden") + ": " + item.Text);
                }
                catch (Exception ex)
                {
                    _ = MessageBox.Show(Owner, ex.Message, "Profile", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                }
            }
        }

        /// <summary>
        /// Captures one collection per menu item, so that item's click selects that collection by
        /// Id.
        /// </summary>
        private sealed class CollectionMenuItemBinding
        {
            public CollectionDefinition collection;
            public MainForm Owner;

            internal void SelectCollection(object sender, EventArgs e)
            {
                Owner.SelectCollection(collection.Id);
            }
        }

        /// <summary>
        /// Holds a newly created collection so a predicate can find it by Id; both it and the
        /// candidate must be non-null.
        /// </summary>
        private sealed class CollectionCreationScope
        {
            public CollectionDefinition createdCollection;

            internal bool MatchesCreatedCollection(CollectionDefinition candidate)
            {
                return candidate.Id == createdCollection.Id;
            }
        }

        /// <summary>
        /// Actions wired to one WorkDashboardForm; dashboard is the instance they belong to.
        /// </summary>
        private sealed class DashboardHandlers
        {
            public MainForm Owner;

            public WorkDashboardForm dashboard;

            /// <summary>
            /// CollapseAction and ExpandAction cache the lambdas built by ToggleDashboardView, so
            /// repeated calls pass the same delegate instances.
            /// </summary>
            public Action CollapseAction;

            public Action ExpandAction;

            internal void RunAoAction()
            {
                Owner.OpenLoanManager();
            }

            internal void ShowExhibitionManager()
            {
                // Hands FeatureUiManager.Execute the ExhibitionManager feature,
                // OpenExhibitionManager as the first action, PreviewExhibitionManager as the
                // second, and the View operation.
                FeatureUiManager.Execute(Owner, CalteMexFeature.ExhibitionManager, Owner.OpenExhibitionManager, Owner.PreviewExhibitionManager, EntitlementOperation.View);
            }

            /// <summary>
            /// Calls FeatureUiManager.Execute for InventoryManagement with two actions: one opens
            /// the inventory manager with false, the other with true. Each lambda is created on
            /// first use and stored, so later calls reuse it.
            /// </summary>
            internal void ToggleDashboardView()
            {
                MainForm mainForm = Owner;
                CalteMexFeature featureKind = CalteMexFeature.InventoryManagement;
                object obj = CollapseAction;
                if (obj == null)
                {
                    Action action = delegate
                    {
                        Owner.OpenInventoryManager(false);
                    };
                    obj = action;
                    CollapseAction = action;
                }
                object obj2 = ExpandAction;
                if (obj2 == null)
                {
                    Action action2 = delegate
                    {
                        Owner.OpenInventoryManager(true);
                    };
                    obj2 = action2;
                    ExpandAction = action2;
                }
                FeatureUiManager.Execute(mainForm, featureKind, (Action)obj, (Action)obj2, EntitlementOperation.View);
            }

            /// <summary>
            /// Named methods making the same calls as the two cached lambdas.
            /// </summary>
            internal void CollapseView()
            {
                Owner.OpenInventoryManager(false);
            }

            internal void ExpandView()
            {
                Owner.OpenInventoryManager(true);
            }

            internal void ShowCollectionAnalytics()
            {
                FeatureUiManager.Execute(Owner, CalteMexFeature.CollectionAnalytics, Owner.OpenCollectionAnalytics, Owner.OpenCollectionAnalyticsPreview, EntitlementOperation.View);
            }

            /// <summary>
            /// On close, clears the form's profile dashboard reference only if it still points to
            /// this dashboard. A dashboard opened later is therefore not cleared when an older one
            /// closes.
            /// </summary>
            internal void ClearProfileDashboardOnClose(object sender, FormClosedEventArgs e)
            {
                if (Owner._profileWorkDashboard == dashboard)
                {
                    Owner._profileWorkDashboard = null;
                }
            }
        }

        /// <summary>
        /// State for activating a work item's target: the specimen path to look up, and the item
        /// whose PanelId selects the section.
        /// </summary>
        private sealed class TargetPathActivator
        {
            public MainForm Owner;

            public string targetPath;

            public WorkItem item;

            /// <summary>
            /// Brings an already open specimen view for targetPath to the front. If the work item
            /// names a panel, it also navigates to that section. If no view is open for the path,
            /// or the view is disposed, nothing happens and no view is opened.
            /// </summary>
            internal void ActivateTargetForm()
            {
                ScientificClassificationViewForm scientificClassificationViewForm = Owner.FindOpenSpecimenView(targetPath);
                if (scientificClassificationViewForm != null && !scientificClassificationViewForm.IsDisposed)
                {
                    scientificClassificationViewForm.Activate();
                    if (!string.IsNullOrWhiteSpace(item.PanelId))
                    {
                        scientificClassificationViewForm.NavigateToSection(item.PanelId);
                    }
                }
            }
        }

        /// <summary>
        /// Supplies a predicate that finds search entries for one specimen by unique id.
        /// </summary>
        private sealed class CameraSearchContext
        {
            public Guid specimenId;

            /// <summary>
            /// True only when meta has a UniqueId equal to specimenId; entries without an id never
            /// match.
            /// </summary>
            internal bool IsSpecimenMatch(FossilSearchMeta meta)
            {
                Guid? uniqueId = meta.UniqueId;
                Guid guid = specimenId;
                if (!uniqueId.HasValue)
                {
                    return false;
                }
                return uniqueId.GetValueOrDefault() == guid;
            }

            /// <summary>
            /// Applies the same test as IsSpecimenMatch.
            /// </summary>
            internal bool IsSpecimenIdMatch(FossilSearchMeta meta)
            {
                Guid? uniqueId = meta.UniqueId;
                Guid guid = specimenId;
                if (!uniqueId.HasValue)
                {
                    return false;
                }
                return uniqueId.GetValueOrDefault() == guid;
            }
        }

        /// <summary>
        /// Cleanup bound to one PhoneScannerForm, run when that form closes.
        /// </summary>
        private sealed class PhoneScannerContext
        {
            public MainForm Owner;

            public PhoneScannerForm form;

            /// <summary>
            /// Unsubscribes the owner's scan and mobile-request handlers so the closed form no
            /// longer calls into the main form. It clears the owner's reference only if that
            /// reference still points to this form, so a newer scanner stays registered. Then it
            /// disposes the form.
            /// </summary>
            internal void OnPhoneScannerClosed(object sender, FormClosedEventArgs e)
            {
                form.SpecimenScanReceived -= Owner.HandleSpecimenScanReceived;
                form.MobileSpecimenRequested -= Owner.HandleMobileSpecimenRequested;
                if (Owner._phoneScannerForm == form)
                {
                    Owner._phoneScannerForm = null;
                }
                form.Dispose();
            }
        }

        /// <summary>
        /// Performs the same close-time cleanup as PhoneScannerContext for the form it holds.
        /// </summary>
        private sealed class MobileAccessContext
        {
            public MainForm Owner;

            public PhoneScannerForm form;

            internal void OnPhoneScannerFormClosed(object sender, FormClosedEventArgs e)
            {
                form.SpecimenScanReceived -= Owner.HandleSpecimenScanReceived;
                form.MobileSpecimenRequested -= Owner.HandleMobileSpecimenRequested;
                if (Owner._phoneScannerForm == form)
                {
                    Owner._phoneScannerForm = null;
                }
                form.Dispose();
            }
        }

        /// <summary>
        /// Predicates for finding a specimen's search entry. One keeps only entries whose path lies
        /// under the owner's specimens repository root; the other matches the specimen's unique id.
        /// </summary>
        private sealed class SpecimenLookupContext
        {
            public MainForm Owner;

            public Guid specimenId;

            /// <summary>
            /// Reads _specimensRepositoryRoot at call time, so a root change made after this
            /// context was built is seen.
            /// </summary>
            internal bool IsInRepositoryRoot(FossilSearchMeta meta)
            {
                return IsPathWithinRoot(meta.Path, Owner._specimensRepositoryRoot);
            }

            internal bool HasSpecimenId(FossilSearchMeta meta)
            {
                Guid? uniqueId = meta.UniqueId;
                Guid guid = specimenId;
                if (!uniqueId.HasValue)
                {
                    return false;
                }
                return uniqueId.GetValueOrDefault() == guid;
            }
        }

        /// <summary>
        /// Like SpecimenLookupContext, except each predicate is present under two names that
        /// perform the same test.
        /// </summary>
        private sealed class SpecimenCodeLookupContext
        {
            public MainForm Owner;

            public Guid specimenId;

            internal bool IsInRepositoryRoot(FossilSearchMeta meta)
            {
                return IsPathWithinRoot(meta.Path, Owner._specimensRepositoryRoot);
            }

            internal bool HasSpecimenId(FossilSearchMeta meta)
            {
                Guid? uniqueId = meta.UniqueId;
                Guid guid = specimenId;
                if (!uniqueId.HasValue)
                {
                    return false;
                }
                return uniqueId.GetValueOrDefault() == guid;
            }

            internal bool IsInSpecimenRepository(FossilSearchMeta meta)
            {
                return IsPathWithinRoot(meta.Path, Owner._specimensRepositoryRoot);
            }

            internal bool HasMatchingSpecimenId(FossilSearchMeta meta)
            {
                Guid? uniqueId = meta.UniqueId;
                Guid guid = specimenId;
                if (!uniqueId.HasValue)
                {
                    return false;
                }
                return uniqueId.GetValueOrDefault() == guid;
            }
        }

        private sealed partial class AsyncStateHolder
        {
            /// <summary>
            /// The form that every handler below acts on; it must be set before any handler is
            /// attached.
            /// </summary>
            public MainForm Owner;

            /// <summary>
            /// Menu item handed to PopulateResourcesMenu by ShowMdiWindowMenu.
            /// </summary>
            public ToolStripMenuItem resources;

            /// <summary>
            /// The Action fields cache lambdas that the toggle handlers and
            /// OpenMassCollectionReorganization build on first use. Each pair belongs to one
            /// feature, so repeated clicks pass the same delegates to FeatureUiManager.Execute.
            /// </summary>
            public Action CloseSectionAction;

            public Action OpenSectionAction;

            public Action CloseSpecimenAction;

            public Action OpenSpecimenAction;

            public Action CloseCollectionAction;

            public Action OpenCollectionAction;

            public Action CollapseAction;

            public Action ExpandAction;

            public Action ReloadSpecimensAction;

            /// <summary>
            /// From here on, most click handlers ignore sender and e and forward to a single
            /// MainForm method.
            /// </summary>
            internal void RefreshCatalog(object sender, EventArgs e)
            {
                Owner.AddRecord();
            }

            internal void ResetWorkspace(object sender, EventArgs e)
            {
                Owner.CreateFromSelected();
            }

            internal void OpenAzPanel(object sender, EventArgs e)
            {
                Owner.ExportWordDocuments();
            }

            /// <summary>
            /// Passes RunDarwinCoreReadinessCheck as both actions given to
            /// FeatureUiManager.Execute.
            /// </summary>
            internal void OpenDarwinCoreReadiness(object sender, EventArgs e)
            {
                FeatureUiManager.Execute(Owner, CalteMexFeature.DarwinCoreReadiness, Owner.RunDarwinCoreReadinessCheck, Owner.RunDarwinCoreReadinessCheck, EntitlementOperation.View);
            }

            internal void ExportDarwinCore(object sender, EventArgs e)
            {
                // Passes null as the second action and uses the Export operation, as the other
                // Darwin Core archive and publishing handlers do.
                FeatureUiManager.Execute(Owner, CalteMexFeature.DarwinCoreExport, Owner.ExportDarwinCore, null, EntitlementOperation.Export);
            }

            internal void ArchiveDarwinCore(object sender, EventArgs e)
            {
                FeatureUiManager.Execute(Owner, CalteMexFeature.DarwinCoreArchive, Owner.ExportDarwinCoreArchive, null, EntitlementOperation.Export);
            }

            internal void PublishDarwinCore(object sender, EventArgs e)
            {
                FeatureUiManager.Execute(Owner, CalteMexFeature.InstitutionalDarwinCorePublishing, Owner.PublishInstitutionalDarwinCore, null, EntitlementOperation.Export);
            }

            internal void ShowSummaryPanel(object sender, EventArgs e)
            {
                Owner.CreateSpecimenImagesCatalogue();
            }

            /// <summary>
            /// An async void event handler: the click returns at the first await. An exception from
            /// SendSelectedToFossilsMobileAsync is rethrown on the UI synchronization context
            /// instead of returning to a caller.
            /// </summary>
            internal async void LoadDataAsync(object sender, EventArgs e)
            {
                await Owner.SendSelectedToFossilsMobileAsync();
            }

            internal void ShowBpPanel(object sender, EventArgs e)
            {
                Owner.PrintSpecimenLabels();
            }

            internal void ShowBpDetails(object sender, EventArgs e)
            {
                Owner.OpenSelectedItem();
            }

            internal void ShowBwPanel(object sender, EventArgs e)
            {
                Owner.ShowEntryInExplorer();
            }

            internal void OpenBxView(object sender, EventArgs e)
            {
                Owner.CopyEntryPath();
            }

            internal void OpenBlView(object sender, EventArgs e)
            {
                Owner.DeleteSelectedRecords();
            }

            internal void OpenBoView(object sender, EventArgs e)
            {
                Owner.PrintQrStickers();
            }

            internal void OpenAdvancedLabels(object sender, EventArgs e)
            {
                FeatureUiManager.Execute(Owner, CalteMexFeature.AdvancedLabels, Owner.OpenAverySheetCatalogue, null, EntitlementOperation.View);
            }

            internal void ImportFromFileMaker(object sender, EventArgs e)
            {
                // The actions given for the FileMaker, Access and TriloBase handlers all show an
                // unavailability message, and each uses the Edit operation.
                FeatureUiManager.Execute(Owner, CalteMexFeature.FileMakerImport, Owner.ShowFileMakerImportUnavailable, null, EntitlementOperation.Edit);
            }

            internal void ImportFromMicrosoftAccess(object sender, EventArgs e)
            {
                FeatureUiManager.Execute(Owner, CalteMexFeature.MicrosoftAccessImport, Owner.ShowMicrosoftAccessImportUnavailable, null, EntitlementOperation.Edit);
            }

            internal void ImportFromTriloBase(object sender, EventArgs e)
            {
                FeatureUiManager.Execute(Owner, CalteMexFeature.TriloBaseImport, Owner.ShowTriloBaseImportUnavailable, null, EntitlementOperation.Edit);
            }

            internal void MigrateTriloBaseRelational(object sender, EventArgs e)
            {
                FeatureUiManager.Execute(Owner, CalteMexFeature.TriloBaseFullRelationalMigration, Owner.ShowTriloBaseMigrationUnavailable, null, EntitlementOperation.Edit);
            }

            internal void CloseMainWindow(object sender, EventArgs e)
            {
                // Requests Close on the main form; its FormClosing handlers can still cancel it.
                Owner.Close();
            }

            internal void OpenStorageIndex(object sender, EventArgs e)
            {
                Owner.RebuildCollectionMenu();
            }

            internal void OpenAiView(object sender, EventArgs e)
            {
                Owner.CreateNewCollection();
            }

            internal void OpenAjView(object sender, EventArgs e)
            {
                Owner.ModifyActiveCollection();
            }

            internal void OpenAkView(object sender, EventArgs e)
            {
                Owner.OpenCollectionManager();
            }

            internal void OpenAlternateView(object sender, EventArgs e)
            {
                Owner.OpenCollectionStructureManager();
            }

            internal void ShowSpecimensList(object sender, EventArgs e)
            {
                Owner.ApplyApplicationMode(CollectionKind.Specimens, true);
            }

            internal void ShowSitesList(object sender, EventArgs e)
            {
                Owner.ApplyApplicationMode(CollectionKind.Sites, true);
            }

            internal void OpenBxPanel(object sender, EventArgs e)
            {
                Owner.FilterBySubfolder();
            }

            internal void OpenAePanel(object sender, EventArgs e)
            {
                Owner.ResetIndexList();
            }

            internal void OpenAlPanel(object sender, EventArgs e)
            {
                Owner.CreateCollectionBackup();
            }

            internal void OpenAmPanel(object sender, EventArgs e)
            {
                Owner.RestoreCollectionBackup();
            }

            /// <summary>
            /// Same lazy pattern as ToggleDashboardView, for AdvancedSearch.
            /// RunAdvancedSearch(false) and RunAdvancedSearch(true) are cached in
            /// CloseSectionAction and OpenSectionAction.
            /// </summary>
            internal void ToggleRecordFilters(object sender, EventArgs e)
            {
                MainForm mainForm = Owner;
                CalteMexFeature featureKind = CalteMexFeature.AdvancedSearch;
                object obj = CloseSectionAction;
                if (obj == null)
                {
                    Action action = delegate
                    {
                        Owner.RunAdvancedSearch(false);
                    };
                    obj = action;
                    CloseSectionAction = action;
                }
                object obj2 = OpenSectionAction;
                if (obj2 == null)
                {
                    Action action2 = delegate
                    {
                        Owner.RunAdvancedSearch(true);
                    };
                    obj2 = action2;
                    OpenSectionAction = action2;
                }
                FeatureUiManager.Execute(mainForm, featureKind, (Action)obj, (Action)obj2, EntitlementOperation.View);
            }

            /// <summary>
            /// Direct calls matching the two cached search actions.
            /// </summary>
            internal void HideBPanel()
            {
                Owner.RunAdvancedSearch(false);
            }

            internal void ShowBPanel()
            {
                Owner.RunAdvancedSearch(true);
            }

            internal void OpenAeDetail(object sender, EventArgs e)
            {
                Owner.ShowSearchEngine();
            }

            internal void OpenQrBarcodeTracking(object sender, EventArgs e)
            {
                FeatureUiManager.Execute(Owner, CalteMexFeature.QrBarcodeTracking, Owner.SearchSpecimenByCamera, null, EntitlementOperation.View);
            }

            internal void OpenBjView(object sender, EventArgs e)
            {
                Owner.OpenThemeSelector();
            }

            internal void OpenBkView(object sender, EventArgs e)
            {
                Owner.OpenThemeDesigner();
            }

            internal void OpenBwDialog(object sender, EventArgs e)
            {
                Owner.ShowClassificationView();
            }

            internal void OpenYView(object sender, EventArgs e)
            {
                Owner.OpenAllFossilsMap();
            }

            internal void OpenBkDialog(object sender, EventArgs e)
            {
                Owner.OpenMosaicGallery();
            }

            internal void OpenVView(object sender, EventArgs e)
            {
                Owner.OpenCollectionExplorer();
            }

            internal void OpenCollectionMatrix(object sender, EventArgs e)
            {
                FeatureUiManager.Execute(Owner, CalteMexFeature.CollectionMatrix, Owner.OpenCollectionMatrix, null, EntitlementOperation.View);
            }

            internal void OpenSpecimenStructure(object sender, EventArgs e)
            {
                FeatureUiManager.Execute(Owner, CalteMexFeature.SpecimenStructure, Owner.OpenSpecimenStructureManager, null, EntitlementOperation.View);
            }

            /// <summary>
            /// GraphicalCollectionExplorer variant: OpenGraphicalCollection(false) and
            /// OpenGraphicalCollection(true) are cached in CloseSpecimenAction and
            /// OpenSpecimenAction.
            /// </summary>
            internal void ToggleSpecimenStructureView(object sender, EventArgs e)
            {
                MainForm mainForm = Owner;
                CalteMexFeature featureKind = CalteMexFeature.GraphicalCollectionExplorer;
                object obj = CloseSpecimenAction;
                if (obj == null)
                {
                    Action action = delegate
                    {
                        Owner.OpenGraphicalCollection(false);
                    };
                    obj = action;
                    CloseSpecimenAction = action;
                }
                object obj2 = OpenSpecimenAction;
                if (obj2 == null)
                {
                    Action action2 = delegate
                    {
                        Owner.OpenGraphicalCollection(true);
                    };
                    obj2 = action2;
                    OpenSpecimenAction = action2;
                }
                FeatureUiManager.Execute(mainForm, featureKind, (Action)obj, (Action)obj2, EntitlementOperation.View);
            }

            internal void HideAPanel()
            {
                Owner.OpenGraphicalCollection(false);
            }

            internal void ShowAPanel()
            {
                Owner.OpenGraphicalCollection(true);
            }

            internal void OpenAoView(object sender, EventArgs e)
            {
                Owner.OpenWorkDashboard();
            }

            internal void OpenCollectionAnalytics(object sender, EventArgs e)
            {
                FeatureUiManager.Execute(Owner, CalteMexFeature.CollectionAnalytics, Owner.OpenCollectionAnalytics, Owner.OpenCollectionAnalyticsPreview, EntitlementOperation.View);
            }

            /// <summary>
            /// Gates AdvancedDataQualityRules. OpenDataQualityRules(false) and
            /// OpenDataQualityRules(true) are cached in CloseCollectionAction and
            /// OpenCollectionAction.
            /// </summary>
            internal void ToggleCollectionAnalytics(object sender, EventArgs e)
            {
                MainForm mainForm = Owner;
                CalteMexFeature featureKind = CalteMexFeature.AdvancedDataQualityRules;
                object obj = CloseCollectionAction;
                if (obj == null)
                {
                    Action action = delegate
                    {
                        Owner.OpenDataQualityRules(false);
                    };
                    obj = action;
                    CloseCollectionAction = action;
                }
                object obj2 = OpenCollectionAction;
                if (obj2 == null)
                {
                    Action action2 = delegate
                    {
                        Owner.OpenDataQualityRules(true);
                    };
                    obj2 = action2;
                    OpenCollectionAction = action2;
                }
                FeatureUiManager.Execute(mainForm, featureKind, (Action)obj, (Action)obj2, EntitlementOperation.View);
            }

            internal void HideCPanel()
            {
                Owner.OpenDataQualityRules(false);
            }

            internal void ShowCPanel()
            {
                Owner.OpenDataQualityRules(true);
            }

            internal void OpenZView(object sender, EventArgs e)
            {
                Owner.OpenAnatomyMorphologyReference();
            }

            internal void OpenKView(object sender, EventArgs e)
            {
                Owner.CompareSelectedSpecimens();
            }

            internal void OpenBjPanel(object sender, EventArgs e)
            {
                Owner.OpenOptionsDialog();
            }

            internal void OpenUView(object sender, EventArgs e)
            {
                Owner.OpenTaxonomyManager();
            }

            internal void OpenTaxonKeyBuilder(object sender, EventArgs e)
            {
                FeatureUiManager.Execute(Owner, CalteMexFeature.TaxonKeyBuilder, Owner.OpenTaxonKeyBuilder, null, EntitlementOperation.View);
            }

            internal void OpenBhView(object sender, EventArgs e)
            {
                Owner.OpenDropdownManager();
            }

            internal void OpenBiView(object sender, EventArgs e)
            {
                Owner.OpenGeologyManager();
            }

            internal void OpenExhibitionManager(object sender, EventArgs e)
            {
                FeatureUiManager.Execute(Owner, CalteMexFeature.ExhibitionManager, Owner.OpenExhibitionManager, Owner.PreviewExhibitionManager, EntitlementOperation.View);
            }

            internal void OpenFieldCollectingSessions(object sender, EventArgs e)
            {
                FeatureUiManager.Execute(Owner, CalteMexFeature.FieldCollectingSessions, Owner.OpenFieldCollectingSessionManager, Owner.PreviewFieldCollectingSessions, EntitlementOperation.View);
            }

            /// <summary>
            /// Same calls as DashboardHandlers.ToggleDashboardView, but cached in this holder's own
            /// CollapseAction and ExpandAction, which are separate from the dashboard's.
            /// </summary>
            internal void ToggleDashboardPanel(object sender, EventArgs e)
            {
                MainForm mainForm = Owner;
                CalteMexFeature featureKind = CalteMexFeature.InventoryManagement;
                object obj = CollapseAction;
                if (obj == null)
                {
                    Action action = delegate
                    {
                        Owner.OpenInventoryManager(false);
                    };
                    obj = action;
                    CollapseAction = action;
                }
                object obj2 = ExpandAction;
                if (obj2 == null)
                {
                    Action action2 = delegate
                    {
                        Owner.OpenInventoryManager(true);
                    };
                    obj2 = action2;
                    ExpandAction = action2;
                }
                FeatureUiManager.Execute(mainForm, featureKind, (Action)obj, (Action)obj2, EntitlementOperation.View);
            }

            internal void HideDPanel()
            {
                Owner.OpenInventoryManager(false);
            }

            internal void ShowDPanel()
            {
                Owner.OpenInventoryManager(true);
            }

            internal void OpenAPView(object sender, EventArgs e)
            {
                Owner.OpenCollectionLocations();
            }

            internal void OpenMassCollectionReorganization(object sender, EventArgs e)
            {
                // The first action calls ReorganizeSpecimenLocations with null paths and a null
                // owner window. The ?? assignment builds it once and keeps it in
                // ReloadSpecimensAction. OpenCollectionReorganization is passed as the second
                // action.
                FeatureUiManager.Execute(Owner, CalteMexFeature.MassCollectionReorganization, ReloadSpecimensAction ?? (ReloadSpecimensAction = delegate
                {
                    Owner.ReorganizeSpecimenLocations((IEnumerable<string>)null, (IWin32Window)null);
                }), Owner.OpenCollectionReorganization, EntitlementOperation.View);
            }

            internal void ReloadSpecimens()
            {
                Owner.ReorganizeSpecimenLocations(null, null);
            }

            internal void EditQrBarcodeTracking(object sender, EventArgs e)
            {
                // QrBarcodeTracking is checked with Edit when starting a location scan, and with
                // View when starting the phone scanner below.
                FeatureUiManager.Execute(Owner, CalteMexFeature.QrBarcodeTracking, Owner.StartQrBarcodeLocationScan, null, EntitlementOperation.Edit);
            }

            internal void OpenQrBarcodeHistory(object sender, EventArgs e)
            {
                FeatureUiManager.Execute(Owner, CalteMexFeature.QrBarcodeTracking, Owner.StartPhoneScanner, null, EntitlementOperation.View);
            }

            internal void OpenLocationAnalytics(object sender, EventArgs e)
            {
                // ShowLocationAnalytics is passed as both actions, as ShowLocationAudits is in the
                // next handler.
                FeatureUiManager.Execute(Owner, CalteMexFeature.InstitutionalLocationAnalytics, Owner.ShowLocationAnalytics, Owner.ShowLocationAnalytics, EntitlementOperation.View);
            }

            internal void OpenLocationAudits(object sender, EventArgs e)
            {
                FeatureUiManager.Execute(Owner, CalteMexFeature.LocationAudits, Owner.ShowLocationAudits, Owner.ShowLocationAudits, EntitlementOperation.View);
            }

            internal void OpenTPanel(object sender, EventArgs e)
            {
                Owner.OpenMonetaryValueSpreadsheet();
            }

            internal void OpenBaView(object sender, EventArgs e)
            {
                Owner.CreateManualRecordBackup();
            }

            internal void OpenBBView(object sender, EventArgs e)
            {
                Owner.ViewRecordVersions();
            }

            internal void OpenBbView(object sender, EventArgs e)
            {
                Owner.OpenRecordRecoveryForSelection();
            }

            internal void OpenMultiUserAdministration(object sender, EventArgs e)
            {
                // The administrative handlers use the Administer operation and pass no second
                // action.
                FeatureUiManager.Execute(Owner, CalteMexFeature.MultiUserAdministration, Owner.OpenUserAdministration, null, EntitlementOperation.Administer);
            }

            internal void OpenSharedStorageAdministration(object sender, EventArgs e)
            {
                FeatureUiManager.Execute(Owner, CalteMexFeature.SharedStorageAdministration, Owner.ShowStorageLocations, null, EntitlementOperation.Administer);
            }

            internal void OpenEnvironmentBackupRestore(object sender, EventArgs e)
            {
                FeatureUiManager.Execute(Owner, CalteMexFeature.EnvironmentBackupRestore, Owner.OpenBackupRestoreManager, null, EntitlementOperation.Administer);
            }

            internal void OpenStorageMigration(object sender, EventArgs e)
            {
                FeatureUiManager.Execute(Owner, CalteMexFeature.StorageMigration, Owner.OpenStorageMigration, null, EntitlementOperation.Administer);
            }

            internal void ShowMdiWindowMenu(object sender, EventArgs e)
            {
                // Passes the held resources item to PopulateResourcesMenu each time this handler
                // runs.
                Owner.PopulateResourcesMenu(resources);
            }

            internal void LayoutMdiCascade(object sender, EventArgs e)
            {
                // These three handlers arrange the MDI child windows with the standard
                // Form.LayoutMdi layouts.
                Owner.LayoutMdi(MdiLayout.Cascade);
            }

            internal void LayoutMdiTileHorizontal(object sender, EventArgs e)
            {
                Owner.LayoutMdi(MdiLayout.TileHorizontal);
            }

            internal void LayoutMdiTileVertical(object sender, EventArgs e)
            {
                Owner.LayoutMdi(MdiLayout.TileVertical);
            }

            internal void OpenBqView(object sender, EventArgs e)
            {
                Owner.CloseAllDocuments();
            }

            internal void OpenBrView(object sender, EventArgs e)
            {
                Owner.ShowHelpHome();
            }

            internal void OpenBsView(object sender, EventArgs e)
            {
                Owner.OpenStarterGuide();
            }

            internal void ShowProEditionInformation(object sender, EventArgs e)
            {
                // A form shown with ShowDialog is not disposed when it closes, so the using block
                // disposes it.
                using (ProEditionInformationForm proEditionInformationForm = new ProEditionInformationForm(null))
                {
                    _ = proEditionInformationForm.ShowDialog(Owner);
                }
            }

            internal void OpenAuView(object sender, EventArgs e)
            {
                Owner.ResetCollectionGuidance();
            }

            internal void OpenAvView(object sender, EventArgs e)
            {
                Owner.ResetGlobalGuidance();
            }

            internal void OpenAvPanel(object sender, EventArgs e)
            {
                Owner.ResetAllGuidance();
            }

            internal void ShowFreeRegistration(object sender, EventArgs e)
            {
                using FreeRegistrationForm freeRegistrationForm = new FreeRegistrationForm();
                // Shown modally over the main form; the dialog result is discarded, and the using
                // declaration disposes the form when the method returns.
                _ = freeRegistrationForm.ShowDialog(Owner);
            }

            internal void OpenBtView(object sender, EventArgs e)
            {
                Owner.CreateSupportBundle();
            }

            internal async void RefreshAsync(object sender, EventArgs e)
            {
                // Also async void. The update check gets a default token, so it cannot be canceled
                // from here.
                await Owner.CheckForUpdatesAsync(false, default(CancellationToken));
            }

            internal void OpenBsPanel(object sender, EventArgs e)
            {
                Owner.ShowLicenseDialog();
            }
        }
    }
}
