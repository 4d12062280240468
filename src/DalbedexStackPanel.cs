using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

/*
 * A panel that stacks its children top to bottom at the full row width.
 * An IStackRow that is not Included gets no slot, so filtered rows leave
 * no gaps. The panel's height follows the stacked rows.
 */
internal class DalbedexStackPanel : Panel
{
    private bool arranging;
    private bool materializing;
    private Control watchedParent;

    // When Virtual, only the rows within ViewportMargin of the parent's
    // visible area are shown.
    internal bool Virtual;
    internal int ViewportMargin = 640;

    private readonly Dictionary<Control, Rectangle> slots = new Dictionary<Control, Rectangle>();
    /// <summary>
    /// This set holds the children that are currently visible because of this panel. Materialize
    /// changes Visible only when a child enters or leaves the set.
    /// </summary>
    private readonly HashSet<Control> shown = new HashSet<Control>();

    public DalbedexStackPanel()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        BackColor = Theme.Bg;
    }

    protected override void OnControlAdded(ControlEventArgs e)
    {
        base.OnControlAdded(e);
        // Virtual rows start hidden until Materialize finds them near the viewport. This saves
        // creating handles and painting for rows far off-screen.
        if (Virtual && e.Control is IStackRow)
        {
            e.Control.Visible = false;
        }
        else
        {
            // Controls that are not virtual rows count as shown from the
            // start.
            shown.Add(e.Control);
        }
    }

    protected override void OnControlRemoved(ControlEventArgs e)
    {
        base.OnControlRemoved(e);
        // The slots and shown entries of a removed control are dropped, so these collections hold
        // no controls that have left the panel.
        slots.Remove(e.Control);
        shown.Remove(e.Control);
    }

    internal Control[] Materialized
    {
        get
        {
            // A copy, so callers can change the panel while they go
            // through it.
            return new List<Control>(shown).ToArray();
        }
    }

    private int RowWidth()
    {
        int width = ClientSize.Width;
        var scroll = Parent as ScrollableControl;
        if (scroll != null && scroll.AutoScroll)
        {
            // Inside a scrolling parent, room is left for the vertical
            // scroll bar. Rows then keep their width whether or not the
            // bar shows.
            width = Math.Min(width, Math.Max(0, scroll.Width - SystemInformation.VerticalScrollBarWidth - 2));
        }
        return Math.Max(0, width - Padding.Horizontal);
    }

    protected override void OnLayout(LayoutEventArgs e)
    {
        // Setting Height or child bounds below raises layout again. These flags stop that from
        // re-entering.
        if (arranging || materializing)
        {
            return;
        }
        arranging = true;
        try
        {
            int y = Padding.Top;
            int width = RowWidth();
            // Children are stacked in Controls order. Margins add space between rows but are not
            // part of a slot.
            foreach (Control child in Controls)
            {
                var row = child as IStackRow;
                if (row != null && !row.Included)
                {
                    // Filtered out: a negative top marks the slot as not
                    // wanted.
                    slots[child] = new Rectangle(Padding.Left, -1, width, child.Height);
                    continue;
                }
                int height = row == null ? child.Height : row.HeightFor(width);
                y += child.Margin.Top;
                slots[child] = new Rectangle(Padding.Left, y, width, height);
                y += height + child.Margin.Bottom;
            }
            // Changing Height here can scroll or move the panel in its parent, which raises
            // OnLocationChanged. The arranging flag keeps that from re-entering this layout pass.
            int total = y + Padding.Bottom;
            if (Height != total)
            {
                // The panel grows or shrinks to fit its rows.
                Height = total;
            }
        }
        finally
        {
            arranging = false;
        }
        Materialize();
    }

    internal void Materialize()
    {
        if (materializing)
        {
            return;
        }
        materializing = true;
        // Layout is suspended while rows move and show, and resumed with false so no second layout
        // pass runs. The panel's own OnLayout would ignore such a pass anyway while materializing
        // is set.
        SuspendLayout();
        try
        {
            int top = int.MinValue, bottom = int.MaxValue;
            if (Virtual && Parent != null)
            {
                // The window is in panel coordinates. When the panel is scrolled up, Top is
                // negative. For example, with Top = -1000, a parent 600 high and a margin of 640,
                // rows from y 360 to y 2240 are wanted.
                top = -Top - ViewportMargin;
                bottom = -Top + Parent.ClientSize.Height + ViewportMargin;
            }
            foreach (Control child in Controls)
            {
                Rectangle slot;
                bool wanted = slots.TryGetValue(child, out slot) && slot.Y >= 0;
                if (wanted && Virtual && child is IStackRow)
                {
                    // A shown row that holds the focus stays visible even when it is out of range.
                    // Hiding it would move the focus away.
                    wanted = slot.Bottom >= top && slot.Y <= bottom || shown.Contains(child) && child.ContainsFocus;
                }
                if (wanted && child.Bounds != slot)
                {
                    child.SetBounds(slot.X, slot.Y, slot.Width, slot.Height);
                }
                if (wanted)
                {
                    if (shown.Add(child))
                    {
                        child.Visible = true;
                    }
                }
                else if (shown.Remove(child))
                {
                    child.Visible = false;
                }
            }
        }
        finally
        {
            ResumeLayout(false);
            materializing = false;
        }
    }

    /// <summary>
    /// Scrolling an AutoScroll parent moves this panel, so a change of location is the signal to
    /// show the newly visible rows.
    /// </summary>
    protected override void OnLocationChanged(EventArgs e)
    {
        base.OnLocationChanged(e);
        if (Virtual)
        {
            Materialize();
        }
    }

    protected override void OnParentChanged(EventArgs e)
    {
        base.OnParentChanged(e);
        // The handler is moved from the old parent to the new one, so a former parent no longer
        // calls into this panel.
        if (watchedParent != null)
        {
            watchedParent.SizeChanged -= ParentResized;
        }
        watchedParent = Parent;
        if (watchedParent != null)
        {
            watchedParent.SizeChanged += ParentResized;
        }
    }

    private void ParentResized(object sender, EventArgs e)
    {
        if (Virtual)
        {
            // The viewport changed size, so the rows that now come into
            // view are shown.
            Materialize();
        }
    }
}
