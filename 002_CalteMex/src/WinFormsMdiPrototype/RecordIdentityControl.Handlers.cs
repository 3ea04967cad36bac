/*
 * Commits the dropdown, geology and taxonomy profile choices into the record's identity section
 * and pushes them to the other editors on the same form. Each handler gets the section through
 * GetOrCreateSection and returns early unless IsFossilSiteEditor reports a site host, so these
 * handlers write profile values only for site editors. Handlers also return while
 * _loadingProfileValues is set, and the taxonomy handler also returns while _refreshingIdentityUi
 * is set, so combo refills made in code are not treated as edits. After a geology-related change
 * the resolver cache is cleared and geology-dependent editors receive the model again. After a
 * taxonomy change, the first ScientificClassificationControl found rereads its profile.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Text.Json;
using System.Windows.Forms;
using CalteMex.Controls;
using CalteMex.Entities;
using CalteMex.Collections;
using CalteMex.ProfileSupport;
using CalteMex.Distribution;

namespace WinFormsMdiPrototype
{
    public partial class RecordIdentityControl
    {
        #region Validation and commit

        /// <summary>
        /// Runs when the geology combo loses focus. Setting e.Cancel keeps focus in the combo, so
        /// the user cannot leave it blank or pointing at a profile the resolver cannot locate.
        /// Editors that are not site editors skip the check entirely.
        /// </summary>
        private void GeologyProfile_Validating(object sender, CancelEventArgs e)
        {
            RecordIdentity section = GetOrCreateSection();
            if (section == null) return;
            if (!IsFossilSiteEditor(section)) return;

            // Null text counts as empty, and surrounding whitespace is dropped, so " Basin " and
            // "Basin" store the same name.
            string profileName = (val_GeologyProfile.Text ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(profileName))
            {
                MessageBox.Show(
                    FindForm(),
                    "A geology profile is required for a site record.",
                    "Geology profile",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                e.Cancel = true;
                return;
            }

            // Existence is checked through the resolver, not the combo list, because the list may
            // hold a stored name that has no file behind it.
            if (GeologyProfileResolver.ResolveGeologyProfileFile(profileName) == null)
            {
                MessageBox.Show(
                    FindForm(),
                    "The geology profile '" + profileName + "' could not be found." + Environment.NewLine + Environment.NewLine +
                    "Create or repair it from Tools > Geological information manager.",
                    "Geology profile",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                e.Cancel = true;
                return;
            }

            // The value is committed only after both checks pass. The cache is cleared afterwards
            // so later lookups resolve the newly chosen profile instead of a cached result.
            section.GeologyProfile = profileName;
            GeologyProfileResolver.ClearCache();
            if (Model != null)
            {
                // Normalization runs on the whole record before the dependent editors reload from
                // it.
                GeologyWorkflowService.NormalizeRecord(Model);
            }

            RefreshEnclosingGeologyProfileDependentControls();
        }

        /// <summary>
        /// Shared by the dropdown and geology combos; the sender decides which section property is
        /// written. Blank text stores null rather than an empty string.
        /// </summary>
        private void ProfileCombo_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (_loadingProfileValues) return;

            RecordIdentity section = GetOrCreateSection();
            if (section == null) return;
            if (!IsFossilSiteEditor(section)) return;

            if (ReferenceEquals(sender, val_GeologyProfile))
            {
                section.GeologyProfile = string.IsNullOrWhiteSpace(val_GeologyProfile.Text)
                    ? null
                    : val_GeologyProfile.Text.Trim();

                GeologyProfileResolver.ClearCache();
            }
            else
            {
                section.DropdownProfile = string.IsNullOrWhiteSpace(val_DropdownProfile.Text)
                    ? null
                    : val_DropdownProfile.Text.Trim();

                // With no explicit geology profile, GetEffectiveGeologyProfileName falls back to
                // the dropdown profile. A dropdown change can therefore change the effective
                // geology, so the cache is cleared here too.
                if (string.IsNullOrWhiteSpace(section.GeologyProfile))
                {
                    GeologyProfileResolver.ClearCache();
                }
            }

            RefreshEnclosingGeologyProfileDependentControls();
            // Runs the shared text-change handler only after the section already holds the new
            // value.
            Generic_TextBox_TextChanged(sender, e);
        }

        /// <summary>
        /// Walks every descendant of the host form and hands the current model to each
        /// geology-dependent editor type, so they rebuild against the new profile. Unlike the
        /// taxonomy refresh, it continues past the first match. It does nothing without a model or
        /// a host form.
        /// </summary>
        private void RefreshEnclosingGeologyProfileDependentControls()
        {
            if (Model == null) return;

            Control hostForm = FindForm();
            if (hostForm == null) return;

            foreach (Control control in EnumerateControlsRecursive(hostForm))
            {
                if (control is LithostratigraphicControl lithostratigraphicControl)
                {
                    lithostratigraphicControl.SetModel(Model);
                }
                else if (control is GeologicalAgeControl geologicalAgeControl)
                {
                    geologicalAgeControl.SetModel(Model);
                }
                else if (control is ObservedLithologyControl observedLithologyControl)
                {
                    observedLithologyControl.SetModel(Model);
                }
                else if (control is ProvenanceControl provenanceControl)
                {
                    provenanceControl.SetModel(Model);
                }
                else if (control is MatrixDescription2Control matrixDescription2Control)
                {
                    matrixDescription2Control.SetModel(Model);
                }
            }
        }

        private void TaxonomyProfile_SelectedIndexChanged(object sender, EventArgs e)
        {
            // _refreshingIdentityUi is checked as well because RefreshEditorUiFromModel reselects
            // the taxonomy item, and that raises this event.
            if (_loadingProfileValues || _refreshingIdentityUi)
            {
                return;
            }

            RecordIdentity section = GetOrCreateSection();
            if (section == null) return;
            if (!IsFossilSiteEditor(section)) return;

            // A null path means the blank first item was chosen; that clears the profile without
            // any file validation.
            string selectedPath = GetSelectedTaxonomyPath();
            if (!string.IsNullOrWhiteSpace(selectedPath) &&
                !TryValidateTaxonomyFileForEditor(selectedPath, out string validationError))
            {
                MessageBox.Show(
                    FindForm(),
                    validationError ?? "The selected file is not a valid unified CalteMex taxonomy JSON file.",
                    _runtimeSettings.InvalidTaxonomyFileTitle,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);

                // Reverting the selection raises SelectedIndexChanged again, and the raised flag
                // makes that reentrant call return at once. The earlier flag value is restored
                // rather than forced to false.
                bool previousLoadingState = _loadingProfileValues;
                _loadingProfileValues = true;
                try
                {
                    SelectTaxonomyProfileValue(_lastValidTaxonomyPath);
                }
                finally
                {
                    _loadingProfileValues = previousLoadingState;
                }

                return;
            }

            // The record and the revert target are updated together, so a later rejected file
            // falls back to this selection.
            section.TaxonomyProfile = selectedPath;
            _lastValidTaxonomyPath = selectedPath;
            SetToolTipControl(components, val_TaxonomyProfile, selectedPath ?? string.Empty);

            Generic_TextBox_TextChanged(sender, e);
            RefreshEnclosingScientificClassificationProfileState();
        }

        /// <summary>
        /// Uses Parent when the control is not yet on a form. Stops after the first
        /// ScientificClassificationControl in depth-first order.
        /// </summary>
        private void RefreshEnclosingScientificClassificationProfileState()
        {
            Control hostForm = FindForm() ?? Parent;
            if (hostForm == null) return;

            foreach (Control control in EnumerateControlsRecursive(hostForm))
            {
                if (control is ScientificClassificationControl scientificClassificationControl)
                {
                    scientificClassificationControl.RefreshTaxonomyProfileFromModel();
                    return;
                }
            }
        }

        #endregion Validation and commit
    }
}
