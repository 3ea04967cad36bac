/*
 * Collects a PBDB query in four text fields. BuildAsync turns the base taxon into a folder name
 * under TaxonKeys, builds the query with that output folder and an SQLite path inside it, and
 * awaits TaxonomyImporter while its progress lines append to the log. Open folder is enabled only
 * after a successful build and opens the last output folder through the shell.
 */
namespace App.Dialogs;

/// <summary>
/// Taxon Key Builder (PBDB): downloads the occurrences matching a base taxon and optional interval,
/// stratigraphy and region from the Paleobiology Database, builds their taxonomy and writes the
/// tree and flat taxon reports into a folder under the collection's taxonomy folder.
/// </summary>
internal sealed class TaxonKeyBuilderForm : Form
{
    /// <summary>
    /// Parent of the TaxonKeys folder that each build writes into.
    /// </summary>
    private readonly string _taxonomyFolder;
    private readonly TextBox _baseName = new() { Width = 260 };
    private readonly TextBox _interval = new() { Width = 260 };
    private readonly TextBox _stratigraphy = new() { Width = 260 };
    private readonly TextBox _country = new() { Width = 80 };
    private readonly TextBox _log = new() { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Font = new Font(FontFamily.GenericMonospace, 9f) };
    private readonly Button _build = new() { Text = "Build keys", AutoSize = true };
    private readonly Button _openFolder = new() { Text = "Open folder", AutoSize = true, Enabled = false };
    /// <summary>
    /// Set at the start of every build, before the import succeeds, which is why the Open folder
    /// handler checks that the folder exists.
    /// </summary>
    private string? _outputFolder;

    public TaxonKeyBuilderForm(string taxonomyFolder)
    {
        _taxonomyFolder = taxonomyFolder;
        Text = "Taxon Key Builder (PBDB)";
        StartPosition = FormStartPosition.CenterParent;
        Size = new Size(820, 620);
        MinimumSize = new Size(640, 420);

        var fields = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2, Padding = new Padding(8) };
        AddField(fields, "Base taxon (e.g. Trilobita)", _baseName);
        AddField(fields, "Interval (e.g. Cambrian)", _interval);
        AddField(fields, "Stratigraphic name", _stratigraphy);
        AddField(fields, "Country/continent code", _country);

        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 44, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8) };
        var close = new Button { Text = "Close", AutoSize = true };
        close.Click += (_, _) => Close();
        // With right-to-left flow, Close sits at the right edge, followed by Open folder, with
        // Build keys leftmost.
        buttons.Controls.AddRange(new Control[] { close, _openFolder, _build });

        // Import failures are caught inside BuildAsync, so they are reported in the log and a
        // message box rather than thrown from this async handler.
        _build.Click += async (_, _) => await BuildAsync();
        _openFolder.Click += (_, _) =>
        {
            if (_outputFolder != null && Directory.Exists(_outputFolder))
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = _outputFolder, UseShellExecute = true });
        };

        // The Fill control is added first; WinForms docks later-added controls first, so the top
        // and bottom panels take their edges and the log fills what remains.
        Controls.Add(_log);
        Controls.Add(fields);
        Controls.Add(buttons);
        // Enter in any field starts a build.
        AcceptButton = _build;
    }

    private static void AddField(TableLayoutPanel panel, string label, Control field)
    {
        panel.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(3, 7, 12, 3) });
        panel.Controls.Add(field);
    }

    private async Task BuildAsync()
    {
        string baseName = _baseName.Text.Trim();
        if (baseName.Length == 0)
        {
            MessageBox.Show(this, "Enter the base taxon to build keys for.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // Each character that is invalid in a file name becomes an underscore; for example
        // "Trilobita/Agnostida" becomes "Trilobita_Agnostida".
        string folderName = string.Concat(baseName.Select(ch => Path.GetInvalidFileNameChars().Contains(ch) ? '_' : ch));
        _outputFolder = Path.Combine(_taxonomyFolder, "TaxonKeys", folderName);
        var query = new PbdbQuery
        {
            BaseName = baseName,
            Interval = _interval.Text.Trim(),
            StratigraphicName = _stratigraphy.Text.Trim(),
            CountryOrContinentCode = _country.Text.Trim(),
            OutputFolder = _outputFolder,
            SqlitePath = Path.Combine(_outputFolder, folderName + ".sqlite")
        };

        // Disabling both buttons stops a second build from starting while one is still running.
        _build.Enabled = false;
        _openFolder.Enabled = false;
        _log.Clear();
        UseWaitCursor = true;
        try
        {
            // Progress created on the UI thread posts each line back to that thread, so the
            // importer can report from other threads and AppendText stays on the UI thread.
            var progress = new Progress<string>(line => _log.AppendText(line + Environment.NewLine));
            await TaxonomyImporter.ImportAsync(query, progress);
            _log.AppendText(Environment.NewLine + "Taxon keys written to " + _outputFolder + Environment.NewLine);
            _openFolder.Enabled = true;
        }
        catch (Exception ex)
        {
            _log.AppendText(Environment.NewLine + "ERROR: " + ex.Message + Environment.NewLine);
            MessageBox.Show(this, "The taxon keys could not be built." + Environment.NewLine + Environment.NewLine + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            UseWaitCursor = false;
            // The form may have been closed during the await, so Build is re-enabled only while it
            // still exists; after a failure, Open folder stays disabled.
            if (!IsDisposed)
                _build.Enabled = true;
        }
    }
}
