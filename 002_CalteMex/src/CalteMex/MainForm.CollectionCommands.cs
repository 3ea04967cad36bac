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

    private void CreateNewCollection()
    {
        if (!RequireModifyLicense("create a new collection"))
            return;
        EntitlementDecision by = EntitlementAuthorization.Evaluate(CalteMexFeature.BasicSpecimenManagement, EntitlementOperation.Create);
        if (!by.IsAllowed)
        {
            MessageBox.Show(this, by.Message, "Operation not authorized", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        else
        {
            // The clone is the pre-wizard active collection. SwitchActiveCollection gets it as the
            // fallback if activating the new collection does not succeed.
            CollectionDefinition cb = CloneCollectionDefinition(_collectionContext.ActiveCollection);
            try
            {
                CollectionCreationScope @do = new();
                string ex;
                try
                {
                    // Resolving the collections root can throw. The failure is swallowed so the
                    // wizard still opens, receiving an empty string instead.
                    ex = CalteMexStoragePaths.CollectionsRoot;
                }
                catch
                {
                    ex = string.Empty;
                }
                using NewCollectionWizardForm id = new(_collectionCatalog.Collections, ex);
                if (id.ShowDialog(this) == DialogResult.OK)
                {
                    CalteMex.Collections.Setup.CollectionSetupPlan @if = id.SetupPlan;
                    if (@if != null)
                    {
                        // This edition check runs after the wizard but before anything is written
                        // to disk.
                        if (@if.Collection.OwnershipCategory == CollectionOwnershipCategory.Institutional && FeatureManager.CurrentEdition != CalteMexEdition.Institutional)
                        {
                            MessageBox.Show(this, "Institution-owned collections require an active CalteMex Institutional licence.", "Institutional licence required", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        }
                        else
                        {
                            CalteMex.Collections.Setup.CollectionSetupExecutionService @in = new(null, null, null);
                            // The plan is validated again against the current catalog because it
                            // may have changed while the wizard was open. Nothing is written when
                            // preflight fails.
                            CalteMex.Collections.Setup.CollectionSetupPreflightResult @is = @in.Preflight(@if, id.ExecutionOptions, _collectionCatalog.Collections);
                            if (!@is.IsValid)
                            {
                                MessageBox.Show(this, "The new collection could not be created because the setup changed after review:" + Environment.NewLine + Environment.NewLine + string.Join(Environment.NewLine, @is.Errors.Select(DelegateCache2.Instance.ToBulletText2)), "New Collection Wizard", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            }
                            else
                            {
                                SetStatus("Creating collection structure...");
                                // Execute creates the folders, profiles and site files before the
                                // collection is registered. The registry save further down can
                                // therefore fail after data already exists.
                                CalteMex.Collections.Setup.CollectionSetupExecutionResult it = @in.Execute(@if, id.ExecutionOptions, _collectionCatalog.Collections);
                                GenerationResult je = null;
                                if (@if.Sites.Any(DelegateCache2.Instance.IsPbdbGenerationEnabled))
                                {
                                    var sb = EntitlementAuthorization.Evaluate(CalteMexFeature.PbdbAdvancedTools, EntitlementOperation.Edit);
                                    if (!sb.IsAllowed)
                                    {
                                        je = new();
                                        foreach (var to in @if.Sites.Where(DelegateCache2.Instance.IsPbdbGenerationEnabled2))
                                        {
                                            je.Sites.Add(new SiteResult
                                            {
                                                SiteName = to.SiteName,
                                                RequestedGeology = to.PbdbGeneration.GenerateGeology,
                                                RequestedTaxonomy = to.PbdbGeneration.GenerateTaxonomy,
                                                Error = sb.Message
                                            });
                                        }
                                    }
                                    else
                                    {
                                        SetStatus("Generating PBDB geology/taxonomy profiles...");
                                        using GenerationProgressForm @add = new(@if, it.Paths);
                                        @add.ShowDialog(this);
                                        je = @add.Result;
                                    }
                                }
                                // The collection is added to the catalog only after execution and
                                // any PBDB generation have finished.
                                @do.createdCollection = @if.Collection;
                                _collectionCatalog.Collections.Add(@do.createdCollection);
                                try
                                {
                                    _collectionStore.Save(_collectionCatalog);
                                }
                                catch (Exception age)
                                {
                                    // If the registry save fails, the entry is taken back out of
                                    // the in-memory catalog so it matches what was persisted. The
                                    // folders, profiles and sites written by Execute stay on disk,
                                    // and the user is given their path to register later.
                                    _collectionCatalog.Collections.RemoveAll(@do.MatchesCreatedCollection);
                                    MessageBox.Show(this, "The collection folders, profiles, and site records were created successfully, but CalteMex could not save the collection registry." + Environment.NewLine + Environment.NewLine + "Your new collection data has been preserved at:" + Environment.NewLine + @do.createdCollection.DataFolder + Environment.NewLine + Environment.NewLine + "You can register that folder later with Collection Manager > Register existing." + Environment.NewLine + Environment.NewLine + age.Message, "Collection created but not registered", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                                    SetStatus("Collection data created, but registry save failed");
                                    return;
                                }
                                // This stays false unless activation was requested and the switch
                                // succeeded. It gates the Open Sites follow-up and picks the
                                // status text.
                                bool lv = false;
                                if (id.MakeCollectionActive)
                                {
                                    lv = SwitchActiveCollection(@do.createdCollection, cb, true);
                                }
                                else
                                {
                                    RefreshCollectionView();
                                }
                                RebuildCollectionMenu();
                                // Three outcomes: activated, activation requested but the previous
                                // collection kept, or activation not requested.
                                string mi = id.MakeCollectionActive ? (lv ? "The new collection is now active." : "The collection was registered, but the previous active collection remains selected.") : "The collection was registered and the current active collection was left unchanged.";
                                string on = string.Empty, op = string.Empty;
                                var or = MessageBoxIcon.Information;
                                if (je != null)
                                {
                                    if (je.WasCancelled)
                                    {
                                        on = $"PBDB profile generation was cancelled after {je.SuccessfulSites:N0} site(s). Completed profile changes were preserved.";
                                        or = MessageBoxIcon.Warning;
                                    }
                                    else if (je.HasFailures)
                                    {
                                        on = $"PBDB profile generation completed with {je.FailedSites:N0} site error(s). The collection itself was still created successfully.";
                                        or = MessageBoxIcon.Warning;
                                    }
                                    else
                                    {
                                        on = $"PBDB profiles generated successfully for {je.SuccessfulSites:N0} site(s).";
                                    }
                                    if (je.Sites.Count > 0)
                                    {
                                        var bed = new List<string>();
                                        foreach (var ctx in je.Sites)
                                        {
                                            // Failed sites get a single line here. Their error
                                            // details appear in the separate details dialog shown
                                            // afterwards.
                                            if (!ctx.Succeeded)
                                                bed.Add("  " + ctx.SiteName + ": generation failed");
                                            else
                                                bed.Add($"  {ctx.SiteName}: {ctx.GeologicalCollections:N0} geology collection record(s); {ctx.TaxonomyOccurrences:N0} taxonomy occurrence record(s); {ctx.TaxonomyTaxa:N0} taxon row(s)");
                                        }
                                        op = "PBDB records imported:" + Environment.NewLine + string.Join(Environment.NewLine, bed) + Environment.NewLine;
                                    }
                                }
                                bool lQ = ShowCollectionCreatedDialog(@do.createdCollection, it, mi, on, op, or);
                                // Sites are opened only when the user chose Open Sites and the new
                                // collection actually became active. FirstOrDefault yields null
                                // when no site files were created.
                                if (lQ & lv)
                                {
                                    OpenSitesStart(it.CreatedSiteFiles.FirstOrDefault());
                                }
                                // The details dialog follows the created dialog and appears only
                                // on cancellation or failures.
                                if (je != null && (je.WasCancelled || je.HasFailures))
                                {
                                    MessageBox.Show(this, je.BuildSummary(), "PBDB profile generation details", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                                }
                                SetStatus(lv ? "New collection created and activated: " + @do.createdCollection.DisplayName : "New collection created: " + @do.createdCollection.DisplayName);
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
            catch (Exception doc)
            {
                MessageBox.Show(this, "The new collection could not be created." + Environment.NewLine + Environment.NewLine + doc.Message, "New Collection Wizard", MessageBoxButtons.OK, MessageBoxIcon.Error);
                SetStatus("New collection creation failed");
            }
        }
    }

    /// <summary>
    /// Returns true only when the user picks Open Sites. Later, Escape or closing the window all
    /// return false.
    /// </summary>
    private bool ShowCollectionCreatedDialog(CollectionDefinition by, CalteMex.Collections.Setup.CollectionSetupExecutionResult cb, string @do, string ex, string id, MessageBoxIcon @if)
    {
        using Form @in = new()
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
        var _tl = new TableLayoutPanel()
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 5,
            Padding = new(0),
            Margin = new(0)
        };
        // Fixed rows take 66 + 54 + 105 + 48 = 273 pixels. The client height of 535 minus 2 × 22
        // padding leaves 491, so the summary row gets about 218 pixels.
        _tl.RowStyles.Add(new RowStyle(SizeType.Absolute, 66f));
        _tl.RowStyles.Add(new RowStyle(SizeType.Absolute, 54f));
        _tl.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        _tl.RowStyles.Add(new RowStyle(SizeType.Absolute, 105f));
        _tl.RowStyles.Add(new RowStyle(SizeType.Absolute, 48f));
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
            Text = by.DisplayName,
            Font = new(Font.FontFamily, 11f, FontStyle.Bold),
            TextAlign = ContentAlignment.MiddleLeft,
            Padding = new(8, 0, 0, 0)
        };
        var _txtSummary = new RichTextBox()
        {
            Dock = DockStyle.Fill,
            ReadOnly = true,
            BorderStyle = BorderStyle.FixedSingle,
            TabStop = false,
            DetectUrls = false,
            Text = $"Sites created: {cb.CreatedSiteFiles.Count:N0}\r\n" + $"Profiles created: {cb.CreatedProfiles.Count:N0}\r\n" + (string.IsNullOrWhiteSpace(ex) ? string.Empty : ex + "\r\n") + (string.IsNullOrWhiteSpace(id) ? string.Empty : id + "\r\n") + "Data folder: " + cb.Paths.DataFolder + "\r\n\r\n" + @do
        };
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
        // Docking runs from the last-added control back to the first. The title, added second,
        // therefore claims the top 30 pixels before the prompt fills what remains. Swapping these
        // two adds would put the prompt under the title.
        _pnlNext.Controls.Add(_lblPrompt);
        _pnlNext.Controls.Add(_lblPromptTitle);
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
        // With RightToLeft flow the first control added sits rightmost, so Open Sites ends up at
        // the right edge and Later to its left.
        _pnlActions.Controls.Add(_btnOpenSites);
        _pnlActions.Controls.Add(_btnLater);
        _tl.Controls.Add(_lblTitle, 0, 0);
        _tl.Controls.Add(_lblCollection, 0, 1);
        _tl.Controls.Add(_txtSummary, 0, 2);
        _tl.Controls.Add(_pnlNext, 0, 3);
        _tl.Controls.Add(_pnlActions, 0, 4);
        @in.Controls.Add(_tl);
        // Enter chooses Open Sites, Escape chooses Later.
        @in.AcceptButton = _btnOpenSites;
        @in.CancelButton = _btnLater;
        CalteMex.Theming.ApplicationThemeManager.Register(@in);
        return @in.ShowDialog(this) == DialogResult.Yes;
    }

    private void OpenCollectionStructureManager()
    {
        // Write access is checked first, then pending edits are confirmed. Both run before the
        // manager can close documents through CloseDocumentsForPath.
        if (!RequireWritableCollection("change collection structure"))
            return;
        if (!ConfirmPendingChangesBeforeSwitch("changing collection structure"))
            return;
        var by = _collectionContext.ActiveCollection;
        if (by == null)
        {
            MessageBox.Show(this, "Select an available collection before opening the Collection Structure Manager.", "Collection Structure Manager", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        try
        {
            using var cb = new CalteMex.Collections.Structure.CollectionStructureManagerForm(by, CloseDocumentsForPath);
            cb.ShowDialog(this);
            if (cb.StructureChanged)
            {
                // Cached geology profiles, the anatomy index, repository entries and the menu all
                // derive from the structure, so each is rebuilt after a change.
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
            MessageBox.Show(this, ex.Message, "Collection Structure Manager", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private void ModifyActiveCollection()
    {
        if (!RequireModifyLicense("modify the active collection"))
            return;
        CollectionDefinition by = _collectionContext.ActiveCollection;
        CollectionAccessResult cb = _collectionAccessEvaluator.Evaluate(by, true, null);
        if (by == null || !cb.CanWrite)
        {
            MessageBox.Show(this, by == null ? "Select a collection before using Modify Collection." : cb.Message, "Modify Collection", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // This pre-change snapshot restores the catalog entry if saving fails. It is also passed
        // as the previous collection when switching.
        CollectionDefinition ex = CloneCollectionDefinition(by);
        try
        {
            using ModifyCollectionWizardForm id = new(by, _collectionCatalog.Collections);
            if (id.ShowDialog(this) == DialogResult.OK)
            {
                CalteMex.Collections.Setup.CollectionModificationPlan @if = id.ModificationPlan;
                if (@if != null)
                {
                    CalteMex.Collections.Structure.CollectionStructureService @in = new(null, null);
                    // The structure is loaded before execution so Execute works from the current
                    // on-disk state.
                    CalteMex.Collections.Structure.CollectionStructureSnapshot @is = @in.Load(by);
                    CalteMex.Collections.Setup.CollectionModificationExecutionService img = new();
                    SetStatus("Applying collection changes...");
                    CalteMex.Collections.Setup.CollectionModificationExecutionResult it = img.Execute(@is, @if);
                    GenerationResult je = null;
                    if (it.PbdbGenerationPlan.Sites.Count > 0)
                    {
                        EntitlementDecision on = EntitlementAuthorization.Evaluate(CalteMexFeature.PbdbAdvancedTools, EntitlementOperation.Edit);
                        if (!on.IsAllowed)
                        {
                            // Without the PBDB entitlement the site and profile changes already
                            // written by Execute are rolled back, so a modification is never left
                            // half-applied. Creation instead keeps the collection and only records
                            // the PBDB sites as errors.
                            img.Rollback(it);
                            MessageBox.Show(this, on.Message, "PBDB refresh not authorized", MessageBoxButtons.OK, MessageBoxIcon.Information);
                            SetStatus("Modify Collection rolled back");
                            return;
                        }
                        SetStatus("Refreshing PBDB geology/taxonomy profiles...");
                        using GenerationProgressForm op = new(it.PbdbGenerationPlan, it.Paths);
                        op.ShowDialog(this);
                        je = op.Result;
                        // Any outcome short of a complete run (no result, cancelled, or even one
                        // failed Site) rolls back the whole modification. Creation behaves
                        // differently and keeps partial PBDB results.
                        if (je == null || je.WasCancelled || je.HasFailures)
                        {
                            img.Rollback(it);
                            string oQ = je == null ? "PBDB generation did not complete." : (je.WasCancelled ? "PBDB generation was cancelled." : $"PBDB generation reported {je.FailedSites:N0} Site error(s).");
                            MessageBox.Show(this, string.Concat(oQ, Environment.NewLine, Environment.NewLine, "CalteMex restored the Site/profile files from the Modify Collection transaction backup.", Environment.NewLine, it.TransactionBackupFolder), "Modify Collection rolled back", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            SetStatus("Modify Collection rolled back");
                            return;
                        }
                    }
                    // The catalog entry is looked up again by Id because that entry, not the
                    // context's instance, is what gets saved. If it is gone, the exception reaches
                    // the outer handler.
                    var by2 = _collectionCatalog.Find(by.Id);
                    if (by2 == null)
                    {
                        throw new InvalidOperationException("The active collection is no longer registered.");
                    }
                    // The saved catalog entry is updated in place before saving. If the save
                    // throws, its properties are restored from the pre-change clone and the file
                    // changes are rolled back. The exception is then rethrown so the outer handler
                    // reports it.
                    CopyCollectionProperties(@if.UpdatedCollection, by2);
                    try
                    {
                        _collectionStore.Save(_collectionCatalog);
                    }
                    catch
                    {
                        CopyCollectionProperties(ex, by2);
                        img.Rollback(it);
                        throw;
                    }
                    SwitchActiveCollection(by2, ex, true);
                    RebuildCollectionMenu();
                    RefreshCollectionView();
                    // The leading space lets this text append directly after the archived-site
                    // sentence.
                    string mi = it.PbdbGenerationPlan.Sites.Count > 0 ? $" PBDB refreshed for {it.PbdbGenerationPlan.Sites.Count:N0} Site(s)." : string.Empty;
                    MessageBox.Show(this, $"Collection updated successfully. {it.ChangedSiteCount:N0} Site change(s) applied; {it.ArchivedSiteCount:N0} Site(s) archived.{mi}" + Environment.NewLine + Environment.NewLine + "Recovery transaction backup:" + Environment.NewLine + it.TransactionBackupFolder, "Modify Collection", MessageBoxButtons.OK, MessageBoxIcon.Information);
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
        catch (Exception add)
        {
            MessageBox.Show(this, add.Message, "Modify Collection", MessageBoxButtons.OK, MessageBoxIcon.Error);
            SetStatus("Modify Collection failed");
        }
    }

    /// <summary>
    /// Copies descriptive metadata from the first argument onto the second. Id and DataFolder are
    /// not copied, so the target keeps its identity and location.
    /// </summary>
    private static void CopyCollectionProperties(CollectionDefinition by, CollectionDefinition cb)
    {
        cb.Name = by.Name;
        cb.CollectionCode = by.CollectionCode;
        cb.Author = by.Author;
        cb.Institution = by.Institution;
        cb.OwnershipCategory = by.OwnershipCategory;
        cb.Description = by.Description;
        cb.ContactInformation = by.ContactInformation;
        cb.AcquisitionDate = by.AcquisitionDate;
        cb.ModifiedDateUtc = by.ModifiedDateUtc;
        cb.IsReadOnly = by.IsReadOnly;
    }

    private void OpenCollectionManager()
    {
        if (!RequireModifyLicense("change the collection registry"))
            return;
        // A clone is taken before the manager opens because the manager works on the live catalog
        // and context. The snapshot is the baseline for change detection and for restoring. It and
        // its Id may be null when nothing was active.
        CollectionDefinition by = CloneCollectionDefinition(_collectionContext.ActiveCollection);
        var _guid = by?.Id;
        try
        {
            using CollectionManagerForm ex = new(_collectionStore, _collectionCatalog, _collectionContext, CanProceedWithRestore, CanReplaceCollectionByName, CanReplaceActiveCollection);
            ex.ShowDialog(this);
            var id = _collectionCatalog.ActiveCollection;
            bool tb;
            // A full switch is needed when the manager reports a change, the active Id differs,
            // the data folder differs, or the read-only flag differs. Otherwise the session takes
            // the catalog's entry (the manager saves an edit as a new object) and the view is
            // refreshed.
            if (!ex.ActiveCollectionChanged && _guid == id?.Id && AreSameDataFolder(by, id))
            {
                var _bool = by?.IsReadOnly;
                var _bool2 = id?.IsReadOnly;
                // Compares two nullable bools. They count as equal when both are null or both hold
                // the same value. For example, false before and true after gives true, which
                // forces a switch so write access is re-evaluated. Null on both sides gives false.
                tb = !(_bool.GetValueOrDefault() == _bool2.GetValueOrDefault() & _bool.HasValue == _bool2.HasValue);
            }
            else
            {
                tb = true;
            }
            if (tb)
            {
                // If the switch is refused or fails, the previous collection is put back and
                // nothing else is updated.
                if (!SwitchActiveCollection(id, by, true))
                {
                    RestorePreviousCollection(by);
                    SetStatus("Collection change cancelled.");
                    return;
                }
            }
            else
            {
                if (id != null)
                    _collectionContext.SelectCollection(id);
                RefreshCollectionView();
            }
            if (ex.RegistryChanged)
            {
                SetStatus("Collection registry updated — " + BuildCollectionStatusText());
            }
            else
            {
                SetStatus(BuildCollectionStatusText());
            }
        }
        catch (Exception lv)
        {
            MessageBox.Show(this, "The Collection Manager could not be opened." + Environment.NewLine + Environment.NewLine + lv.Message, "Collection Manager", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private void OpenStorageMigration()
    {
        if (!RequireFeature(CalteMexFeature.StorageMigration))
            return;
        if (!RequireModifyLicense("manage CalteMex storage migration"))
            return;
        // Feature, licence and administrator checks run in that order, and each stops at the first
        // refusal.
        if (!CalteMexSession.IsAdministrator)
        {
            MessageBox.Show(this, "Only a CalteMex administrator can run legacy storage migration.", "Storage Migration", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        try
        {
            using var by = new LegacyStorageMigrationForm();
            CalteMex.Theming.ApplicationThemeManager.Register(by);
            by.ShowDialog(this);
            if (!by.MigrationRun)
                return;
            // Restart is offered, not forced. Declining keeps the current session running with the
            // registries it had loaded before migration.
            if (MessageBox.Show(this, "Storage migration was refreshed. Restart CalteMex now so shared registries, user data, and collection paths are reloaded from a clean session?", "Restart CalteMex", MessageBoxButtons.YesNo, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1) == DialogResult.Yes)
            {
                System.Windows.Forms.Application.Restart();
                Close();
            }
        }
        catch (Exception cb)
        {
            MessageBox.Show(this, "Legacy Storage Migration could not be opened." + Environment.NewLine + Environment.NewLine + cb.Message, "Storage Migration", MessageBoxButtons.OK, MessageBoxIcon.Error);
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
        // The active Id is captured before the manager runs, because the manager can change the
        // catalog's active entry.
        var by = _collectionCatalog.ActiveCollectionId;
        try
        {
            using var cb = new CalteMex.Collections.Backup.CalteMexBackupRestoreManagerForm(_collectionCatalog, _collectionStore, CanReplaceCollectionByName, CanReplaceActiveCollection);
            cb.ShowDialog(this);
            if (cb.RegistryChanged)
            {
                CalteMex.Collections.Backup.CollectionRestoreResult _restored = null;
                // When the active collection's data was replaced in place, a restore result is
                // built that points at that same collection. Its original and restored Id are
                // equal and ReplacedExistingCollection is set, so ApplyRestoreResult handles it as
                // a restore over the active collection. With no active collection, null is passed.
                if (cb.ActiveCollectionDataChanged)
                {
                    var _col = _collectionCatalog.ActiveCollection;
                    if (_col != null)
                    {
                        _restored = new()
                        {
                            RestoredCollection = _col,
                            OriginalCollectionId = _col.Id,
                            RestoredCollectionId = _col.Id,
                            DestinationFolder = _col.DataFolder,
                            ReplacedExistingCollection = true
                        };
                    }
                }
                ApplyRestoreResult(_restored, by);
            }
            if (cb.RequiresRestart && MessageBox.Show(this, "Shared CalteMex configuration, security, or portable user data was restored. Restart CalteMex now so all restored settings are reloaded?", "Restart CalteMex", MessageBoxButtons.YesNo, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1) == DialogResult.Yes)
            {
                System.Windows.Forms.Application.Restart();
                Close();
            }
        }
        catch (Exception id)
        {
            MessageBox.Show(this, "Backup & Restore Manager could not be opened." + Environment.NewLine + Environment.NewLine + id.Message, "Backup & Restore", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private void CreateCollectionBackup()
    {
        // The active collection is refreshed first so the availability check below uses current
        // access information.
        RefreshActiveCollection();
        var by = _collectionContext.ActiveCollection;
        if (by == null)
        {
            MessageBox.Show(this, "Select a collection before creating a backup.", "Backup Collection", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        if (!_activeCollectionAccess.IsAvailable)
        {
            MessageBox.Show(this, "The active collection is unavailable and cannot be backed up." + Environment.NewLine + Environment.NewLine + _activeCollectionAccess.Message, "Backup Collection", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // Declining the pending-changes prompt cancels the backup.
        if (!ConfirmPendingChangesBeforeSwitch("creating the collection backup"))
            return;
        using var cb = new CalteMex.Collections.Backup.CollectionBackupForm(by, null);
        cb.ShowDialog(this);
        if (cb.OperationSucceeded)
        {
            SetStatus("Collection backup completed: " + cb.Result?.BackupFilePath);
        }
    }
}
