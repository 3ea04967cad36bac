/*
 * Lets the user pick the first unused position on a label sheet from a grid of 80 numbered
 * buttons. The chosen position is stored as a zero-based index in SelectedIndex, and the form then
 * closes with DialogResult.OK. The constructor builds the grid and sets the Avery printing help
 * context on both the form and a "?" button, whose click opens that help topic.
 */
using CalteMex.Help.WinForms;

namespace CalteMex;
public class Form2 : Form
{
    private FlowLayoutPanel panelGrille = null!;
    private System.ComponentModel.IContainer? components = null;

    public Form2()
    {
        InitializeComponent();

        Text = "Choose first unused Avery label";

        KeyPreview = true;
        HtmlHelpService.SetContext(this, HelpContextIds.PrintingAvery5267Labels);

        // Label position grid
        SetupGrid();

        // Help button.
        var helpButton = new Button
        {
            Text = "?",
            Width = 42,
            Height = 28,
            Location = new Point(10, 12),
            TabStop = false,
            AccessibleName = "Avery start position help"
        };

        helpButton.Click += (_, _) => HtmlHelpService.ShowContext(this, HelpContextIds.PrintingAvery5267Labels);
        HtmlHelpService.SetContext(helpButton, HelpContextIds.PrintingAvery5267Labels);
        Controls.Add(helpButton);
    }

    /// <summary>
    /// Stays 0 when the form is closed without a click, so its value means something only when the
    /// dialog returned OK.
    /// </summary>
    public int SelectedIndex { get; private set; }

    private void SetupGrid()
    {
        panelGrille = new FlowLayoutPanel
        {
            Name = "panelGrille",
            Size = new Size(410, 490),
            Location = new Point(10, 50),
            AutoScroll = true,
            FlowDirection = FlowDirection.LeftToRight,
            BorderStyle = BorderStyle.FixedSingle
        };
        Controls.Add(panelGrille);

        PopulaterBoutons();
    }

    private void PopulaterBoutons()
    {
        panelGrille.Controls.Clear();

        int nb = 80; // 20 rangées × 4 colonnes
        int cols = 4;
        int largeur = 80;
        int hauteur = 25;

        for (int i = 0; i < nb; i++)
        {
            var btn = new Button();
            btn.Size = new Size(largeur, hauteur);
            btn.Text = (i + 1).ToString();
            // Tag holds the zero-based index, while Text shows the 1-based number; the button
            // labelled "1" yields SelectedIndex 0.
            btn.Tag = i;
            btn.FlatStyle = FlatStyle.Flat;
            btn.Margin = new Padding(2);

            int x = (i % cols) * (largeur + 5);
            int y = (i / cols) * (hauteur + 5);
            btn.Location = new Point(x, y);

            // Clears the highlight from every grid button, colours the clicked one, records its
            // index, then waits 150 ms before closing with OK so the highlight stays visible for a
            // moment.
            btn.Click += async (s, e) =>
            {
                var clicked = s as Button;
                if (clicked == null) return;
                foreach (Control c in panelGrille.Controls)
                {
                    c.BackColor = SystemColors.Control;
                }

                clicked.BackColor = Color.SkyBlue;
                SelectedIndex = (int)clicked.Tag!;

                // Petit délai pour laisser l’utilisateur voir la couleur
                await Task.Delay(150);

                this.DialogResult = DialogResult.OK;
                this.Close();
            };

            panelGrille.Controls.Add(btn);
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && (components != null))
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        SuspendLayout();
        AutoScaleDimensions = new SizeF(7F, 15F);
        AutoScaleMode = AutoScaleMode.Font;
        ClientSize = new Size(435, 551);
        Name = "Form2";
        Text = "Form2";
        ResumeLayout(false);
    }
}
