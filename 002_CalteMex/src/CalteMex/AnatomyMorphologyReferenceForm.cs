namespace CalteMex;

/// <summary>
/// A modeless viewer for the anatomy and morphology reference image of a specimen's taxon. The
/// image fits the window; the file is read into memory so it is not kept locked.
/// </summary>
internal sealed class AnatomyMorphologyReferenceForm : Form
{
    private readonly PictureBox _picture = new() { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.White };

    public AnatomyMorphologyReferenceForm(string imagePath, string displayTitle)
    {
        Text = "Anatomy and morphology — " + displayTitle;
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false;
        Size = new Size(900, 700);
        MinimumSize = new Size(400, 300);

        using (var stream = new MemoryStream(File.ReadAllBytes(imagePath)))
        using (Image image = Image.FromStream(stream))
            _picture.Image = new Bitmap(image);

        var caption = new Label { Dock = DockStyle.Bottom, Height = 24, Text = imagePath, AutoEllipsis = true, ForeColor = SystemColors.GrayText };
        Controls.Add(_picture);
        Controls.Add(caption);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
            _picture.Image?.Dispose();
        base.Dispose(disposing);
    }
}
