/*
 * Keeps a seven-rank taxonomy (kingdom down to species) in step between the record's
 * ScientificClassification section, two per-rank caches and the editor's controls, which show
 * either cascading dropdowns or plain text boxes. EnsureControlCaches seeds both caches from the
 * model once. RefreshUiFromModel then fills the text boxes from the text cache and, in dropdown
 * mode, rebuilds each dropdown from the one above it. Switching modes saves the outgoing mode's
 * controls, copies that cache into the other one, redraws and writes back to the model.
 * SyncModelFromControls writes trimmed names from the active cache, and writes certainty values
 * through reflection. The _loadingUi and _updatingHierarchy flags mute the change handlers while
 * the code itself is setting controls.
 */
using CalteMex;
using CalteMex.UI;
using CalteMex.Entities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace WinFormsMdiPrototype
{
    public partial class ScientificClassificationControl : SectionEditorControlBase<MuseumSpecimenRecord, ScientificClassification>, ISaveRequestingEditor<MuseumSpecimenRecord>, IJsonSectionEditor<MuseumSpecimenRecord>
    {
        /// <summary>
        /// Binds a sorted, name-filtered list to a dropdown and leaves it with no selection. Items
        /// with blank names are dropped and the rest are sorted case-insensitively, so the list
        /// order matches FilterByParentKey and EnsureMissingTaxonByName.
        /// </summary>
        private void ConfigureTaxonDropdown(ComboBox combo, IEnumerable<TaxonItem> items)
        {
            var normalized = items
                .Where(t => !string.IsNullOrWhiteSpace(t.Name))
                .OrderBy(t => t.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();

            // If the bound list already matches item by item, the method returns early and the
            // current selection is kept. A list that holds an added placeholder has one more item
            // than the catalogue list, so it fails this test and is rebuilt without the
            // placeholder.
            if (combo.DataSource is List<TaxonItem> existing &&
                AreTaxonListsEquivalent(existing, normalized))
            {
                return;
            }

            combo.BeginUpdate();
            try
            {
                // DataSource is detached before the display and value members and the style
                // change, and is set again only after them.
                combo.DataSource = null;
                combo.DisplayMember = nameof(TaxonItem.Display);
                combo.ValueMember = nameof(TaxonItem.Key);
                combo.DropDownStyle = ComboBoxStyle.DropDownList;
                combo.AutoCompleteMode = AutoCompleteMode.None;
                combo.AutoCompleteSource = AutoCompleteSource.None;
                combo.IntegralHeight = false;
                combo.DataSource = normalized;
                // Binding a non-empty list would otherwise leave the first item selected. Callers
                // pick the real selection afterwards through SelectTaxonByKeyOrName.
                combo.SelectedIndex = -1;
            }
            finally
            {
                combo.EndUpdate();
            }
        }

        /// <summary>
        /// Compares two lists position by position, so the same items in another order count as
        /// different. Only Key, ParentKey, Name and Author are compared.
        /// </summary>
        private static bool AreTaxonListsEquivalent(IReadOnlyList<TaxonItem> left, IReadOnlyList<TaxonItem> right)
        {
            if (left.Count != right.Count)
            {
                return false;
            }

            for (int index = 0; index < left.Count; index++)
            {
                TaxonItem leftItem = left[index];
                TaxonItem rightItem = right[index];

                // Keys and parent keys ignore case, while names and authors must match exactly. So
                // "Felis" and "felis" as names make the lists different.
                if (!string.Equals(leftItem.Key, rightItem.Key, StringComparison.OrdinalIgnoreCase) ||
                    !string.Equals(leftItem.ParentKey, rightItem.ParentKey, StringComparison.OrdinalIgnoreCase) ||
                    !string.Equals(leftItem.Name, rightItem.Name, StringComparison.Ordinal) ||
                    !string.Equals(leftItem.Author, rightItem.Author, StringComparison.Ordinal))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Returns the children of one parent, sorted by name. A blank parent key gives an empty
        /// list, so a rank whose parent has nothing selected shows no choices.
        /// </summary>
        private List<TaxonItem> FilterByParentKey(IEnumerable<TaxonItem> items, string parentKey)
        {
            if (string.IsNullOrWhiteSpace(parentKey))
            {
                return new List<TaxonItem>();
            }

            // The parent match here is an exact, case-sensitive string equality.
            return items
                .Where(t => t.ParentKey == parentKey)
                .OrderBy(t => t.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        private static TaxonItem? SelectedTaxonOrNull(ComboBox combo) => combo.SelectedItem as TaxonItem;

        private static string? SelectedTaxonKeyOrNull(ComboBox combo) => SelectedTaxonOrNull(combo)?.Key;

        private static string? SelectedTaxonNameOrNull(ComboBox combo) => SelectedTaxonOrNull(combo)?.Name;

        /// <summary>
        /// Selects the first item whose name matches, ignoring case but without trimming. When
        /// nothing matches, the selection is set to null, which clears it, and null is returned.
        /// </summary>
        private TaxonItem? SelectTaxonByName(ComboBox combo, string? name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                combo.SelectedIndex = -1;
                return null;
            }

            // A dropdown that is not bound to a List<TaxonItem> has nothing to search, so its
            // selection is cleared.
            if (combo.DataSource is not List<TaxonItem> items)
            {
                combo.SelectedIndex = -1;
                return null;
            }

            var exactMatch = items.FirstOrDefault(t =>
                string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase));

            combo.SelectedItem = exactMatch;
            return exactMatch;
        }

        /// <summary>
        /// Same as SelectTaxonByName, but matches Key with exact, case-sensitive equality.
        /// </summary>
        private TaxonItem? SelectTaxonByKey(ComboBox combo, string? key)
        {
            if (string.IsNullOrWhiteSpace(key))
            {
                combo.SelectedIndex = -1;
                return null;
            }

            if (combo.DataSource is not List<TaxonItem> items)
            {
                combo.SelectedIndex = -1;
                return null;
            }

            var exactMatch = items.FirstOrDefault(t => t.Key == key);
            combo.SelectedItem = exactMatch;
            return exactMatch;
        }

        /// <summary>
        /// Returns the section for writing and creates any missing TaxonomyAndIdentification or
        /// ScientificClassification object on the way. It throws when no model has been set, while
        /// GetScientificClassification returns null in that case.
        /// </summary>
        private ScientificClassification EnsureScientificClassification()
        {
            if (Model == null)
            {
                throw new InvalidOperationException("Model has not been initialized. Call SetModel(...) before using the control.");
            }

            Model.TaxonomyAndIdentification ??= new TaxonomyAndIdentification();
            Model.TaxonomyAndIdentification.ScientificClassification ??= new ScientificClassification();

            return Model.TaxonomyAndIdentification.ScientificClassification;
        }

        /// <summary>
        /// Read-only lookup that never creates objects, so reading a model does not add empty
        /// sections to it.
        /// </summary>
        private ScientificClassification? GetScientificClassification()
        {
            return Model?.TaxonomyAndIdentification?.ScientificClassification;
        }

        /// <summary>
        /// Forces the next EnsureControlCaches to reseed from the current model. That also returns
        /// the editor to dropdown mode, because seeding clears _isFreeTextMode.
        /// </summary>
        private void InvalidateControlCaches()
        {
            _cachesInitialized = false;
            EnsureControlCaches();
        }

        /// <summary>
        /// Runs only once until invalidated. Both caches start with the model's raw rank values;
        /// they are separate objects, so edits made in one mode stay out of the other until a mode
        /// switch copies them across.
        /// </summary>
        private void EnsureControlCaches()
        {
            if (_cachesInitialized)
            {
                return;
            }

            var section = GetScientificClassification();
            _dropdownCache = new SuggestionCache
            {
                Kingdom = section?.Kingdom,
                Phylum = section?.Phylum,
                Class = section?.Class,
                Order = section?.Order,
                Family = section?.Family,
                Genus = section?.Genus,
                Species = section?.Species
            };

            _textCache = new SuggestionCache
            {
                Kingdom = section?.Kingdom,
                Phylum = section?.Phylum,
                Class = section?.Class,
                Order = section?.Order,
                Family = section?.Family,
                Genus = section?.Genus,
                Species = section?.Species
            };

            // A freshly seeded cache always starts in dropdown mode, whatever the checkbox showed
            // before.
            _isFreeTextMode = false;
            _cachesInitialized = true;
        }

        /// <summary>
        /// A placeholder is an item whose key starts with MissingTaxonKeyPrefix, ignoring case.
        /// EnsureMissingTaxonByName builds such keys for values that are not in the catalogue.
        /// </summary>
        private static bool IsMissingTaxonSelection(TaxonItem? item)
        {
            return item != null &&
                   !string.IsNullOrWhiteSpace(item.Key) &&
                   item.Key.StartsWith(MissingTaxonKeyPrefix, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Looks up by name only. If no item matches, it falls back to a placeholder item, so a
        /// stored value that is not in the list still shows and stays selected.
        /// </summary>
        private TaxonItem? SelectTaxonByKeyOrName(ComboBox combo, string? value)
        {
            TaxonItem? byName = SelectTaxonByName(combo, value);
            if (byName != null)
            {
                return byName;
            }

            return EnsureMissingTaxonByName(combo, value);
        }

        /// <summary>
        /// Adds a placeholder for a name that is not in the list and selects it. Blank names and
        /// unbound dropdowns clear the selection and return null.
        /// </summary>
        private TaxonItem? EnsureMissingTaxonByName(ComboBox combo, string? name)
        {
            if (string.IsNullOrWhiteSpace(name) || combo.DataSource is not List<TaxonItem> items)
            {
                combo.SelectedIndex = -1;
                return null;
            }

            // Trimming here catches values like " Felis ", which SelectTaxonByName missed because
            // it compares untrimmed names.
            string trimmed = name.Trim();
            var existing = items.FirstOrDefault(t => string.Equals(t.Name, trimmed, StringComparison.OrdinalIgnoreCase));
            if (existing != null)
            {
                combo.SelectedItem = existing;
                return existing;
            }

            // The GUID after the prefix makes each placeholder key unique and easy to spot. With
            // no ParentKey set and a prefixed key, the placeholder has no catalogue children.
            var missing = new TaxonItem
            {
                Key = $"{MissingTaxonKeyPrefix}{Guid.NewGuid():N}",
                Name = trimmed,
                Author = null,
                Reference = _runtimeSettings.MissingDropdownItemDescription
            };

            // The placeholder goes into a copy of the list, and the copy is sorted again by name
            // so it matches the order of catalogue items.
            var updated = items.ToList();
            updated.Add(missing);
            updated = updated.OrderBy(t => t.Name, StringComparer.OrdinalIgnoreCase).ToList();

            // Rebinding clears the selection, so the new item is looked up again by its trimmed
            // name below.
            combo.DataSource = null;
            combo.DisplayMember = nameof(TaxonItem.Display);
            combo.ValueMember = nameof(TaxonItem.Key);
            combo.DataSource = updated;

            combo.SelectedItem = updated.FirstOrDefault(t =>
                string.Equals(t.Name, trimmed, StringComparison.OrdinalIgnoreCase));

            return combo.SelectedItem as TaxonItem;
        }

        /// <summary>
        /// Maps each rank dropdown to its warning icon and returns null for any other combo box.
        /// </summary>
        private PictureBox? GetWarningPictureBox(ComboBox combo)
        {
            if (ReferenceEquals(combo, val_Kingdom)) return picWarn_Kingdom;
            if (ReferenceEquals(combo, val_Phylum)) return picWarn_Phylum;
            if (ReferenceEquals(combo, val_Class)) return picWarn_Class;
            if (ReferenceEquals(combo, val_Order)) return picWarn_Order;
            if (ReferenceEquals(combo, val_Family)) return picWarn_Family;
            if (ReferenceEquals(combo, val_Genus)) return picWarn_Genus;
            if (ReferenceEquals(combo, val_Species)) return picWarn_Species;
            return null;
        }

        /// <summary>
        /// Shows the warning icon only in dropdown mode, on a visible dropdown whose selection is a
        /// placeholder. The tooltip is built from MissingValueTooltipFormat and the placeholder's
        /// name, wrapped at 72 characters.
        /// </summary>
        private void UpdateWarningIndicator(ComboBox combo, PictureBox warningBox)
        {
            bool showWarning = !_isFreeTextMode &&
                               combo.Visible &&
                               combo.SelectedItem is TaxonItem item &&
                               IsMissingTaxonSelection(item);

            warningBox.Visible = showWarning;

            if (showWarning && combo.SelectedItem is TaxonItem selected)
            {
                _tip.SetToolTip(
                    warningBox,
                    ToolTipTextFormatter.Wrap(
                        string.Format(_runtimeSettings.MissingValueTooltipFormat, selected.Name ?? string.Empty),
                        72));
            }
            else
            {
                // When no warning shows, the tooltip is reset to wrapped empty text so an old
                // message does not stay on the hidden icon.
                _tip.SetToolTip(warningBox, ToolTipTextFormatter.Wrap(string.Empty, 72));
            }
        }

        private void UpdateWarningIndicators()
        {
            UpdateWarningIndicator(val_Kingdom, picWarn_Kingdom);
            UpdateWarningIndicator(val_Phylum, picWarn_Phylum);
            UpdateWarningIndicator(val_Class, picWarn_Class);
            UpdateWarningIndicator(val_Order, picWarn_Order);
            UpdateWarningIndicator(val_Family, picWarn_Family);
            UpdateWarningIndicator(val_Genus, picWarn_Genus);
            UpdateWarningIndicator(val_Species, picWarn_Species);
        }

        /// <summary>
        /// Redraws every control from the caches; it does not read the dropdown selections back. It
        /// returns while RefreshDropdownDataFromCaches holds _updatingHierarchy, so selection
        /// changes caused by that rebuild do not start another refresh.
        /// </summary>
        private void TrySyncModelFromHierarchyEdit()
        {
            if (_updatingHierarchy)
            {
                return;
            }

            EnsureControlCaches();
            RefreshUiFromModel();
        }

        private void RefreshUiFromModel()
        {
            // While this flag is set, FreeTextModeChanged and TaxonFreeTextChanged ignore the
            // checkbox and text changes made below.
            _loadingUi = true;
            try
            {
                chk_FreeTextMode.Checked = _isFreeTextMode;
                ApplyTaxonomyEditMode();

                // The text boxes are filled in both modes, so they already hold the current values
                // when free-text mode is shown.
                txt_Kingdom.Text = _textCache.Kingdom ?? string.Empty;
                txt_Phylum.Text = _textCache.Phylum ?? string.Empty;
                txt_Class.Text = _textCache.Class ?? string.Empty;
                txt_Order.Text = _textCache.Order ?? string.Empty;
                txt_Family.Text = _textCache.Family ?? string.Empty;
                txt_Genus.Text = _textCache.Genus ?? string.Empty;
                txt_Species.Text = _textCache.Species ?? string.Empty;

                // In free-text mode the dropdowns are hidden, so they are not rebuilt.
                if (!_isFreeTextMode)
                {
                    RefreshDropdownDataFromCaches();
                }

                RefreshAllCertaintyStates();
            }
            finally
            {
                _loadingUi = false;
            }
        }

        /// <summary>
        /// Rebuilds the dropdowns from kingdom down to species. Each rank's list is filtered by the
        /// key of the item just chosen above it, so the order of these steps matters. For example,
        /// if the cache holds Kingdom "Foo" and Phylum "Bar", and neither is in the catalogue, the
        /// kingdom gets a placeholder, the phylum list starts empty, and "Bar" becomes a
        /// placeholder in it.
        /// </summary>
        private void RefreshDropdownDataFromCaches()
        {
            // This flag makes TrySyncModelFromHierarchyEdit ignore the selection changes caused by
            // the rebinds below.
            _updatingHierarchy = true;
            try
            {
                ConfigureTaxonDropdown(val_Kingdom, _kingdoms);
                var selectedKingdom = SelectTaxonByKeyOrName(val_Kingdom, _dropdownCache.Kingdom);

                // A placeholder parent has no catalogue children, so the child rank gets an empty
                // list instead of a parent-key search.
                var phyla = IsMissingTaxonSelection(selectedKingdom)
                    ? new List<TaxonItem>()
                    : FilterByParentKey(_phyla, selectedKingdom?.Key);
                ConfigureTaxonDropdown(val_Phylum, phyla);
                var selectedPhylum = SelectTaxonByKeyOrName(val_Phylum, _dropdownCache.Phylum);

                var classes = IsMissingTaxonSelection(selectedPhylum)
                    ? new List<TaxonItem>()
                    : FilterByParentKey(_classes, selectedPhylum?.Key);
                ConfigureTaxonDropdown(val_Class, classes);
                var selectedClass = SelectTaxonByKeyOrName(val_Class, _dropdownCache.Class);

                var orders = IsMissingTaxonSelection(selectedClass)
                    ? new List<TaxonItem>()
                    : FilterByParentKey(_orders, selectedClass?.Key);
                ConfigureTaxonDropdown(val_Order, orders);
                var selectedOrder = SelectTaxonByKeyOrName(val_Order, _dropdownCache.Order);

                var families = IsMissingTaxonSelection(selectedOrder)
                    ? new List<TaxonItem>()
                    : FilterByParentKey(_families, selectedOrder?.Key);
                ConfigureTaxonDropdown(val_Family, families);
                var selectedFamily = SelectTaxonByKeyOrName(val_Family, _dropdownCache.Family);

                var genera = IsMissingTaxonSelection(selectedFamily)
                    ? new List<TaxonItem>()
                    : FilterByParentKey(_genera, selectedFamily?.Key);
                ConfigureTaxonDropdown(val_Genus, genera);
                var selectedGenus = SelectTaxonByKeyOrName(val_Genus, _dropdownCache.Genus);

                var species = IsMissingTaxonSelection(selectedGenus)
                    ? new List<TaxonItem>()
                    : FilterByParentKey(_species, selectedGenus?.Key);
                ConfigureTaxonDropdown(val_Species, species);
                SelectTaxonByKeyOrName(val_Species, _dropdownCache.Species);

                // Enabled states and warning icons are set last, after every rank has its final
                // selection.
                UpdateChildDropdownState();
                UpdateWarningIndicators();
            }
            finally
            {
                _updatingHierarchy = false;
            }
        }

        /// <summary>
        /// Switches which set of controls is visible. In dropdown mode, the enabled state and the
        /// warnings are left to UpdateChildDropdownState and UpdateWarningIndicators. In free-text
        /// mode, every dropdown is disabled and every warning icon hidden.
        /// </summary>
        private void ApplyTaxonomyEditMode()
        {
            bool useDropdown = !_isFreeTextMode;

            val_Kingdom.Visible = useDropdown;
            val_Phylum.Visible = useDropdown;
            val_Class.Visible = useDropdown;
            val_Order.Visible = useDropdown;
            val_Family.Visible = useDropdown;
            val_Genus.Visible = useDropdown;
            val_Species.Visible = useDropdown;

            txt_Kingdom.Visible = !useDropdown;
            txt_Phylum.Visible = !useDropdown;
            txt_Class.Visible = !useDropdown;
            txt_Order.Visible = !useDropdown;
            txt_Family.Visible = !useDropdown;
            txt_Genus.Visible = !useDropdown;
            txt_Species.Visible = !useDropdown;

            txtTaxonQuickSearch.Visible = useDropdown;
            btnTaxonSearch.Visible = useDropdown;

            // Suggestions belong to the dropdown search, so they are closed when leaving it.
            if (!useDropdown)
            {
                HideSuggestions();
            }

            if (useDropdown)
            {
                UpdateChildDropdownState();
                UpdateWarningIndicators();
                return;
            }

            val_Kingdom.Enabled = false;
            val_Phylum.Enabled = false;
            val_Class.Enabled = false;
            val_Order.Enabled = false;
            val_Family.Enabled = false;
            val_Genus.Enabled = false;
            val_Species.Enabled = false;

            picWarn_Kingdom.Visible = false;
            picWarn_Phylum.Visible = false;
            picWarn_Class.Visible = false;
            picWarn_Order.Visible = false;
            picWarn_Family.Visible = false;
            picWarn_Genus.Visible = false;
            picWarn_Species.Visible = false;
        }

        /// <summary>
        /// Saves the dropdown selections as names, or null where a rank has nothing selected. A
        /// placeholder's name is saved like any other. The values are then copied into the text
        /// cache so the text boxes open with the same values.
        /// </summary>
        private void StoreDropdownCacheFromControls()
        {
            _dropdownCache.Kingdom = SelectedTaxonNameOrNull(val_Kingdom);
            _dropdownCache.Phylum = SelectedTaxonNameOrNull(val_Phylum);
            _dropdownCache.Class = SelectedTaxonNameOrNull(val_Class);
            _dropdownCache.Order = SelectedTaxonNameOrNull(val_Order);
            _dropdownCache.Family = SelectedTaxonNameOrNull(val_Family);
            _dropdownCache.Genus = SelectedTaxonNameOrNull(val_Genus);
            _dropdownCache.Species = SelectedTaxonNameOrNull(val_Species);
            StoreTextCacheFromDropdownCache();
        }

        private void StoreTextCacheFromDropdownCache()
        {
            _textCache.Kingdom = _dropdownCache.Kingdom;
            _textCache.Phylum = _dropdownCache.Phylum;
            _textCache.Class = _dropdownCache.Class;
            _textCache.Order = _dropdownCache.Order;
            _textCache.Family = _dropdownCache.Family;
            _textCache.Genus = _dropdownCache.Genus;
            _textCache.Species = _dropdownCache.Species;
        }

        /// <summary>
        /// Saves the raw box text without trimming. Blank values become null and other values are
        /// trimmed only when copied to the model or to the dropdown cache.
        /// </summary>
        private void StoreTextCacheFromControls()
        {
            _textCache.Kingdom = txt_Kingdom.Text;
            _textCache.Phylum = txt_Phylum.Text;
            _textCache.Class = txt_Class.Text;
            _textCache.Order = txt_Order.Text;
            _textCache.Family = txt_Family.Text;
            _textCache.Genus = txt_Genus.Text;
            _textCache.Species = txt_Species.Text;
        }

        /// <summary>
        /// Writes the ranks from the active mode's cache, not from the controls, so the cache must
        /// already hold the current edits. Without a model it does nothing, where
        /// EnsureScientificClassification would throw.
        /// </summary>
        private void SyncModelFromControls()
        {
            if (Model == null)
            {
                return;
            }

            var section = EnsureScientificClassification();
            // Makes sure the assignments list exists whenever the section is written.
            section.AdditionalTaxonomicAssignments ??= new List<TaxonomicAssignment>();

            // Each rank is trimmed, and blank ones are saved as null, in both branches.
            if (_isFreeTextMode)
            {
                section.Kingdom = NormalizeTaxonValueForModel(_textCache.Kingdom);
                section.Phylum = NormalizeTaxonValueForModel(_textCache.Phylum);
                section.Class = NormalizeTaxonValueForModel(_textCache.Class);
                section.Order = NormalizeTaxonValueForModel(_textCache.Order);
                section.Family = NormalizeTaxonValueForModel(_textCache.Family);
                section.Genus = NormalizeTaxonValueForModel(_textCache.Genus);
                section.Species = NormalizeTaxonValueForModel(_textCache.Species);
            }
            else
            {
                section.Kingdom = NormalizeTaxonValueForModel(_dropdownCache.Kingdom);
                section.Phylum = NormalizeTaxonValueForModel(_dropdownCache.Phylum);
                section.Class = NormalizeTaxonValueForModel(_dropdownCache.Class);
                section.Order = NormalizeTaxonValueForModel(_dropdownCache.Order);
                section.Family = NormalizeTaxonValueForModel(_dropdownCache.Family);
                section.Genus = NormalizeTaxonValueForModel(_dropdownCache.Genus);
                section.Species = NormalizeTaxonValueForModel(_dropdownCache.Species);
            }

            SyncCertaintyProperties(section);
        }

        /// <summary>
        /// Clears the certainty value of every rank that has no name in the model. Ranks that do
        /// have a name keep their certainty unchanged.
        /// </summary>
        private void ClearCertaintyForMissingRanks()
        {
            var section = GetScientificClassification();
            if (section == null)
            {
                return;
            }

            SetCertaintyFromObject(section, section.Kingdom, nameof(ScientificClassification.KingdomCertainty));
            SetCertaintyFromObject(section, section.Phylum, nameof(ScientificClassification.PhylumCertainty));
            SetCertaintyFromObject(section, section.Class, nameof(ScientificClassification.ClassCertainty));
            SetCertaintyFromObject(section, section.Order, nameof(ScientificClassification.OrderCertainty));
            SetCertaintyFromObject(section, section.Family, nameof(ScientificClassification.FamilyCertainty));
            SetCertaintyFromObject(section, section.Genus, nameof(ScientificClassification.GenusCertainty));
            SetCertaintyFromObject(section, section.Species, nameof(ScientificClassification.SpeciesCertainty));
        }

        /// <summary>
        /// Returns early when the rank has a name, so only ranks without a name have their
        /// certainty cleared.
        /// </summary>
        private static void SetCertaintyFromObject(ScientificClassification section, string? taxon, string certaintyPropertyName)
        {
            if (!string.IsNullOrWhiteSpace(taxon))
            {
                return;
            }

            SetCertaintyValue(section, certaintyPropertyName, null);
        }

        /// <summary>
        /// Sets each certainty box from the model's matching rank and certainty property. With no
        /// section at all, every rank counts as blank, so every box is cleared and disabled.
        /// </summary>
        private void RefreshCertaintyControlsFromModel()
        {
            var section = GetScientificClassification();
            // The previous _loadingUi value is restored instead of being set to false. If this
            // runs inside RefreshUiFromModel, that guard stays on until the outer refresh
            // finishes.
            bool wasLoadingUi = _loadingUi;
            _loadingUi = true;
            try
            {
                ConfigureCertaintyControlForRank(section, section?.Kingdom, nameof(ScientificClassification.KingdomCertainty), val_KingdomCertainty);
                ConfigureCertaintyControlForRank(section, section?.Phylum, nameof(ScientificClassification.PhylumCertainty), val_PhylumCertainty);
                ConfigureCertaintyControlForRank(section, section?.Class, nameof(ScientificClassification.ClassCertainty), val_ClassCertainty);
                ConfigureCertaintyControlForRank(section, section?.Order, nameof(ScientificClassification.OrderCertainty), val_OrderCertainty);
                ConfigureCertaintyControlForRank(section, section?.Family, nameof(ScientificClassification.FamilyCertainty), val_FamilyCertainty);
                ConfigureCertaintyControlForRank(section, section?.Genus, nameof(ScientificClassification.GenusCertainty), val_GenusCertainty);
                ConfigureCertaintyControlForRank(section, section?.Species, nameof(ScientificClassification.SpeciesCertainty), val_SpeciesCertainty);
            }
            finally
            {
                _loadingUi = wasLoadingUi;
            }
        }

        /// <summary>
        /// A blank rank resets the minimum to zero, clears the value and disables its box. A rank
        /// with a name enables its box and shows the stored certainty.
        /// </summary>
        private static void ConfigureCertaintyControlForRank(
            ScientificClassification? section,
            string? taxon,
            string propertyName,
            CertaintyBox numeric)
        {
            if (string.IsNullOrWhiteSpace(taxon))
            {
                // The minimum is assigned only when it differs from zero.
                if (numeric.Minimum != 0m)
                {
                    numeric.Minimum = 0m;
                }

                numeric.NullableValue = null;
                numeric.Enabled = false;
                return;
            }

            numeric.Enabled = true;
            SetNumericCertaintyFromRawValue(numeric, GetPropertyValueOrNull(section, propertyName));
        }

        /// <summary>
        /// Returns null if the object is null or has no public property with that name.
        /// </summary>
        private static object? GetPropertyValueOrNull(object? instance, string propertyName)
        {
            return instance?.GetType().GetProperty(propertyName)?.GetValue(instance);
        }

        /// <summary>
        /// Converts whatever number the property holds to decimal. For example, a double 0.75 shows
        /// as 0.75. Anything Convert.ToDecimal rejects shows as an empty box instead of throwing.
        /// </summary>
        private static void SetNumericCertaintyFromRawValue(CertaintyBox numeric, object? rawValue)
        {
            if (rawValue == null)
            {
                numeric.NullableValue = null;
                return;
            }

            try
            {
                numeric.NullableValue = Convert.ToDecimal(rawValue);
            }
            catch (Exception)
            {
                numeric.NullableValue = null;
            }
        }

        /// <summary>
        /// Writes one certainty property for each rank, pairing it with that rank's dropdown, text
        /// box and certainty box.
        /// </summary>
        private void SyncCertaintyProperties(ScientificClassification section)
        {
            SyncCertaintyProperty(section, nameof(ScientificClassification.KingdomCertainty), val_Kingdom, txt_Kingdom, val_KingdomCertainty);
            SyncCertaintyProperty(section, nameof(ScientificClassification.PhylumCertainty), val_Phylum, txt_Phylum, val_PhylumCertainty);
            SyncCertaintyProperty(section, nameof(ScientificClassification.ClassCertainty), val_Class, txt_Class, val_ClassCertainty);
            SyncCertaintyProperty(section, nameof(ScientificClassification.OrderCertainty), val_Order, txt_Order, val_OrderCertainty);
            SyncCertaintyProperty(section, nameof(ScientificClassification.FamilyCertainty), val_Family, txt_Family, val_FamilyCertainty);
            SyncCertaintyProperty(section, nameof(ScientificClassification.GenusCertainty), val_Genus, txt_Genus, val_GenusCertainty);
            SyncCertaintyProperty(section, nameof(ScientificClassification.SpeciesCertainty), val_Species, txt_Species, val_SpeciesCertainty);
        }

        /// <summary>
        /// Writes the box's certainty only when its rank has a value and the certainty box counts
        /// as enabled. Otherwise the property is set to null, so a rank left blank or locked loses
        /// its certainty.
        /// </summary>
        private void SyncCertaintyProperty(
            ScientificClassification section,
            string certaintyPropertyName,
            ComboBox dropdown,
            TextBox textbox,
            CertaintyBox numeric)
        {
            bool hasTaxonSelection;
            // In free-text mode any non-blank text counts as a value. In dropdown mode the
            // dropdown must count as enabled and have a named item selected.
            if (_isFreeTextMode)
            {
                hasTaxonSelection = !string.IsNullOrWhiteSpace(textbox.Text);
            }
            else
            {
                hasTaxonSelection = IsOwnEnabled(dropdown) && !string.IsNullOrWhiteSpace(SelectedTaxonNameOrNull(dropdown));
            }

            decimal? certainty = hasTaxonSelection && IsOwnEnabled(numeric) ? numeric.NullableValue : null;
            SetCertaintyValue(section, certaintyPropertyName, certainty);
        }

        /// <summary>
        /// Assigns a certainty by reflection. Properties that do not exist or cannot be written are
        /// skipped.
        /// </summary>
        private static void SetCertaintyValue(object section, string propertyName, decimal? value)
        {
            var prop = section.GetType().GetProperty(propertyName);
            if (prop == null || !prop.CanWrite)
            {
                return;
            }

            var targetType = Nullable.GetUnderlyingType(prop.PropertyType);
            if (value == null)
            {
                // Null is written only to reference types or Nullable<T>. A non-nullable value
                // type keeps its old value.
                if (prop.PropertyType.IsValueType == false || targetType != null)
                {
                    prop.SetValue(section, null);
                }

                return;
            }

            // The decimal is converted to the property's underlying type. For example, 0.8m
            // becomes 0.8 for a double? property, and 2.6m becomes 3 for an int. A value outside
            // the target type's range makes ChangeType throw.
            var convertedType = targetType ?? prop.PropertyType;
            var converted = Convert.ChangeType(value.Value, convertedType);
            prop.SetValue(section, converted);
        }

        /// <summary>
        /// Trims a rank value and turns blank input into null. For example, "  Felis " gives
        /// "Felis" and "   " gives null.
        /// </summary>
        private static string? NormalizeTaxonValueForModel(string? input)
        {
            return string.IsNullOrWhiteSpace(input) ? null : input.Trim();
        }

        /// <summary>
        /// Copies the dropdown cache into the text cache; the model itself is not read here.
        /// </summary>
        private void SyncCachesFromModel()
        {
            StoreTextCacheFromDropdownCache();
        }

        /// <summary>
        /// Turns typed text into the values the dropdowns look up. Names that are not in the
        /// catalogue become placeholders at the next RefreshDropdownDataFromCaches.
        /// </summary>
        private void SyncDropdownCacheFromTextCache()
        {
            _dropdownCache.Kingdom = NormalizeTaxonValueForModel(_textCache.Kingdom);
            _dropdownCache.Phylum = NormalizeTaxonValueForModel(_textCache.Phylum);
            _dropdownCache.Class = NormalizeTaxonValueForModel(_textCache.Class);
            _dropdownCache.Order = NormalizeTaxonValueForModel(_textCache.Order);
            _dropdownCache.Family = NormalizeTaxonValueForModel(_textCache.Family);
            _dropdownCache.Genus = NormalizeTaxonValueForModel(_textCache.Genus);
            _dropdownCache.Species = NormalizeTaxonValueForModel(_textCache.Species);
        }

        /// <summary>
        /// Handles the free-text checkbox. It does nothing while the code itself is loading the UI.
        /// </summary>
        private void FreeTextModeChanged(object? sender, EventArgs e)
        {
            if (_loadingUi)
            {
                return;
            }

            EnsureControlCaches();

            // _isFreeTextMode still holds the old mode here, so this saves the controls that were
            // visible before the switch.
            if (_isFreeTextMode)
            {
                StoreTextCacheFromControls();
            }
            else
            {
                StoreDropdownCacheFromControls();
            }

            // The new mode is taken only after the old mode's values are saved. Moving this line
            // earlier would save from the hidden controls instead.
            _isFreeTextMode = chk_FreeTextMode.Checked;

            // Copies the saved values into the cache of the mode being entered, so both modes
            // start from the same names.
            if (_isFreeTextMode)
            {
                SyncCachesFromModel();
            }
            else
            {
                SyncDropdownCacheFromTextCache();
            }

            // After the redraw, the model is written from the new mode's cache, and the change is
            // passed to Generic_TextBox_TextChanged.
            ApplyTaxonomyEditMode();
            RefreshUiFromModel();
            SyncModelFromControls();
            Generic_TextBox_TextChanged(this, EventArgs.Empty);
        }

        /// <summary>
        /// Handles typing in the free-text boxes. It works only in free-text mode and outside
        /// programmatic loads; it saves the text, updates the certainty states and writes the
        /// model.
        /// </summary>
        private void TaxonFreeTextChanged()
        {
            if (_loadingUi || !_isFreeTextMode)
            {
                return;
            }

            StoreTextCacheFromControls();
            RefreshAllCertaintyStates();
            SyncModelFromControls();
            Generic_TextBox_TextChanged(this, EventArgs.Empty);
        }

        /// <summary>
        /// Maps each rank dropdown to its free-text box and returns null for any other combo box.
        /// </summary>
        private TextBox? GetFreeTextControlForDropdown(ComboBox combo)
        {
            if (ReferenceEquals(combo, val_Kingdom)) return txt_Kingdom;
            if (ReferenceEquals(combo, val_Phylum)) return txt_Phylum;
            if (ReferenceEquals(combo, val_Class)) return txt_Class;
            if (ReferenceEquals(combo, val_Order)) return txt_Order;
            if (ReferenceEquals(combo, val_Family)) return txt_Family;
            if (ReferenceEquals(combo, val_Genus)) return txt_Genus;
            if (ReferenceEquals(combo, val_Species)) return txt_Species;
            return null;
        }

        private void UpdateChildDropdownState()
        {
            // A read-only collection keeps the dropdowns locked as CollectionReadOnlyUi left them.
            if (_isFreeTextMode || IsCollectionReadOnly)
            {
                val_Kingdom.Enabled = false;
                val_Phylum.Enabled = false;
                val_Class.Enabled = false;
                val_Order.Enabled = false;
                val_Family.Enabled = false;
                val_Genus.Enabled = false;
                val_Species.Enabled = false;
                return;
            }

            // Kingdom is always enabled. Each lower rank is enabled only when the rank above has
            // any item selected, placeholders included. For example, a selected kingdom with no
            // phylum enables Phylum but disables Class and every rank below it.
            val_Kingdom.Enabled = true;
            val_Phylum.Enabled = SelectedTaxonOrNull(val_Kingdom) != null;
            val_Class.Enabled = SelectedTaxonOrNull(val_Phylum) != null;
            val_Order.Enabled = SelectedTaxonOrNull(val_Class) != null;
            val_Family.Enabled = SelectedTaxonOrNull(val_Order) != null;
            val_Genus.Enabled = SelectedTaxonOrNull(val_Family) != null;
            val_Species.Enabled = SelectedTaxonOrNull(val_Genus) != null;
        }
    }
}
