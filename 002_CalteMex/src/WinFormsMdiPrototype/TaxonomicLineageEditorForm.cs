/*
 * Modal dialog for editing extra taxonomic ranks and clades through an embedded assignments
 * editor. The editor is filled from a normalized taxonomy document. Validated results are
 * published through Assignments and the Applied event. Apply keeps the dialog open and OK applies
 * and closes. A close with DialogResult.OK that has not applied yet applies first, and a
 * validation failure cancels the close. Read-only mode disables Apply, hides Cancel and turns OK
 * into a plain Close.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using CalteMex.Entities;
using CalteMex.Help.WinForms;
using CalteMex.UI;

namespace WinFormsMdiPrototype;

public sealed class TaxonomicLineageEditorForm : Form
{
    /// <summary>
    /// Raised after Assignments is updated, once for each successful apply, so it can fire several
    /// times per dialog.
    /// </summary>
    public event EventHandler? Applied;

    private readonly AdditionalTaxonomicAssignmentsControl _editor = new();
    private readonly Label _instruction = new()
    {
        Dock = DockStyle.Top,
        Height = 56,
        Padding = new Padding(12, 10, 12, 6),
        Text = "Record intermediate formal ranks such as Superfamily or Subfamily, or add named clades and informal groups. The seven primary ranks remain in the main Scientific Classification section."
    };
    private readonly Button _applyButton = new()
    {
        Text = "Apply",
        AutoSize = true
    };
    private readonly Button _cancelButton = new()
    {
        Text = "Cancel",
        AutoSize = true,
        DialogResult = DialogResult.Cancel
    };
    private readonly Button _okButton = new()
    {
        Text = "OK",
        AutoSize = true
    };
    private readonly Button _helpButton = new()
    {
        Text = "?",
        AutoSize = true
    };
    private readonly bool _readOnly;
    /// <summary>
    /// Set by the first successful apply and never reset, so OnFormClosing's fallback apply runs
    /// only while nothing has been applied.
    /// </summary>
    private bool _applied;

    /// <summary>
    /// Stays empty until an apply succeeds. In read-only mode it stays empty.
    /// </summary>
    public IReadOnlyList<TaxonomicAssignment> Assignments { get; private set; } = Array.Empty<TaxonomicAssignment>();

    public TaxonomicLineageEditorForm(
        IEnumerable<TaxonomicAssignment> assignments,
        UnifiedTaxonomyDocument taxonomyDocument,
        IEnumerable<TaxonItem> suggestedLineage,
        bool readOnly)
    {
        _readOnly = readOnly;
        // A null document is replaced by an empty one. It is normalized before rank definitions
        // and taxa are read from it.
        taxonomyDocument ??= new UnifiedTaxonomyDocument();
        taxonomyDocument.Normalize();

        Text = readOnly
            ? "CalteMex — Additional taxonomic ranks and clades (read-only)"
            : "CalteMex — Additional taxonomic ranks and clades";
        StartPosition = FormStartPosition.CenterParent;
        MinimumSize = new Size(820, 500);
        ClientSize = new Size(980, 610);
        AutoScaleMode = AutoScaleMode.Dpi;

        BuildLayout();

        _editor.SetData(
            assignments,
            taxonomyDocument.GetRankDefinitions(),
            taxonomyDocument.GetAllTaxa(),
            suggestedLineage,
            readOnly);

        _applyButton.Enabled = !readOnly;
        _okButton.Text = readOnly ? "Close" : "OK";
        _cancelButton.Visible = !readOnly;

        _applyButton.Click += Apply;
        _okButton.Click += (_, _) =>
        {
            // Read-only closes without validating or applying.
            if (_readOnly)
            {
                DialogResult = DialogResult.OK;
                Close();
                return;
            }

            ApplyAndMaybeClose(true);
        };
        _helpButton.Click += ShowHelp;

        HtmlHelpService.SetContext(this, HelpContextIds.AdditionalTaxonomicRanksAndClades);
        HtmlHelpService.SetContext(_editor, HelpContextIds.AdditionalTaxonomicRanksAndClades);
        CollectionReadOnlyUi.MarkViewOnly(_helpButton);

        AcceptButton = _okButton;
        CancelButton = _cancelButton;
    }

    private void BuildLayout()
    {
        // Right-to-left flow places the first added control rightmost: OK, then Cancel, Apply and
        // Help on the left.
        var footer = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            Height = 52,
            Padding = new Padding(8),
            FlowDirection = FlowDirection.RightToLeft,
            WrapContents = false
        };
        footer.Controls.Add(_okButton);
        footer.Controls.Add(_cancelButton);
        footer.Controls.Add(_applyButton);
        footer.Controls.Add(_helpButton);

        Controls.Add(_editor);
        Controls.Add(_instruction);
        Controls.Add(footer);
    }

    private void ApplyAndMaybeClose(bool closeDialog)
    {
        // On failure only a warning is shown. Assignments, _applied and the dialog stay as they
        // were.
        if (!_editor.ValidateAssignments(out var message))
        {
            MessageBox.Show(message, "Additional taxonomy validation", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        Assignments = _editor.GetAssignments();
        _applied = true;
        Applied?.Invoke(this, EventArgs.Empty);

        if (!closeDialog)
        {
            return;
        }

        // _applied is already true here, so the OnFormClosing triggered by Close does not apply a
        // second time.
        DialogResult = DialogResult.OK;
        Close();
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // This catches a DialogResult.OK set on another path without an apply. If validation
        // fails, the close is cancelled so the edits are not lost.
        if (!_readOnly && DialogResult == DialogResult.OK && !_applied)
        {
            ApplyAndMaybeClose(false);
            if (!_applied)
            {
                e.Cancel = true;
                return;
            }
        }

        base.OnFormClosing(e);
    }

    private void Apply(object? sender, EventArgs e)
    {
        ApplyAndMaybeClose(false);
    }

    private void ShowHelp(object? sender, EventArgs e)
    {
        HtmlHelpService.ShowContext(this, HelpContextIds.AdditionalTaxonomicRanksAndClades);
    }
}
