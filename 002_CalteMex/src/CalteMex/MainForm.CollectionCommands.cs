/*
 * Menu commands on the main form that create, modify, restructure, register, migrate, back up and
 * restore collections. Most commands first pass licence, entitlement, feature or administrator
 * gates, then open a modal dialog or wizard. Only after that dialog returns do they change the
 * shared collection catalog, save it through the collection store, and switch or refresh the
 * active collection. The catalog, store, collection context and active-access state are fields
 * shared by every command here. When a later step fails, the commands restore in-memory properties
 * or call a rollback on disk changes to keep those fields consistent. Most commands catch
 * exceptions at their top level and report them with a message box and a status-bar line.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using CalteMex.Collections;
using CalteMex.Collections.Setup;
using CalteMex.Licensing;
using CalteMex.Security;
using CalteMex.Storage;
using PhoneScanner;

namespace CalteMex;

public partial class MainForm : Form
{

    /// <summary>
    /// Creates and registers a collection in stages: gates, wizard, preflight, on-disk setup,
    /// optional PBDB generation, catalog add and save, optional activation, then a summary dialog.
    /// Disk work happens before the registry save. If the save fails, the created folders stay in
    /// place and only the in-memory catalog entry is removed.
    /// </summary>
    private void CreateNewCollection()
    {
        if (!RequireModifyLicense("create a new collection"))
            return;
        // Entitlement to create basic records is checked separately from the modify licence. A
        // denial shows its message and nothing else runs.
        EntitlementDecision by = EntitlementAuthorization.Evaluate(CalteMexFeature.BasicSpecimenManagement, EntitlementOperation.Create);
        if (!by.IsAllowed)
        {
            MessageBox.Show(this, by.Message, "Operation not authorized", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        else
        {
            // Copy of the active collection taken before any dialog opens. It is later passed to
            // SwitchActiveCollection as the collection to fall back to.
            CollectionDefinition previousCollection = CloneCollectionDefinition(_collectionContext.ActiveCollection);
            try
            {
                CollectionCreationScope creation = new();
                string collectionsRoot;
                // If the storage root lookup throws, the wizard receives an empty root instead of
                // the whole command failing.
                try
                {
                    collectionsRoot = CalteMexStoragePaths.CollectionsRoot;
                }
                catch
                {
                    collectionsRoot = string.Empty;
                }
                using NewCollectionWizardForm id = new(_collectionCatalog.Collections, collectionsRoot);
                // A non-OK result ends as a cancelled wizard in the status bar. So does an OK
                // result with a null SetupPlan.
                if (id.ShowDialog(this) == DialogResult.OK)
                {
                    CalteMex.Collections.Setup.CollectionSetupPlan @if = id.SetupPlan;
                    if (@if != null)
                    {
                        // The edition is checked again after the wizard. An institution-owned plan
                        // is refused unless the current edition is Institutional, and this happens
                        // before any folder is created.
                        if (@if.Collection.OwnershipCategory == CollectionOwnershipCategory.Institutional && FeatureManager.CurrentEdition != CalteMexEdition.Institutional)
                        {
                            MessageBox.Show(this, "Institution-owned collections require an active CalteMex Institutional licence.", "Institutional licence required", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        }
                        else
                        {
                            // One service instance, built with three null arguments, is used for
                            // both Preflight and Execute.
                            CalteMex.Collections.Setup.CollectionSetupExecutionService setupService = new(null, null, null);
                            // Preflight validates the reviewed plan again against the live
                            // collection list. Its errors are joined one per line through
                            // DelegateCache2.Instance.ToBulletText2, and nothing is created when
                            // it fails.
                            CalteMex.Collections.Setup.CollectionSetupPreflightResult preflight = setupService.Preflight(@if, id.ExecutionOptions, _collectionCatalog.Collections);
                            if (!preflight.IsValid)
                            {
                                MessageBox.Show(this, "The new collection could not be created because the setup changed after review:" + Environment.NewLine + Environment.NewLine + string.Join(Environment.NewLine, preflight.Errors.Select(DelegateCache2.Instance.ToBulletText2)), "New Collection Wizard", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            }
                            else
                            {
                                SetStatus("Creating collection structure...");
                                // Execute builds the structure on disk and returns the paths and
                                // created site files and profiles, which the summary and Open
                                // Sites use later. An exception here goes to the outer catch
                                // before the catalog is touched.
                                CalteMex.Collections.Setup.CollectionSetupExecutionResult result = setupService.Execute(@if, id.ExecutionOptions, _collectionCatalog.Collections);
                                GenerationResult pbdbResult = null;
                                // PBDB work is considered only when at least one site passes the
                                // DelegateCache2 predicate.
                                if (@if.Sites.Any(DelegateCache2.Instance.IsPbdbGenerationEnabled))
                                {
                                    var sb = EntitlementAuthorization.Evaluate(CalteMexFeature.PbdbAdvancedTools, EntitlementOperation.Edit);
                                    // Without PbdbAdvancedTools edit entitlement, no generation
                                    // runs. Instead a result is built with one SiteResult per
                                    // selected site, each carrying the denial message as its
                                    // error, so the denial reaches the summary. The collection is
                                    // still registered.
                                    if (!sb.IsAllowed)
                                    {
                                        pbdbResult = new();
                                        foreach (var site in @if.Sites.Where(DelegateCache2.Instance.IsPbdbGenerationEnabled2))
                                        {
                                            pbdbResult.Sites.Add(new SiteResult
                                            {
                                                SiteName = site.SiteName,
                                                RequestedGeology = site.PbdbGeneration.GenerateGeology,
                                                RequestedTaxonomy = site.PbdbGeneration.GenerateTaxonomy,
                                                Error = sb.Message
                                            });
                                        }
                                    }
                                    else
                                    {
                                        SetStatus("Generating PBDB geology/taxonomy profiles...");
                                        using GenerationProgressForm progressForm = new(@if, result.Paths);
                                        // The progress form runs generation modally. Its Result is
                                        // read after it closes and is what the summary checks for
                                        // cancellation and failures.
                                        progressForm.ShowDialog(this);
                                        pbdbResult = progressForm.Result;
                                    }
                                }
                                // The scope object holds the created collection so that its
                                // MatchesCreatedCollection predicate can find this entry if the
                                // save fails.
                                creation.createdCollection = @if.Collection;
                                // The collection is added in memory first; the save that follows
                                // persists it.
                                _collectionCatalog.Collections.Add(creation.createdCollection);
                                try
                                {
                                    _collectionStore.Save(_collectionCatalog);
                                }
                                catch (Exception saveError)
                                {
                                    // Undoes the in-memory add so the catalog again matches what
                                    // was last saved. Files written by Execute stay on disk, and
                                    // their folder is shown to the user.
                                    _collectionCatalog.Collections.RemoveAll(creation.MatchesCreatedCollection);
                                    MessageBox.Show(this, "The collection folders, profiles, and site records were created successfully, but CalteMex could not save the collection registry." + Environment.NewLine + Environment.NewLine + "Your new collection data has been preserved at:" + Environment.NewLine + creation.createdCollection.DataFolder + Environment.NewLine + Environment.NewLine + "You can register that folder later with Collection Manager > Register existing." + Environment.NewLine + Environment.NewLine + saveError.Message, "Collection created but not registered", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                                    SetStatus("Collection data created, but registry save failed");
                                    // Returning here skips activation, the menu rebuild and the
                                    // summary dialog, because the collection is not registered.
                                    return;
                                }
                                bool activated = false;
                                // When activation is requested, SwitchActiveCollection takes care
                                // of the view; otherwise only the view is refreshed. activated
                                // stays false in the second branch, which also blocks the Open
                                // Sites jump later.
                                if (id.MakeCollectionActive)
                                {
                                    activated = SwitchActiveCollection(creation.createdCollection, previousCollection, true);
                                }
                                else
                                {
                                    RefreshCollectionView();
                                }
                                // The menu is rebuilt in both branches so the new catalog entry
                                // appears.
                                RebuildCollectionMenu();
                                // There are three outcomes: activation requested and done,
                                // activation requested but the switch refused so the previous
                                // collection stays, or activation not requested.
                                string activationMessage = id.MakeCollectionActive ? (activated ? "The new collection is now active." : "The collection was registered, but the previous active collection remains selected.") : "The collection was registered and the current active collection was left unchanged.";
                                string pbdbMessage = string.Empty, importMessage = string.Empty;
                                var icon = MessageBoxIcon.Information;
                                if (pbdbResult != null)
                                {
                                    // Cancellation is checked before failures, so a cancelled run
                                    // that also has failed sites reports only the cancel. Both
                                    // cases raise the icon to Warning.
                                    if (pbdbResult.WasCancelled)
                                    {
                                        pbdbMessage = $"PBDB profile generation was cancelled after {pbdbResult.SuccessfulSites:N0} site(s). Completed profile changes were preserved.";
                                        icon = MessageBoxIcon.Warning;
                                    }
                                    else if (pbdbResult.HasFailures)
                                    {
                                        pbdbMessage = $"PBDB profile generation completed with {pbdbResult.FailedSites:N0} site error(s). The collection itself was still created successfully.";
                                        icon = MessageBoxIcon.Warning;
                                    }
                                    else
                                    {
                                        pbdbMessage = $"PBDB profiles generated successfully for {pbdbResult.SuccessfulSites:N0} site(s).";
                                    }
                                    // Each site gets one indented line. Failed sites read
                                    // "generation failed"; successful ones show three N0 counts,
                                    // where 1234 prints as "1,234" in an English culture.
                                    if (pbdbResult.Sites.Count > 0)
                                    {
                                        var importLines = new List<string>();
                                        foreach (var siteResult in pbdbResult.Sites)
                                        {
                                            if (!siteResult.Succeeded)
                                                importLines.Add("  " + siteResult.SiteName + ": generation failed");
                                            else
                                                importLines.Add($"  {siteResult.SiteName}: {siteResult.GeologicalCollections:N0} geology collection record(s); {siteResult.TaxonomyOccurrences:N0} taxonomy occurrence record(s); {siteResult.TaxonomyTaxa:N0} taxon row(s)");
                                        }
                                        importMessage = "PBDB records imported:" + Environment.NewLine + string.Join(Environment.NewLine, importLines) + Environment.NewLine;
                                    }
                                }
                                // Returns true only when the user chose Open Sites in the summary
                                // dialog.
                                bool openSites = ShowCollectionCreatedDialog(creation.createdCollection, result, activationMessage, pbdbMessage, importMessage, icon);
                                // Open Sites is honoured only when the new collection actually
                                // became active, so sites of a non-active collection are never
                                // opened here. FirstOrDefault passes null when no site file was
                                // created.
                                if (openSites & activated)
                                {
                                    OpenSitesStart(result.CreatedSiteFiles.FirstOrDefault());
                                }
                                // The detailed PBDB summary appears after the main dialog, and
                                // only for cancelled or failing runs.
                                if (pbdbResult != null && (pbdbResult.WasCancelled || pbdbResult.HasFailures))
                                {
                                    MessageBox.Show(this, pbdbResult.BuildSummary(), "PBDB profile generation details", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                                }
                                SetStatus(activated ? "New collection created and activated: " + creation.createdCollection.DisplayName : "New collection created: " + creation.createdCollection.DisplayName);
                            }
                        }
                    }
                    else
                    {
                        SetStatus("New collection wizard cancelled");
                    }
                }
                else
                {
                    SetStatus("New collection wizard cancelled");
                }
            }
            catch (Exception error)
            {
                // Any exception from the wizard, preflight, Execute, generation or activation
                // lands here. An exception before the catalog add leaves the catalog unchanged.
                // One raised during activation comes after the save, so the collection stays
                // registered.
                MessageBox.Show(this, "The new collection could not be created." + Environment.NewLine + Environment.NewLine + error.Message, "New Collection Wizard", MessageBoxButtons.OK, MessageBoxIcon.Error);
                SetStatus("New collection creation failed");
            }
        }
    }

    /// <summary>
    /// Builds and shows a modal five-row summary. It returns true only for Open Sites
    /// (DialogResult.Yes). Later, Esc or closing the window all return false.
    /// </summary>
    private bool ShowCollectionCreatedDialog(CollectionDefinition collection, CalteMex.Collections.Setup.CollectionSetupExecutionResult result, string activationMessage, string pbdbMessage, string importMessage, MessageBoxIcon icon)
    {
        using Form dialog = new()
        {
            Text = "Collection Created — CalteMex",
            StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MinimizeBox = false,
            MaximizeBox = false,
            ShowIcon = false,
            ClientSize = new(720, 535),
            Padding = new(22),
            Font = Font
        };
        var layout = new TableLayoutPanel()
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 5,
            Padding = new(0),
            Margin = new(0)
        };
        // There are four fixed rows (66 + 54 + 105 + 48 = 273 px) and one percent row. The client
        // height is 535 minus 44 px of dialog padding, so the summary row gets the remaining 218
        // px.
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 66f));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 54f));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 105f));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 48f));
        var _lblTitle = new Label()
        {
            Dock = DockStyle.Fill,
            Text = "✓  Collection created successfully",
            Font = new(Font.FontFamily, 16f, FontStyle.Bold),
            TextAlign = ContentAlignment.MiddleLeft,
            Padding = new(6, 0, 0, 0)
        };
        var _lblCollection = new Label()
        {
            Dock = DockStyle.Fill,
            Text = collection.DisplayName,
            Font = new(Font.FontFamily, 11f, FontStyle.Bold),
            TextAlign = ContentAlignment.MiddleLeft,
            Padding = new(8, 0, 0, 0)
        };
        // Lists site and profile counts, then the PBDB and import text, the data folder, and the
        // activation message after a blank line. Blank PBDB or import strings are dropped together
        // with their line break.
        var _txtSummary = new RichTextBox()
        {
            Dock = DockStyle.Fill,
            ReadOnly = true,
            BorderStyle = BorderStyle.FixedSingle,
            TabStop = false,
            DetectUrls = false,
            Text = $"Sites created: {result.CreatedSiteFiles.Count:N0}\r\n" + $"Profiles created: {result.CreatedProfiles.Count:N0}\r\n" + (string.IsNullOrWhiteSpace(pbdbMessage) ? string.Empty : pbdbMessage + "\r\n") + (string.IsNullOrWhiteSpace(importMessage) ? string.Empty : importMessage + "\r\n") + "Data folder: " + result.Paths.DataFolder + "\r\n\r\n" + activationMessage
        };
        // This bordered panel holds the next-step title and prompt in the fourth row, with a top
        // margin separating it from the summary.
        var _pnlNext = new Panel()
        {
            Dock = DockStyle.Fill,
            Padding = new(12, 10, 12, 8),
            Margin = new(0, 10, 0, 4),
            BorderStyle = BorderStyle.FixedSingle
        };
        var _lblPromptTitle = new Label()
        {
            Dock = DockStyle.Top,
            Height = 30,
            Text = "A good next step — complete your Site information",
            Font = new(Font.FontFamily, 11f, FontStyle.Bold)
        };
        var _lblPrompt = new Label()
        {
            Dock = DockStyle.Fill,
            Text = "Before you start entering fossils, take a moment to review your Site information. Once the Site is ready, new specimens can reuse its locality, GPS, and geological details automatically — saving you time and keeping records consistent.",
            Font = new(Font.FontFamily, 10.5f, FontStyle.Regular),
            TextAlign = ContentAlignment.MiddleLeft
        };
        // The Fill label is added before the Top label because docking lays out from the
        // last-added control back. This lets the title claim its 30 px first, and the prompt fills
        // the rest.
        _pnlNext.Controls.Add(_lblPrompt);
        _pnlNext.Controls.Add(_lblPromptTitle);
        // With right-to-left flow, the first button added (Open Sites) sits at the right edge and
        // Later sits to its left.
        var _pnlActions = new FlowLayoutPanel()
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.RightToLeft,
            WrapContents = false,
            Padding = new(0, 8, 0, 0)
        };
        var _btnLater = new Button()
        {
            Text = "Later",
            AutoSize = true,
            MinimumSize = new(100, 34),
            Font = new(Font.FontFamily, 10f, FontStyle.Regular),
            DialogResult = DialogResult.No
        };
        var _btnOpenSites = new Button()
        {
            Text = "Open Sites",
            AutoSize = true,
            MinimumSize = new(110, 34),
            Font = new(Font.FontFamily, 10f, FontStyle.Regular),
            DialogResult = DialogResult.Yes
        };
        _pnlActions.Controls.Add(_btnOpenSites);
        _pnlActions.Controls.Add(_btnLater);
        layout.Controls.Add(_lblTitle, 0, 0);
        layout.Controls.Add(_lblCollection, 0, 1);
        layout.Controls.Add(_txtSummary, 0, 2);
        layout.Controls.Add(_pnlNext, 0, 3);
        layout.Controls.Add(_pnlActions, 0, 4);
        dialog.Controls.Add(layout);
        // Enter maps to Open Sites (Yes) and Esc maps to Later (No).
        dialog.AcceptButton = _btnOpenSites;
        dialog.CancelButton = _btnLater;
        // The dialog is registered with the theme manager before it is shown.
        CalteMex.Theming.ApplicationThemeManager.Register(dialog);
        return dialog.ShowDialog(this) == DialogResult.Yes;
    }

    /// <summary>
    /// Runs the structure manager for the active collection after three checks in order: write
    /// access, confirmation of pending changes, and a non-null collection. After a reported change,
    /// the cached and derived data listed below is reset and reloaded so nothing built from the old
    /// structure stays in use.
    /// </summary>
    private void OpenCollectionStructureManager()
    {
        if (!RequireWritableCollection("change collection structure"))
            return;
        if (!ConfirmPendingChangesBeforeSwitch("changing collection structure"))
            return;
        var collection = _collectionContext.ActiveCollection;
        if (collection == null)
        {
            MessageBox.Show(this, "Select an available collection before opening the Collection Structure Manager.", "Collection Structure Manager", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        try
        {
            using var manager = new CalteMex.Collections.Structure.CollectionStructureManagerForm(collection, CloseDocumentsForPath);
            // The dialog result is ignored; only StructureChanged decides what follows.
            manager.ShowDialog(this);
            if (manager.StructureChanged)
            {
                // The geology profile cache is cleared first so that the reloads after it do not
                // start from entries cached for the old structure.
                CalteMex.ProfileSupport.GeologyProfileResolver.ClearCache();
                ResetAnatomyIndex();
                ReloadRepositoryEntries();
                RebuildCollectionMenu();
                SetStatus("Collection structure updated.");
            }
            else
            {
                SetStatus("Collection Structure Manager closed.");
            }
        }
        catch (Exception ex)
        {
            // Errors are reported here without a status-bar update.
            MessageBox.Show(this, ex.Message, "Collection Structure Manager", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Applies a ModifyCollectionWizardForm plan as a transaction: execute on disk, optional PBDB
    /// refresh, then update and save the registered entry. A PBDB denial, a PBDB failure and a
    /// registry save failure each call Rollback. Rollback restores Site and profile files from the
    /// transaction backup folder reported to the user.
    /// </summary>
    private void ModifyActiveCollection()
    {
        if (!RequireModifyLicense("modify the active collection"))
            return;
        CollectionDefinition by = _collectionContext.ActiveCollection;
        // Access is evaluated with the second argument set to true, and write permission is
        // required. A null collection or a denial shows its message and stops.
        CollectionAccessResult cb = _collectionAccessEvaluator.Evaluate(by, true, null);
        if (by == null || !cb.CanWrite)
        {
            MessageBox.Show(this, by == null ? "Select a collection before using Modify Collection." : cb.Message, "Modify Collection", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // This copy is used to put the registered entry's properties back if the registry save
        // fails.
        CollectionDefinition previousCollection = CloneCollectionDefinition(by);
        try
        {
            using ModifyCollectionWizardForm wizard = new(by, _collectionCatalog.Collections);
            if (wizard.ShowDialog(this) == DialogResult.OK)
            {
                CalteMex.Collections.Setup.CollectionModificationPlan plan = wizard.ModificationPlan;
                if (plan != null)
                {
                    CalteMex.Collections.Structure.CollectionStructureService structureService = new(null, null);
                    // The current structure is loaded from disk as a snapshot, and the plan is
                    // executed against it.
                    CalteMex.Collections.Structure.CollectionStructureSnapshot snapshot = structureService.Load(by);
                    CalteMex.Collections.Setup.CollectionModificationExecutionService executionService = new();
                    SetStatus("Applying collection changes...");
                    CalteMex.Collections.Setup.CollectionModificationExecutionResult result = executionService.Execute(snapshot, plan);
                    GenerationResult pbdbResult = null;
                    // The PBDB refresh happens only when the execution result lists sites for it.
                    // Denied entitlement rolls back the changes already applied rather than
                    // keeping a partial modification.
                    if (result.PbdbGenerationPlan.Sites.Count > 0)
                    {
                        EntitlementDecision on = EntitlementAuthorization.Evaluate(CalteMexFeature.PbdbAdvancedTools, EntitlementOperation.Edit);
                        if (!on.IsAllowed)
                        {
                            executionService.Rollback(result);
                            MessageBox.Show(this, on.Message, "PBDB refresh not authorized", MessageBoxButtons.OK, MessageBoxIcon.Information);
                            SetStatus("Modify Collection rolled back");
                            return;
                        }
                        SetStatus("Refreshing PBDB geology/taxonomy profiles...");
                        using GenerationProgressForm progressForm = new(result.PbdbGenerationPlan, result.Paths);
                        progressForm.ShowDialog(this);
                        pbdbResult = progressForm.Result;
                        // A null result, a cancellation or any site failure all roll back the
                        // modification. Creation, by contrast, keeps the new collection when PBDB
                        // generation fails.
                        if (pbdbResult == null || pbdbResult.WasCancelled || pbdbResult.HasFailures)
                        {
                            executionService.Rollback(result);
                            // The reason is chosen in order: null, then cancelled, then failure
                            // count. For example, 2 failed sites gives "PBDB generation reported 2
                            // Site error(s)."
                            string failureReason = pbdbResult == null ? "PBDB generation did not complete." : (pbdbResult.WasCancelled ? "PBDB generation was cancelled." : $"PBDB generation reported {pbdbResult.FailedSites:N0} Site error(s).");
                            MessageBox.Show(this, string.Concat(failureReason, Environment.NewLine, Environment.NewLine, "CalteMex restored the Site/profile files from the Modify Collection transaction backup.", Environment.NewLine, result.TransactionBackupFolder), "Modify Collection rolled back", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            SetStatus("Modify Collection rolled back");
                            return;
                        }
                    }
                    // The catalog's own entry is looked up by Id and updated in place. If it is
                    // gone, the throw is caught by the outer catch and shown as the error message.
                    var registeredCollection = _collectionCatalog.Find(by.Id);
                    if (registeredCollection == null)
                    {
                        throw new InvalidOperationException("The active collection is no longer registered.");
                    }
                    // Copies the wizard's updated fields onto the registered entry before saving.
                    CopyCollectionProperties(plan.UpdatedCollection, registeredCollection);
                    try
                    {
                        _collectionStore.Save(_collectionCatalog);
                    }
                    catch
                    {
                        // On a save failure, the entry's fields come back from the copy, disk
                        // changes are rolled back, and the exception is rethrown to the outer
                        // catch for the error message.
                        CopyCollectionProperties(previousCollection, registeredCollection);
                        executionService.Rollback(result);
                        throw;
                    }
                    // Switches to the updated entry so the session picks up its new properties;
                    // the previous copy is the fallback.
                    SwitchActiveCollection(registeredCollection, previousCollection, true);
                    RebuildCollectionMenu();
                    RefreshCollectionView();
                    // With 3 PBDB sites this gives " PBDB refreshed for 3 Site(s).", appended
                    // after the archived count. With none, nothing is added.
                    string pbdbSummary = result.PbdbGenerationPlan.Sites.Count > 0 ? $" PBDB refreshed for {result.PbdbGenerationPlan.Sites.Count:N0} Site(s)." : string.Empty;
                    MessageBox.Show(this, $"Collection updated successfully. {result.ChangedSiteCount:N0} Site change(s) applied; {result.ArchivedSiteCount:N0} Site(s) archived.{pbdbSummary}" + Environment.NewLine + Environment.NewLine + "Recovery transaction backup:" + Environment.NewLine + result.TransactionBackupFolder, "Modify Collection", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    SetStatus("Collection updated");
                }
                else
                {
                    SetStatus("Modify Collection cancelled");
                }
            }
            else
            {
                SetStatus("Modify Collection cancelled");
            }
        }
        catch (Exception error)
        {
            MessageBox.Show(this, error.Message, "Modify Collection", MessageBoxButtons.OK, MessageBoxIcon.Error);
            SetStatus("Modify Collection failed");
        }
    }

    /// <summary>
    /// Copies ten descriptive and state fields from source onto target in place. Other members,
    /// such as Id and DataFolder, are left as they were on target, so the entry keeps its identity
    /// and location. It is used both to apply an update and to undo one.
    /// </summary>
    private static void CopyCollectionProperties(CollectionDefinition source, CollectionDefinition target)
    {
        target.Name = source.Name;
        target.CollectionCode = source.CollectionCode;
        target.Author = source.Author;
        target.Institution = source.Institution;
        target.OwnershipCategory = source.OwnershipCategory;
        target.Description = source.Description;
        target.ContactInformation = source.ContactInformation;
        target.AcquisitionDate = source.AcquisitionDate;
        target.ModifiedDateUtc = source.ModifiedDateUtc;
        target.IsReadOnly = source.IsReadOnly;
    }

    /// <summary>
    /// Shows the collection manager, which works directly on the shared store, catalog and context.
    /// It then reconciles the session's active collection with whatever the catalog now marks
    /// active. Three callbacks are handed over for the restore and replace checks.
    /// </summary>
    private void OpenCollectionManager()
    {
        if (!RequireModifyLicense("change the collection registry"))
            return;
        CollectionDefinition previousCollection = CloneCollectionDefinition(_collectionContext.ActiveCollection);
        // The Id of the collection active before the dialog, or null if none was active.
        var previousId = previousCollection?.Id;
        try
        {
            using CollectionManagerForm manager = new(_collectionStore, _collectionCatalog, _collectionContext, CanProceedWithRestore, CanReplaceCollectionByName, CanReplaceActiveCollection);
            manager.ShowDialog(this);
            var active = _collectionCatalog.ActiveCollection;
            bool needsSwitch;
            // A full switch is needed when the manager reports a change, the active Id differs,
            // the data folder differs, or the read-only flag differs. Otherwise the session takes
            // the catalog's entry (the manager saves an edit as a new object) and the view is
            // refreshed.
            if (!manager.ActiveCollectionChanged && previousId == active?.Id && AreSameDataFolder(previousCollection, active))
            {
                var wasReadOnly = previousCollection?.IsReadOnly;
                var isReadOnly = active?.IsReadOnly;
                // Compares two nullable read-only flags, which are equal only when both hold the
                // same value or both are null. Previous false and active true gives needsSwitch
                // true. Both null (no active collection) gives false.
                needsSwitch = !(wasReadOnly.GetValueOrDefault() == isReadOnly.GetValueOrDefault() & wasReadOnly.HasValue == isReadOnly.HasValue);
            }
            else
            {
                needsSwitch = true;
            }
            if (needsSwitch)
            {
                // If the switch is refused, the previous collection is restored and the command
                // ends before any registry status is shown.
                if (!SwitchActiveCollection(active, previousCollection, true))
                {
                    RestorePreviousCollection(previousCollection);
                    SetStatus("Collection change cancelled.");
                    return;
                }
            }
            else
            {
                // A null active collection is skipped, so the context's selection stays as it was.
                if (active != null)
                    _collectionContext.SelectCollection(active);
                RefreshCollectionView();
            }
            // Both branches show BuildCollectionStatusText; a registry change only adds a prefix.
            if (manager.RegistryChanged)
            {
                SetStatus("Collection registry updated — " + BuildCollectionStatusText());
            }
            else
            {
                SetStatus(BuildCollectionStatusText());
            }
        }
        catch (Exception error)
        {
            MessageBox.Show(this, "The Collection Manager could not be opened." + Environment.NewLine + Environment.NewLine + error.Message, "Collection Manager", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Gate order is feature, modify licence, then administrator. Each failed gate stops the
    /// command.
    /// </summary>
    private void OpenStorageMigration()
    {
        if (!RequireFeature(CalteMexFeature.StorageMigration))
            return;
        if (!RequireModifyLicense("manage CalteMex storage migration"))
            return;
        if (!CalteMexSession.IsAdministrator)
        {
            MessageBox.Show(this, "Only a CalteMex administrator can run legacy storage migration.", "Storage Migration", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        try
        {
            using var migrationForm = new LegacyStorageMigrationForm();
            CalteMex.Theming.ApplicationThemeManager.Register(migrationForm);
            migrationForm.ShowDialog(this);
            // Restart is offered only after a migration actually ran. Declining leaves the current
            // session running on its already loaded data.
            if (!migrationForm.MigrationRun)
                return;
            if (MessageBox.Show(this, "Storage migration was refreshed. Restart CalteMex now so shared registries, user data, and collection paths are reloaded from a clean session?", "Restart CalteMex", MessageBoxButtons.YesNo, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1) == DialogResult.Yes)
            {
                // A restart is requested, and then this form closes.
                System.Windows.Forms.Application.Restart();
                Close();
            }
        }
        catch (Exception error)
        {
            MessageBox.Show(this, "Legacy Storage Migration could not be opened." + Environment.NewLine + Environment.NewLine + error.Message, "Storage Migration", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private void OpenBackupRestoreManager()
    {
        if (!RequireFeature(CalteMexFeature.EnvironmentBackupRestore))
            return;
        if (!RequireModifyLicense("manage CalteMex backups and restores"))
            return;
        if (!CalteMexSession.IsAdministrator)
        {
            MessageBox.Show(this, "Only a CalteMex administrator can use the environment Backup & Restore Manager.", "Backup & Restore", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // The active Id is captured before the dialog, because the manager can change the catalog.
        // ApplyRestoreResult receives this pre-dialog Id.
        var activeCollectionId = _collectionCatalog.ActiveCollectionId;
        try
        {
            using var manager = new CalteMex.Collections.Backup.CalteMexBackupRestoreManagerForm(_collectionCatalog, _collectionStore, CanReplaceCollectionByName, CanReplaceActiveCollection);
            manager.ShowDialog(this);
            if (manager.RegistryChanged)
            {
                CalteMex.Collections.Backup.CollectionRestoreResult _restored = null;
                // When the active collection's data was replaced, a restore result is built to
                // describe an in-place replacement: the same Id on both sides and the current data
                // folder as destination. Otherwise null is passed, and ApplyRestoreResult still
                // runs because the registry changed.
                if (manager.ActiveCollectionDataChanged)
                {
                    var active = _collectionCatalog.ActiveCollection;
                    if (active != null)
                    {
                        _restored = new()
                        {
                            RestoredCollection = active,
                            OriginalCollectionId = active.Id,
                            RestoredCollectionId = active.Id,
                            DestinationFolder = active.DataFolder,
                            ReplacedExistingCollection = true
                        };
                    }
                }
                ApplyRestoreResult(_restored, activeCollectionId);
            }
            // This check is independent of RegistryChanged. The && stops the question from being
            // asked unless a restart is required.
            if (manager.RequiresRestart && MessageBox.Show(this, "Shared CalteMex configuration, security, or portable user data was restored. Restart CalteMex now so all restored settings are reloaded?", "Restart CalteMex", MessageBoxButtons.YesNo, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1) == DialogResult.Yes)
            {
                System.Windows.Forms.Application.Restart();
                Close();
            }
        }
        catch (Exception error)
        {
            MessageBox.Show(this, "Backup & Restore Manager could not be opened." + Environment.NewLine + Environment.NewLine + error.Message, "Backup & Restore", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Backs up the active collection with no licence gate, only presence and availability checks.
    /// RefreshActiveCollection runs first so that _activeCollectionAccess reflects the collection
    /// as it is now.
    /// </summary>
    private void CreateCollectionBackup()
    {
        RefreshActiveCollection();
        var collection = _collectionContext.ActiveCollection;
        if (collection == null)
        {
            MessageBox.Show(this, "Select a collection before creating a backup.", "Backup Collection", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        if (!_activeCollectionAccess.IsAvailable)
        {
            MessageBox.Show(this, "The active collection is unavailable and cannot be backed up." + Environment.NewLine + Environment.NewLine + _activeCollectionAccess.Message, "Backup Collection", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // Declining the pending-changes confirmation cancels the backup before the form opens.
        if (!ConfirmPendingChangesBeforeSwitch("creating the collection backup"))
            return;
        using var backupForm = new CalteMex.Collections.Backup.CollectionBackupForm(collection, null);
        backupForm.ShowDialog(this);
        if (backupForm.OperationSucceeded)
        {
            // The status is set only on success. A null Result concatenates as empty, leaving just
            // the prefix.
            SetStatus("Collection backup completed: " + backupForm.Result?.BackupFilePath);
        }
    }
}
