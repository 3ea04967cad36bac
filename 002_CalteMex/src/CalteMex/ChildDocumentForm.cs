/*
 * Hosts a plain multiline JSON text editor for one collection document and tracks whether its text
 * differs from what was last loaded or saved. SetText loads text without marking it dirty; any
 * later edit sets the unsaved flag through TextChanged. On closing, a Yes/No/Cancel prompt routes
 * to the same save and discard methods that the collection-switch interfaces call. Saving writes
 * to LoadedPath through CollectionMutationGuard and RecordVersionService, and a read-only
 * collection blocks any save of pending edits.
 */
using System.ComponentModel;

using CalteMex.Backup;
using CalteMex.Collections;
using CalteMex.Licensing;
using CalteMex.UI;

namespace CalteMex;

public class ChildDocumentForm : Form, ICollectionSwitchAwareDocument, ICollectionReadOnlyAwareDocument
{
    /// <summary>
    /// Hidden from designer serialization, so the designer never writes the path into generated
    /// code.
    /// </summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public string? LoadedPath { get; set; }

    public string? CollectionDocumentPath => LoadedPath;

    public bool HasUnsavedChanges => _hasUnsavedChanges;

    public bool IsCollectionReadOnly => _isCollectionReadOnly;

    private readonly TextBox _editor;
    private readonly CollectionReadOnlyBanner _readOnlyBanner;

    /// <summary>
    /// True only while SetText assigns the editor text, so that TextChanged does not count a
    /// programmatic load as a user edit.
    /// </summary>
    private bool _isLoadingText;
    private bool _hasUnsavedChanges;
    /// <summary>
    /// Set once the user chose to discard, which makes the closing handler skip its prompt; any new
    /// edit or a read-only switch clears it.
    /// </summary>
    private bool _discardPendingChangesOnClose;
    private bool _isCollectionReadOnly;

    public ChildDocumentForm()
    {
        Width = 700;
        Height = 500;

        _readOnlyBanner = new CollectionReadOnlyBanner();

        _editor = new TextBox
        {
            Multiline = true,
            Dock = DockStyle.Fill,
            ScrollBars = ScrollBars.Both,
            WordWrap = false,
            Font = new Font("Consolas", 10),
            AcceptsTab = true
        };

        // Any user edit marks the document dirty and cancels an earlier discard decision, so the
        // next close asks again.
        _editor.TextChanged += (_, _) =>
        {
            if (!_isLoadingText)
            {
                _hasUnsavedChanges = true;
                _discardPendingChangesOnClose = false;
            }
        };

        FormClosing += (_, e) =>
        {
            // A clean document, or one whose changes were already discarded, closes with no
            // prompt.
            if (_discardPendingChangesOnClose || !_hasUnsavedChanges)
            {
                return;
            }

            DialogResult result = MessageBox.Show(
                this,
                "This JSON document has unsaved changes.\n\nDo you want to save them before closing?",
                "Unsaved changes",
                MessageBoxButtons.YesNoCancel,
                MessageBoxIcon.Warning);

            if (result == DialogResult.Cancel)
            {
                e.Cancel = true;
                return;
            }

            // The save method shows its own error or read-only message; a failed save cancels the
            // close so the edits stay in the editor.
            if (result == DialogResult.Yes && !TrySavePendingChangesForCollectionSwitch())
            {
                e.Cancel = true;
                return;
            }

            // Choosing No clears the unsaved flag through the discard path and lets the close go
            // ahead.
            if (result == DialogResult.No)
            {
                DiscardPendingChangesForCollectionSwitch();
            }
        };

        Controls.Add(_editor);
        Controls.Add(_readOnlyBanner);
        // Keeps the banner above the editor in z-order.
        _readOnlyBanner.BringToFront();
    }

    /// <summary>
    /// Both flags are reset inside the try, and the finally always clears the loading guard, so an
    /// exception from the assignment cannot leave later edits untracked.
    /// </summary>
    public void SetText(string text)
    {
        _isLoadingText = true;

        try
        {
            _editor.Text = text;
            _hasUnsavedChanges = false;
            _discardPendingChangesOnClose = false;
        }
        finally
        {
            _isLoadingText = false;
        }
    }

    public string GetText()
    {
        return _editor.Text;
    }


    /// <summary>
    /// Switches the editor and the banner together; going read-only cancels any earlier discard
    /// decision.
    /// </summary>
    public void SetCollectionReadOnly(bool isReadOnly)
    {
        _isCollectionReadOnly = isReadOnly;
        CollectionReadOnlyUi.Apply(_editor, isReadOnly);
        _readOnlyBanner.SetReadOnlyState(isReadOnly, "Read-only collection — JSON text can be selected and copied but not modified.");

        if (isReadOnly)
        {
            _discardPendingChangesOnClose = false;
        }
    }

    /// <summary>
    /// Returns true when nothing is pending or the write succeeds; returns false after showing a
    /// message when the collection is read-only with edits pending or when the save fails.
    /// </summary>
    public bool TrySavePendingChangesForCollectionSwitch()
    {
        if (_isCollectionReadOnly)
        {
            if (!_hasUnsavedChanges)
            {
                return true;
            }

            MessageBox.Show(
                this,
                "This JSON document belongs to a read-only or unavailable collection. Reconnect the collection or discard the changes before closing.",
                "Read-only collection",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);

            return false;
        }

        if (!_hasUnsavedChanges)
        {
            return true;
        }

        try
        {
            // A missing path or folder throws into the catch below, so the user sees it as a save
            // error and the method returns false.
            if (string.IsNullOrWhiteSpace(LoadedPath))
            {
                throw new InvalidOperationException("No JSON file path is associated with this document.");
            }

            string path = Path.GetFullPath(LoadedPath);
            string? directoryPath = Path.GetDirectoryName(path);

            if (string.IsNullOrWhiteSpace(directoryPath) || !Directory.Exists(directoryPath))
            {
                throw new DirectoryNotFoundException("The document folder does not exist: " + directoryPath);
            }

            // If the guard or the write throws, the catch reports it and the unsaved flag stays
            // set, so the edits are not lost.
            CollectionMutationGuard.Demand("save a JSON document");
            RecordVersionService.WriteJsonText(path, _editor.Text, "JSON text editor save");

            _hasUnsavedChanges = false;
            _discardPendingChangesOnClose = false;
            return true;
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                this,
                "The JSON document could not be saved.\n\n" + ex.Message,
                "Save JSON document",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);

            return false;
        }
    }

    /// <summary>
    /// Changes only the flags; the editor still shows the edited text until SetText is called or
    /// the form closes.
    /// </summary>
    public void DiscardPendingChangesForCollectionSwitch()
    {
        _discardPendingChangesOnClose = true;
        _hasUnsavedChanges = false;
    }

}
