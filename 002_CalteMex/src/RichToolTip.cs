/// <summary>
/// Shows rich-text tooltips for labels in a borderless, topmost popup form. Entering a label stores
/// the content and an offset cursor position, then starts the show timer. That timer's tick hides
/// any other active instance and registers this one in a static weak reference. It then fills and
/// places the popup and may start the hide timer. Mouse moves either drag the visible popup or
/// update the pending position, and leaving the label hides it. One instance can serve several
/// labels but keeps one popup and one pending state, so the last hovered label wins.
/// </summary>
public sealed class RichToolTip : IDisposable
{
    public int ShowDelayMs { get; set; } = 500;
    public int HideDelayMs { get; set; } = 0; // 0 = pas d'auto-masque
    public int OffsetX { get; set; } = 14;
    public int OffsetY { get; set; } = 18;

    /// <summary>
    /// Both are Windows Forms timers, so their ticks run on the UI thread, which lets them touch
    /// the popup directly.
    /// </summary>
    private readonly System.Windows.Forms.Timer _showTimer = new System.Windows.Forms.Timer();
    private readonly System.Windows.Forms.Timer _hideTimer = new System.Windows.Forms.Timer();

    private readonly TooltipPopup _popup = new TooltipPopup();
    private Control? _currentOwner;
    private Point _pendingScreenPos;
    private string _pendingRtf = "";
    private bool _disposed;

    // Mono-instance : ne jamais afficher deux RichToolTip en même temps
    private static WeakReference<RichToolTip>? _activeTip;
    public static int MyMaxWidth { get; set; } = 900;
    public RichToolTip()
    {
        _showTimer.Tick += (_, _) =>
        {
            _showTimer.Stop();

            // Masquer l'autre tooltip actif (s'il y en a un), puis s'enregistrer
            HideOtherIfAny(this);
            // A weak reference lets a discarded instance be collected even while it is registered
            // as active.
            _activeTip = new WeakReference<RichToolTip>(this);

            _popup.SetContent(_pendingRtf);
            _popup.PositionAt(_pendingScreenPos);

            // With HideDelayMs at 0 or below, the popup stays until Hide runs.
            if (HideDelayMs > 0)
            {
                _hideTimer.Interval = HideDelayMs;
                _hideTimer.Start();
            }
        };

        _hideTimer.Tick += (_, _) =>
        {
            _hideTimer.Stop();
            Hide();
        };
    }

    /// <summary>Tooltip fixe (contenu statique).</summary>
    public void Attach(Label label, string rtf)
        => Attach(label, () => rtf);

    /// <summary>Tooltip dynamique : la factory est appelée au moment du survol.</summary>
    public void Attach(Label label, Func<string> rtfFactory)
    {
        label.MouseEnter += (_, _) =>
        {
            var rtf = rtfFactory();
            // Blank content hides the tooltip instead of showing an empty popup, so a factory can
            // return an empty string to suppress it.
            if (string.IsNullOrWhiteSpace(rtf)) { Hide(); return; }

            _currentOwner = label;

            var p = Control.MousePosition;
            // With the default offsets, a cursor at (100, 200) gives a pending position of (114,
            // 218).
            _pendingScreenPos = new Point(p.X + OffsetX, p.Y + OffsetY);
            _pendingRtf = rtf;

            // Stopping the hide timer keeps a leftover auto-hide from closing the new showing.
            _hideTimer.Stop();
            // A timer interval must be positive, so a ShowDelayMs of 0 or less becomes 1 ms.
            _showTimer.Interval = Math.Max(1, ShowDelayMs);
            _showTimer.Start();
        };

        label.MouseMove += (_, _) =>
        {
            // Before the delay elapses the popup is not visible, so only the pending position
            // moves, and the tick places the popup where the cursor is at that moment.
            if (_popup.Visible)
            {
                var p = Control.MousePosition;
                _popup.PositionAt(new Point(p.X + OffsetX, p.Y + OffsetY));
            }
            else
            {
                var p = Control.MousePosition;
                _pendingScreenPos = new Point(p.X + OffsetX, p.Y + OffsetY);
            }
        };

        label.MouseLeave += (_, _) => Hide();

        label.Disposed += (_, _) =>
        {
            if (ReferenceEquals(_currentOwner, label))
                _currentOwner = null;
        };
    }

    /// <summary>
    /// Hides whichever instance registered last, if it is still alive, and needs no instance to
    /// call.
    /// </summary>
    public static void HideAnyActive()
    {
        if (_activeTip != null && _activeTip.TryGetTarget(out var t))
            t.Hide();
    }

    private static void HideOtherIfAny(RichToolTip current)
    {
        if (_activeTip != null && _activeTip.TryGetTarget(out var t) && !ReferenceEquals(t, current))
            t.Hide();
    }

    public void Hide()
    {
        _showTimer.Stop();
        _hideTimer.Stop();
        _popup.Hide();

        // The registration is cleared only when this instance holds it, so hiding an inactive
        // tooltip cannot unregister another one.
        if (_activeTip != null && _activeTip.TryGetTarget(out var t) && ReferenceEquals(t, this))
            _activeTip = null;
    }

    public void Dispose()
    {
        // Repeated Dispose calls do nothing.
        if (_disposed) return;
        _disposed = true;

        Hide();
        _showTimer.Dispose();
        _hideTimer.Dispose();
        _popup.Dispose();
    }

    private sealed class TooltipPopup : Form
    {
        private readonly RichTextBox _rtb;

        public TooltipPopup()
        {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            TopMost = true;
            BackColor = Color.FromArgb(255, 255, 225);
            Padding = new Padding(8);

            _rtb = new RichTextBox
            {
                BorderStyle = BorderStyle.None,
                ReadOnly = true,
                ScrollBars = RichTextBoxScrollBars.None,
                DetectUrls = true,
                BackColor = this.BackColor,
                TabStop = false
            };
            Controls.Add(_rtb);

            Paint += OnPaintBorder;
        }

        public void SetContent(string rtf)
        {
            _rtb.Rtf = rtf;
            _rtb.WordWrap = true;
            _rtb.ScrollBars = RichTextBoxScrollBars.None;

            // The width is fixed at 700 pixels whatever the content.
            int width = 700;
            _rtb.Width = width;
            _rtb.Update();

            // The height is the top of the last character plus one line height and 6 pixels. For
            // example, Y 120 with a 15-pixel font gives 141. Empty text uses index 0.
            int lastIndex = Math.Max(0, _rtb.TextLength - 1);
            var lastPos = _rtb.GetPositionFromCharIndex(lastIndex);
            int height = lastPos.Y + _rtb.Font.Height + 6;

            int maxHeight = 650;
            // Taller content is capped at 650 pixels and gets a vertical scroll bar instead.
            if (height > maxHeight)
            {
                height = maxHeight;
                _rtb.ScrollBars = RichTextBoxScrollBars.Vertical;
            }

            _rtb.Height = height;
            // The client area adds the 8-pixel padding on each side, so a 700 by 141 text box
            // gives 716 by 157.
            ClientSize = new Size(_rtb.Width + Padding.Horizontal, _rtb.Height + Padding.Vertical);
            _rtb.Location = new Point(Padding.Left, Padding.Top);
            Invalidate();
        }

        public void PositionAt(Point screenPos)
        {
            var area = Screen.FromPoint(screenPos).WorkingArea;
            int x = screenPos.X;
            int y = screenPos.Y;

            // Right and bottom clamping runs before left and top, so a popup larger than the work
            // area keeps its top-left corner visible.
            if (x + Width > area.Right) x = area.Right - Width;
            if (y + Height > area.Bottom) y = area.Bottom - Height;
            if (x < area.Left) x = area.Left;
            if (y < area.Top) y = area.Top;

            Location = new Point(x, y);

            // The first placement shows the form, and later calls only move it and repaint.
            if (!Visible)
            {
                Show();
                return;
            }

            Invalidate();
        }

        private void OnPaintBorder(object? sender, PaintEventArgs e)
        {
            using (var pen = new Pen(Color.FromArgb(140, 140, 120)))
            {
                var rect = ClientRectangle;
                // Shrinking by one pixel keeps the right and bottom border lines inside the client
                // area.
                rect.Width -= 1;
                rect.Height -= 1;
                e.Graphics.DrawRectangle(pen, rect);
            }
        }
    }
}
