/*
 * Declares an empty 800×450 form whose only logic disposes its component container when the form
 * itself is disposed.
 */
namespace CalteMex;
public class Form1 : Form
{
    private System.ComponentModel.IContainer components = null;

    public Form1()
    {
        InitializeComponent();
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
        components = new System.ComponentModel.Container();
        AutoScaleMode = AutoScaleMode.Font;
        ClientSize = new System.Drawing.Size(800, 450);
        Text = "Form1";
    }
}
