using System;
using System.Drawing;
using System.Windows.Forms;

namespace CalteMex.UI
{
    /// <summary>
    /// A scrolling panel that lays its visible children out left to right in rows and wraps to a
    /// new row when the next one does not fit. Children shorter than CollapsedHeightThreshold are
    /// collapsed sections: consecutive ones stack in one column slot while they fit within
    /// UniformItemHeight. Child order is the Controls order.
    /// </summary>
    public class WrapLayoutHost : Panel
    {
        private int _uniformItemWidth;
        private int _uniformItemHeight;
        private int _collapsedHeightThreshold;

        public WrapLayoutHost()
        {
            AutoScroll = true;
            DoubleBuffered = true;
        }

        /// <summary>Width given to every child; 0 keeps each child's own width.</summary>
        public int UniformItemWidth
        {
            get => _uniformItemWidth;
            set { _uniformItemWidth = Math.Max(0, value); PerformLayout(); }
        }

        /// <summary>Height of a standard section; collapsed sections stack up to it.</summary>
        public int UniformItemHeight
        {
            get => _uniformItemHeight;
            set { _uniformItemHeight = Math.Max(0, value); PerformLayout(); }
        }

        /// <summary>Children below this height count as collapsed; 0 turns stacking off.</summary>
        public int CollapsedHeightThreshold
        {
            get => _collapsedHeightThreshold;
            set { _collapsedHeightThreshold = Math.Max(0, value); PerformLayout(); }
        }

        protected override void OnLayout(LayoutEventArgs levent)
        {
            base.OnLayout(levent);

            Point scroll = AutoScrollPosition;
            int availableWidth = Math.Max(1, ClientSize.Width - Padding.Horizontal);
            int x = 0;
            int y = 0;
            int rowHeight = 0;
            // The open stack of collapsed children: its column, and how far down it has grown.
            int stackX = -1;
            int stackBottom = 0;

            foreach (Control child in Controls)
            {
                if (!child.Visible)
                    continue;

                if (_uniformItemWidth > 0 && child.Width != _uniformItemWidth)
                    child.Width = _uniformItemWidth;

                int width = child.Width + child.Margin.Horizontal;
                int height = child.Height + child.Margin.Vertical;
                bool collapsed = _collapsedHeightThreshold > 0 && child.Height < _collapsedHeightThreshold;

                if (collapsed && stackX >= 0 && stackBottom + height <= Math.Max(_uniformItemHeight, rowHeight))
                {
                    SetChildBounds(child, stackX, y + stackBottom, scroll);
                    stackBottom += height;
                    rowHeight = Math.Max(rowHeight, stackBottom);
                    continue;
                }

                if (x > 0 && x + width > availableWidth)
                {
                    x = 0;
                    y += rowHeight;
                    rowHeight = 0;
                }

                SetChildBounds(child, x, y, scroll);
                stackX = collapsed ? x : -1;
                stackBottom = collapsed ? height : 0;
                x += width;
                rowHeight = Math.Max(rowHeight, height);
            }
        }

        private void SetChildBounds(Control child, int x, int y, Point scroll)
        {
            child.Location = new Point(
                Padding.Left + scroll.X + x + child.Margin.Left,
                Padding.Top + scroll.Y + y + child.Margin.Top);
        }
    }
}
