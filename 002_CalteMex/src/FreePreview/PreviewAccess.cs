using CalteMex.Licensing;

namespace FreePreview;

/// <summary>
/// FREE screenshot previews of paid features. A preview only shows images shipped with the
/// program; it never opens the feature itself or lifts its edition check.
/// </summary>
internal static class PreviewAccess
{
    /// <summary>The edition grants only a read-only preview of the feature.</summary>
    public static bool IsPreviewOnly(CalteMexFeature feature) =>
        FeatureManager.GetAccess(feature) == FeatureAccess.PreviewOnly;

    /// <summary>The feature is not available in this edition and screenshots of it ship here.</summary>
    public static bool CanPreview(CalteMexFeature feature) =>
        !FeatureManager.IsAvailable(feature) && PreviewAssets.HasPreviewFiles(feature);

    public static bool IsPreviewable(CalteMexFeature feature) => CanPreview(feature);

    /// <summary>Shows the screenshots; false when there are none to show.</summary>
    public static bool ShowPreview(IWin32Window owner, CalteMexFeature feature)
    {
        if (!CanPreview(feature))
            return false;

        IReadOnlyList<string> files = PreviewAssets.GetPreviewFiles(feature);
        if (files.Count == 0)
            return false;

        FeatureDefinition definition = FeatureCatalog.Get(feature);
        using var form = new Form
        {
            Text = definition.DisplayName + " — FREE preview",
            StartPosition = FormStartPosition.CenterParent,
            Size = new Size(1000, 720),
            MinimizeBox = false
        };
        var picture = new PictureBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom };
        var caption = new Label
        {
            Dock = DockStyle.Top,
            Height = 44,
            Padding = new Padding(8),
            Text = definition.Description + " Requires " + FeatureManager.GetEditionDisplayName(definition.RequiredEdition) + "."
        };
        var previous = new Button { Text = "< Previous", Dock = DockStyle.Left, Width = 110 };
        var next = new Button { Text = "Next >", Dock = DockStyle.Right, Width = 110 };
        var position = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter };
        var bar = new Panel { Dock = DockStyle.Bottom, Height = 34 };
        bar.Controls.Add(position);
        bar.Controls.Add(previous);
        bar.Controls.Add(next);

        int index = 0;
        void ShowImage()
        {
            picture.Image?.Dispose();
            picture.Image = null;
            try
            {
                using var image = Image.FromFile(files[index]);
                picture.Image = new Bitmap(image);
            }
            catch (Exception ex) when (ex is IOException or OutOfMemoryException or ArgumentException)
            {
            }

            position.Text = $"{index + 1} / {files.Count}  {Path.GetFileNameWithoutExtension(files[index])}";
            previous.Enabled = index > 0;
            next.Enabled = index < files.Count - 1;
        }

        previous.Click += (_, _) => { index--; ShowImage(); };
        next.Click += (_, _) => { index++; ShowImage(); };
        form.FormClosed += (_, _) => picture.Image?.Dispose();
        form.Controls.Add(picture);
        form.Controls.Add(caption);
        form.Controls.Add(bar);
        ShowImage();
        form.ShowDialog(owner);
        return true;
    }
}
