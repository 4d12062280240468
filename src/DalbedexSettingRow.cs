using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

/*
 * One setting as a full-width row. The top part holds the title, the
 * control and an info button. Below it come a status line with a colored
 * dot and a summary sentence. Below NarrowWidth the title area is taller
 * and the control moves under the title.
 */
internal class DalbedexSettingRow : Control, IStackRow
{
    /// <summary>
    /// Below this width the row switches to the narrow layout. OnPaint, OnLayout, TextTop and
    /// HeightFor must all compare against this same value.
    /// </summary>
    private const int NarrowWidth = 610;

    /// <summary>
    /// 180 px for the control plus 3 px of space on each side.
    /// </summary>
    private const int ControlColumn = 186;
    private const int InfoColumn = 34;

    // Two rows: the title plus the status, or at narrow widths the
    // control moves to its own row and the title takes two lines.
    private const int TitleHeight = 38;
    /// <summary>
    /// Tall enough for the two-line title with the control placed under it at y = TitleHeight.
    /// </summary>
    private const int NarrowTitle = 68;
    private const int StatusHeight = 20;
    private const int SummaryHeight = 34;
    private const int BottomPad = 6;

    private static readonly Font TitleFont = Theme.Font(10F, true);
    private static readonly Font StatusFont = Theme.Font(8F, true);
    private static readonly Font SummaryFont = Theme.Font(8.5F, false);

    internal bool FilteredOut;
    public bool Included { get { return !FilteredOut; } }

    // Text used for painting and searching.
    internal string SettingId = "";
    internal string Title = "";
    internal string StatusText = "";
    internal string Summary = "";

    internal Color StatusColor = Theme.Accent;

    // The control and the (i) button. Both are placed in OnLayout, so a
    // narrow row can move the control under the title.
    internal Control Main;
    internal Control Info;

    /// <summary>
    /// Tall enough for the two-line title with the control placed under it at y = TitleHeight.
    /// </summary>
    public DalbedexSettingRow()
    {
        SetStyle(
            ControlStyles.UserPaint |
            ControlStyles.ResizeRedraw |
            ControlStyles.AllPaintingInWmPaint |
            ControlStyles.OptimizedDoubleBuffer, true);
        BackColor = Theme.Card;
        ForeColor = Theme.Text;
        Margin = Padding.Empty;
        // Matches HeightFor at wide widths: 38 + 20 + 34 + 6 = 98.
        Height = 98;
        // One accessibility entry per row.
        AccessibleRole = AccessibleRole.Grouping;
    }

    /// <summary>
    /// The stack panel calls this before the row gets its width, so it must not depend on the
    /// current Width. At 800 px it gives 38 + 20 + 34 + 6 = 98; at 500 px it gives 68 + 20 + 34 + 6
    /// = 128.
    /// </summary>
    public int HeightFor(int width)
    {
        return (width < NarrowWidth ? NarrowTitle : TitleHeight)
            + StatusHeight + SummaryHeight + BottomPad;
    }

    /// <summary>
    /// The status and summary start below the title area. At narrow widths the title area also
    /// holds the control, so TextTop is larger there.
    /// </summary>
    private int TextTop
    {
        get { return Width < NarrowWidth ? NarrowTitle : TitleHeight; }
    }

    private Rectangle StatusBounds
    {
        get { return new Rectangle(0, TextTop, Width, StatusHeight); }
    }

    private Rectangle SummaryBounds
    {
        get { return new Rectangle(0, TextTop + StatusHeight, Width, SummaryHeight); }
    }

    // Repaints only the status line, and only when it changed.
    internal void SetStatus(string text, Color color)
    {
        // Unchanged values return before Invalidate, so repeated status refreshes do not repaint
        // the row.
        if (StatusText == text && StatusColor == color)
        {
            return;
        }
        StatusText = text;
        StatusColor = color;
        Invalidate(StatusBounds);
        Describe();
    }

    internal void SetSummary(string text)
    {
        // Null is stored as "", so later comparisons and painting never see null.
        text = text ?? "";
        if (Summary == text)
        {
            return;
        }
        Summary = text;
        Invalidate(SummaryBounds);
        Describe();
    }

    /// <summary>
    /// Screen readers get the status and summary as one sentence. The property is set only when the
    /// text differs, which avoids extra accessibility change events.
    /// </summary>
    private void Describe()
    {
        string description = StatusText + ". " + Summary;
        if (AccessibleDescription != description)
        {
            AccessibleDescription = description;
        }
    }

    protected override void OnLayout(LayoutEventArgs e)
    {
        base.OnLayout(e);
        bool narrow = Width < NarrowWidth;
        if (Info != null)
        {
            // Pinned 2 px from the right edge. Math.Max keeps x at 0 or more when the row is very
            // narrow.
            Info.SetBounds(Math.Max(0, Width - 32), 5, 30, 30);
        }
        if (Main != null)
        {
            var size = Main.Height;
            if (narrow)
            {
                // The control sits under the title and is centered in a 30 px band. Its width
                // stays between 60 and 180 px. For example, a 24 px high control lands at y = 38 +
                // 3 = 41.
                Main.SetBounds(3, TitleHeight + Math.Max(0, (30 - size) / 2),
                    Math.Min(180, Math.Max(60, Width - 6)), size);
            }
            else
            {
                // The control sits just left of the info column. At Width 800 this gives x = 800 -
                // 34 - 186 + 3 = 583, so the control ends at 763, before the info button at 768.
                Main.SetBounds(Width - InfoColumn - ControlColumn + 3,
                    2 + Math.Max(0, (36 - size) / 2), 180, size);
            }
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        // The background is cleared to the parent's color rather than the row's own BackColor, so
        // the row blends into the list.
        g.Clear(Parent != null ? Parent.BackColor : Theme.Card);
        using (var line = new Pen(Theme.Line))
        {
            g.DrawLine(line, 0, 0, Width, 0);
        }

        bool narrow = Width < NarrowWidth;
        // The title width never goes below StatusHeight, so it cannot be zero or negative. At wide
        // widths the title stops 8 px before the control column; at Width 800 that is 800 - 34 -
        // 186 - 8 = 572 px.
        var titleBounds = new Rectangle(0, 2,
            Math.Max(StatusHeight, narrow ? Width - 40 : Width - InfoColumn - ControlColumn - 8),
            narrow ? 34 : 36);
        // During a repaint of only the status or summary, the title measuring is skipped.
        if (g.ClipBounds.IntersectsWith(titleBounds))
        {
            // The title is measured and centered vertically in its area.
            // Text taller than the area is cut off with an ellipsis.
            string title = Smooth.T(Title);
            var flags = TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak;
            int lines = TextRenderer.MeasureText(g, title, TitleFont, new Size(titleBounds.Width, int.MaxValue), flags).Height;
            var clip = new Rectangle(titleBounds.X, titleBounds.Y + Math.Max(0, (titleBounds.Height - lines) / 2),
                titleBounds.Width, Math.Min(titleBounds.Height, lines));
            TextRenderer.DrawText(g, title, TitleFont, clip, Theme.Text, flags);
        }

        Rectangle status = StatusBounds;
        if (!string.IsNullOrEmpty(StatusText))
        {
            // The status dot, so a setting's state reads as word plus
            // color instead of color alone.
            SmoothingMode mode = g.SmoothingMode;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // The dot sizes are given at 96 DPI and scaled, so at 144 DPI the 12 px halo becomes
            // 18 px.
            float scale = g.DpiX / 96F;
            float dot = status.Y + status.Height / 2F;
            using (var wash = new SolidBrush(Color.FromArgb(Theme.Light ? 40 : 60, StatusColor)))
            {
                g.FillEllipse(wash, 0F, dot - 6F * scale, 12F * scale, 12F * scale);
            }
            using (var core = new SolidBrush(StatusColor))
            {
                g.FillEllipse(core, 3F * scale, dot - 3F * scale, 6F * scale, 6F * scale);
            }
            g.SmoothingMode = mode;
            // The status text moves right past the scaled dot. Math.Max keeps its width at least 1
            // px.
            int indent = (int)Math.Round(18F * scale);
            status = new Rectangle(status.X + indent, status.Y,
                Math.Max(1, status.Width - indent), status.Height);
        }
        TextRenderer.DrawText(g, Smooth.T(StatusText), StatusFont, status, StatusColor,
            TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
        TextRenderer.DrawText(g, Smooth.T(Summary), SummaryFont, SummaryBounds, Theme.Muted,
            TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak);
    }
}
