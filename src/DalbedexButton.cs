/*
 * Custom-drawn WinForms controls that take their colours, fonts and shapes from Theme and their
 * label text from AppLanguage.T. The main piece is a two-segment selector that keeps the actual
 * state (CurrentState) apart from a user-chosen target (DesiredState). Only user actions or
 * ClearDesired raise DesiredStateChanged; property setters just repaint and notify accessibility
 * clients. A toast shows a message with an optional one-shot action, and a sidebar group header
 * raises Toggle for its owner to handle. The remaining classes are thin subclasses of
 * ActionButton, Surface, CatalogList and ToolTip that preset sizes, padding, delays or flags.
 */
using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO.Compression;
using System.Management;
using System.Media;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using System.Web.Script.Serialization;
[assembly: System.Reflection.AssemblyVersion("9.0.0.0")]

public class DalbedexSegmentedControl : Control
{
    public event EventHandler DesiredStateChanged;
    /// <summary>
    /// Actual state as set by the owner. Null means unknown, and the accessible Value then falls
    /// back to stateLabel.
    /// </summary>
    private bool? current;
    public bool? CurrentState
    {
        get
        {
            return current;
        }
        set
        {
            if (current == value) return;
            current = value;
            // With no pending choice, the keyboard segment follows the actual state: false selects
            // segment 1 (DESATIVAR), while true or null selects segment 0 (ATIVAR).
            if (!desired.HasValue) keyboardSegment = value == false ? 1 : 0;
            Invalidate();
            NotifyState();
        }
    }
    /// <summary>
    /// User's target state; null means no change is pending. Assigning DesiredState never raises
    /// DesiredStateChanged; only SelectDesired and ClearDesired do.
    /// </summary>
    private bool? desired;
    public bool? DesiredState
    {
        get
        {
            return desired;
        }
        set
        {
            if (desired == value) return;
            desired = value;
            if (value.HasValue) keyboardSegment = value.Value ? 0 : 1;
            Invalidate();
            NotifyState();
        }
    }
    /// <summary>
    /// In the shown code this is read only by the accessible Value, and only while current is null.
    /// </summary>
    private string stateLabel = "DESCONHECIDO";
    public string StateLabel
    {
        get
        {
            return stateLabel;
        }
        set
        {
            // Null is mapped back to the default, so the label is never null.
            string next = value ?? "DESCONHECIDO";
            if (stateLabel == next) return;
            stateLabel = next;
            Invalidate();
            NotifyState();
        }
    }
    public string EnableDescription
    {
        get;
        set;
    }
    public string DisableDescription
    {
        get;
        set;
    }
    public bool Pending
    {
        get
        {
            // A choice is pending when it differs from the actual state or the actual state is
            // unknown. For example, current=true with desired=false is pending, but current=true
            // with desired=true is not, even though desired is still set.
            return desired.HasValue && (!current.HasValue || desired.Value != current.Value);
        }
    }
    /// <summary>
    /// -1 means the pointer is outside the control; 0 and 1 are the left and right halves.
    /// </summary>
    private int hover = -1;
    /// <summary>
    /// Segment that Space/Return act on and that gets the focus rectangle: 0 is ATIVAR, 1 is
    /// DESATIVAR.
    /// </summary>
    private int keyboardSegment;

    public DalbedexSegmentedControl()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.Selectable | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        Size = new Size(174, 30);
        MinimumSize = new Size(150, 28);
        Font = Theme.Font(8f, true);
        BackColor = Theme.Card;
        ForeColor = Theme.Text;
        Cursor = Cursors.Hand;
        TabStop = true;
        AccessibleRole = AccessibleRole.Grouping;
    }

    /// <summary>
    /// Discards the pending choice, moves the keyboard segment back to match the actual state and
    /// raises DesiredStateChanged. Does nothing when no choice is pending.
    /// </summary>
    public void ClearDesired()
    {
        if (!desired.HasValue) return;
        desired = null;
        keyboardSegment = current == false ? 1 : 0;
        Invalidate();
        NotifyState();
        OnDesiredStateChanged();
    }

    /// <summary>
    /// Entry point for every user selection: keys, mouse and accessible DoDefaultAction. It is
    /// ignored while disabled. If the choice is unchanged, it returns after moving the keyboard
    /// segment, without a repaint or event.
    /// </summary>
    public void SelectDesired(bool enabled)
    {
        if (!Enabled) return;
        keyboardSegment = enabled ? 0 : 1;
        if (desired.HasValue && desired.Value == enabled) return;
        desired = enabled;
        Invalidate();
        NotifyState();
        OnDesiredStateChanged();
    }

    protected virtual void OnDesiredStateChanged()
    {
        var handler = DesiredStateChanged;
        if (handler != null) handler(this, EventArgs.Empty);
    }

    private void NotifyState()
    {
        // Accessibility clients are told the value changed only once a window handle exists.
        if (IsHandleCreated) AccessibilityNotifyClients(AccessibleEvents.ValueChange, -1);
    }

    protected override bool IsInputKey(Keys keyData)
    {
        // Arrow, Home and End keys are claimed as input keys so they reach OnKeyDown.
        var key = keyData & Keys.KeyCode;
        if (key == Keys.Left || key == Keys.Right || key == Keys.Home || key == Keys.End) return true;
        return base.IsInputKey(keyData);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // Left/Home pick enable and Right/End pick disable. Space/Return commit the keyboard
        // segment. Escape is handled only while a choice is pending; otherwise it falls through to
        // base handling.
        if (e.KeyCode == Keys.Left || e.KeyCode == Keys.Home)
        {
            SelectDesired(true);
            e.Handled = e.SuppressKeyPress = true;
        }
        else if (e.KeyCode == Keys.Right || e.KeyCode == Keys.End)
        {
            SelectDesired(false);
            e.Handled = e.SuppressKeyPress = true;
        }
        else if (e.KeyCode == Keys.Space || e.KeyCode == Keys.Return)
        {
            SelectDesired(keyboardSegment == 0);
            e.Handled = e.SuppressKeyPress = true;
        }
        else if (e.KeyCode == Keys.Escape && desired.HasValue)
        {
            ClearDesired();
            e.Handled = e.SuppressKeyPress = true;
        }
        base.OnKeyDown(e);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.Button != MouseButtons.Left || !Enabled) return;
        Focus();
        // The left half means enable. With Width 174, half is 87, so a click at X=86 selects
        // ATIVAR and X=87 selects DESATIVAR.
        SelectDesired(e.X < Width / 2);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        int next = e.X < Width / 2 ? 0 : 1;
        // Repaints only when the pointer crosses between halves, not on every move.
        if (hover != next)
        {
            hover = next;
            Invalidate();
        }
        base.OnMouseMove(e);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        hover = -1;
        Invalidate();
        base.OnMouseLeave(e);
    }

    protected override void OnGotFocus(EventArgs e)
    {
        Invalidate();
        base.OnGotFocus(e);
    }

    protected override void OnLostFocus(EventArgs e)
    {
        Invalidate();
        base.OnLostFocus(e);
    }

    protected override void OnEnabledChanged(EventArgs e)
    {
        Invalidate();
        base.OnEnabledChanged(e);
    }

    internal Rectangle SegmentBounds(int index)
    {
        int half = Width / 2;
        // Insets by 3 px except at the centre, where the two segments meet. With a 174x30 control,
        // segment 0 is (3,3,84,24) and segment 1 is (87,3,84,24). Height is clamped to at least 1.
        return new Rectangle(index == 0 ? 3 : half, 3, index == 0 ? half - 3 : Width - half - 3, Math.Max(1, Height - 6));
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        // Clears with the parent's colour unless there is no parent or it is translucent, in which
        // case the control's own BackColor is used.
        g.Clear(Parent == null || Parent.BackColor.A < 255 ? BackColor : Parent.BackColor);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        var outer = new Rectangle(0, 0, Math.Max(1, Width - 1), Math.Max(1, Height - 1));
        using (var path = Theme.Round(outer, Theme.Radius))
        using (var back = new SolidBrush(Theme.Mix(Theme.Side, Theme.Bg, 0.30f)))
        using (var edge = new Pen(Pending ? Theme.Amber : Theme.Mix(Theme.Line, Theme.Text, 0.06f)))
        {
            g.FillPath(back, path);
            g.DrawPath(edge, path);
        }
        // A pending choice is drawn as the selected segment in preference to the actual state.
        bool? display = desired ?? current;
        for (int i = 0; i < 2; i++)
        {
            var r = SegmentBounds(i);
            bool selected = display.HasValue && display.Value == (i == 0);
            // Disabled segments use Theme.Disabled. A selected pending segment uses Selection with
            // an amber outline. A selected settled segment gets the accent gradient in place of
            // this fill. Unselected segments use the hover colour under the pointer and Side
            // otherwise.
            var fill = !Enabled ? Theme.Disabled : selected ? (Pending ? Theme.Selection : Theme.Accent) : (hover == i ? Theme.Hover : Theme.Side);
            using (var path = Theme.Round(r, Theme.Radius - 2))
            {
                if (Enabled && selected && !Pending)
                {
                    using (var gradient = Theme.AccentBrush(r, false)) g.FillPath(gradient, path);
                }
                else using (var brush = new SolidBrush(fill)) g.FillPath(brush, path);
                if (Enabled && selected && Pending) using (var pen = new Pen(Theme.Amber, 1.4f)) g.DrawPath(pen, path);
            }
            // Text is Bg on the settled gradient, accent on a pending selection, and muted
            // everywhere else, including when disabled.
            var color = !Enabled ? Theme.Muted : selected && !Pending ? Theme.Bg : selected ? Theme.Accent : Theme.Muted;
            TextRenderer.DrawText(g, AppLanguage.T(i == 0 ? "ATIVAR" : "DESATIVAR"), Font, r, color, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
            // The focus rectangle marks the keyboard segment, which can differ from the displayed
            // selection.
            if (Focused && keyboardSegment == i) DalbedexTheme.DrawFocus(g, Rectangle.Inflate(r, -1, -1));
        }
    }
    protected override AccessibleObject CreateAccessibilityInstance() { return new SegmentAccessible(this); }
    /// <summary>
    /// Accessible root that reports the control as a group with two radio-button children. Value is
    /// read-only and joins the actual and desired states; for example, current=true with
    /// desired=false gives "Atual: ATIVADO. Desejado: DESATIVAR".
    /// </summary>
    private sealed class SegmentAccessible : ControlAccessibleObject
    {
        private readonly DalbedexSegmentedControl owner;
        internal SegmentAccessible(DalbedexSegmentedControl control) : base(control) { owner = control; }
        public override AccessibleRole Role { get { return AccessibleRole.Grouping; } }
        public override string Value
        {
            get
            {
                string current = owner.current.HasValue ? owner.current.Value ? "ATIVADO" : "DESATIVADO" : owner.stateLabel;
                return "Atual: " + current + (owner.desired.HasValue ? ". Desejado: " + (owner.desired.Value ? "ATIVAR" : "DESATIVAR") : ". Sem alteração pendente");
            }
            set { }
        }
        public override string Description
        {
            get
            {
                return (owner.AccessibleDescription ?? "") + " Use esquerda para ativar, direita para desativar e Escape para descartar a escolha.";
            }
        }
        public override int GetChildCount() { return 2; }
        public override AccessibleObject GetChild(int index)
        {
            // A new child object is built on each call; indexes outside 0..1 return null.
            return index < 0 || index > 1 ? null : new SegmentChoice(owner, index, this);
        }
    }
    /// <summary>
    /// One segment as an accessible radio button. Its state is computed live from the owner's
    /// fields, using the same desired-over-current rule as painting.
    /// </summary>
    private sealed class SegmentChoice : AccessibleObject
    {
        private readonly DalbedexSegmentedControl owner;
        private readonly int index;
        private readonly AccessibleObject parent;
        internal SegmentChoice(DalbedexSegmentedControl control, int n, AccessibleObject root) { owner = control; index = n; parent = root; }
        public override AccessibleObject Parent { get { return parent; } }
        public override string Name { get { return index == 0 ? "ATIVAR" : "DESATIVAR"; } set { } }
        public override string Description { get { return index == 0 ? owner.EnableDescription : owner.DisableDescription; } }
        public override string DefaultAction { get { return "Selecionar alteração"; } }
        public override AccessibleRole Role { get { return AccessibleRole.RadioButton; } }
        /// <summary>
        /// Screen coordinates of the segment, or Rectangle.Empty before the owner has a handle.
        /// </summary>
        public override Rectangle Bounds { get { return owner.IsHandleCreated ? owner.RectangleToScreen(owner.SegmentBounds(index)) : Rectangle.Empty; } }
        public override AccessibleStates State
        {
            get
            {
                var states = AccessibleStates.Focusable | AccessibleStates.Selectable;
                bool? display = owner.desired ?? owner.current;
                if (display.HasValue && display.Value == (index == 0)) states |= AccessibleStates.Selected | AccessibleStates.Checked;
                if (owner.Focused && owner.keyboardSegment == index) states |= AccessibleStates.Focused;
                if (!owner.Enabled) states |= AccessibleStates.Unavailable;
                return states;
            }
        }
        /// <summary>
        /// Goes through SelectDesired, so the disabled check and DesiredStateChanged apply as they
        /// do for clicks.
        /// </summary>
        public override void DoDefaultAction() { owner.SelectDesired(index == 0); }
    }
}

/// <summary>
/// ActionButton preset to a bold 9-point font, 34 px height and a hand cursor.
/// </summary>
class DalbedexButton : ActionButton
{
    public DalbedexButton()
    {
        Font = Theme.Font(9f, true);
        Height = 34;
        Cursor = Cursors.Hand;
    }
}

/// <summary>
/// Adds nothing to DalbedexButton.
/// </summary>
class DalbedexSecondaryButton : DalbedexButton
{
    public DalbedexSecondaryButton()
    {
    }
}

class DalbedexDangerButton : DalbedexButton
{
    public DalbedexDangerButton()
    {
        // Turns on ActionButton's Danger flag.
        Danger = true;
    }
}

/// <summary>
/// Notification strip that starts hidden; callers set Text, Good and the optional action, then make
/// it visible. The timer hides it after 7 seconds, and a click anywhere hides it at once. The
/// action runs only when the click falls inside the painted action box.
/// </summary>
class DalbedexToast : Control
{
    /// <summary>
    /// True selects the green check icon and border tint; false selects the amber warning.
    /// </summary>
    internal bool Good;
    private readonly System.Windows.Forms.Timer timer;
    internal string ActionText;
    internal Action ActionClick;
    /// <summary>
    /// Written by OnPaint, so clicks cannot hit the action before the first paint, or after a paint
    /// with no action shown.
    /// </summary>
    private Rectangle actionRect;

    public DalbedexToast()
    {
        timer = new System.Windows.Forms.Timer { Interval = 7000 };
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        Visible = false;
        Cursor = Cursors.Hand;
        Font = Theme.Font(9.5f, false);
        // A single tick stops the timer and hides the toast.
        timer.Tick += delegate
        {
            timer.Stop();
            Visible = false;
        };
        MouseClick += delegate(object sender, MouseEventArgs e)
        {
            timer.Stop();
            Visible = false;
            if (ActionClick != null && actionRect.Contains(e.Location))
            {
                // The callback is cleared before it runs, so each assigned action runs at most
                // once.
                Action action = ActionClick;
                ActionClick = null;
                action();
            }
        };
        AccessibleRole = AccessibleRole.Alert;
    }
    private int ActionWidth
    {
        get
        {
            // Zero when there is no callback or no text; otherwise the translated label width plus
            // 28 px of padding.
            return ActionClick == null || String.IsNullOrEmpty(ActionText) ? 0 : TextRenderer.MeasureText(AppLanguage.T(ActionText), Font).Width + 28;
        }
    }

    /// <summary>
    /// Stop then Start resets the 7-second countdown. Visibility is left unchanged.
    /// </summary>
    internal void Restart()
    {
        timer.Stop();
        timer.Start();
        Invalidate();
    }
    internal int Measure(int width)
    {
        // Height for Text wrapped within the width minus 74 px and the action box, plus 30 px,
        // with a floor of 52. Text measuring 40 px gives 70; a 16 px line gives 46, which is
        // raised to 52.
        return Math.Max(52, TextRenderer.MeasureText(Text ?? "", Font, new Size(Math.Max(1, width - 74 - ActionWidth), 600), TextFormatFlags.WordBreak).Height + 30);
    }

    protected override void OnTextChanged(EventArgs e)
    {
        Invalidate();
        base.OnTextChanged(e);
    }
    protected override void OnPaintBackground(PaintEventArgs e)
    {
        // Painting the parent's colour behind the card lets its rounded corners blend in.
        e.Graphics.Clear(Parent == null ? Theme.Bg : Parent.BackColor);
    }
    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        Rectangle box = new Rectangle(0, 0, Width - 1, Height - 1);
        Color tone = Good ? Theme.Green : Theme.Amber;
        Theme.FillCard(g, box, Theme.Radius + 4, Theme.Mix(Theme.Card, Theme.Text, Theme.Light ? .02f : .06f), true, 10, Theme.Mix(Theme.Line, tone, .6f));
        DalbedexIcons.Draw(g, Good ? DalbedexIcon.CheckCircle : DalbedexIcon.AlertTriangle, new RectangleF(14, 14, 22, 22), tone, tone);
        int actionWidth = ActionWidth;
        // Text starts at x=46, to the right of the 22 px icon at x=14. Its width leaves room for
        // the action box and close mark.
        TextRenderer.DrawText(g, Text, Font, new Rectangle(46, 15, Width - 74 - actionWidth, Height - 28), Theme.Text, TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix);
        if (actionWidth > 0)
        {
            // The action box is 30 px tall, vertically centred, and ends 34 px from the right
            // edge, leaving room for the close mark.
            actionRect = new Rectangle(Width - 34 - actionWidth, (Height - 30) / 2, actionWidth, 30);
            using (GraphicsPath path = Theme.Round(actionRect, Theme.Radius))
            using (SolidBrush fill = new SolidBrush(Theme.Soft))
            {
                g.FillPath(fill, path);
            }
            TextRenderer.DrawText(g, AppLanguage.T(ActionText), Font, actionRect, Theme.Accent, TextFormatFlags.SingleLine | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
        }
        else actionRect = Rectangle.Empty;
        // Close mark centred 20 px from the right and 16 px from the top. It is only drawn; any
        // click on the toast closes it.
        int x = Width - 20, y = 16;
        using (Pen pen = new Pen(Theme.Muted, 1.4f))
        {
            g.DrawLine(pen, x - 4, y - 4, x + 4, y + 4);
            g.DrawLine(pen, x + 4, y - 4, x - 4, y + 4);
        }
    }
    protected override void Dispose(bool disposing)
    {
        // The timer is owned by the toast and disposed with it.
        if (disposing) timer.Dispose();
        base.Dispose(disposing);
    }
}

class DalbedexSidebarItem : DalbedexButton
{
    public DalbedexSidebarItem()
    {
        // Turns on ActionButton's Sidebar flag and left-aligns the label.
        Sidebar = true;
        TextAlign = ContentAlignment.MiddleLeft;
    }
}
/// <summary>
/// Collapsible group heading. It never changes Expanded on its own: clicks, Space and Return only
/// raise Toggle, and listeners set Expanded.
/// </summary>
class SidebarGroupHeader : Control
{
    private bool hover, hasActive;
    private bool expanded = true;
    internal string Group;
    /// <summary>
    /// Shown as a badge only while collapsed and greater than zero.
    /// </summary>
    internal int Count;
    internal bool HasActive
    {
        get
        {
            return hasActive;
        }
        set
        {
            if (hasActive == value) return;
            hasActive = value;
            Invalidate();
        }
    }
    internal bool Expanded
    {
        get
        {
            return expanded;
        }
        set
        {
            if (expanded == value) return;
            expanded = value;
            // The description is updated only when the value changes.
            AccessibleDescription = value ? "aberto" : "fechado";
            Invalidate();
        }
    }
    internal event EventHandler Toggle;

    public SidebarGroupHeader()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.Selectable | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        TabStop = true;
        Cursor = Cursors.Hand;
        BackColor = Theme.Side;
        Height = 30;
        Font = Theme.Font(8f, true);
        AccessibleRole = AccessibleRole.OutlineButton;
        Tag = "nav-heading";
    }
    protected override void OnMouseEnter(EventArgs e)
    {
        hover = true;
        Invalidate();
        base.OnMouseEnter(e);
    }
    protected override void OnMouseLeave(EventArgs e)
    {
        hover = false;
        Invalidate();
        base.OnMouseLeave(e);
    }
    protected override void OnGotFocus(EventArgs e)
    {
        Invalidate();
        base.OnGotFocus(e);
    }
    protected override void OnLostFocus(EventArgs e)
    {
        Invalidate();
        base.OnLostFocus(e);
    }
    protected override void OnTextChanged(EventArgs e)
    {
        Invalidate();
        base.OnTextChanged(e);
    }
    protected override void OnClick(EventArgs e)
    {
        base.OnClick(e);
        // Clicking takes focus so the focus highlight and keyboard toggling apply afterwards.
        Focus();
        if (Toggle != null) Toggle(this, EventArgs.Empty);
    }
    protected override bool IsInputKey(Keys keyData)
    {
        // Compared without masking modifiers, so only plain Space or Return count here.
        return keyData == Keys.Space || keyData == Keys.Return || base.IsInputKey(keyData);
    }
    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Space || e.KeyCode == Keys.Return)
        {
            e.Handled = true;
            if (Toggle != null) Toggle(this, EventArgs.Empty);
        }
        base.OnKeyDown(e);
    }
    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        // Falls back to a plain clear when MicaSurface.Backdrop returns false.
        if (!MicaSurface.Backdrop(g, this)) g.Clear(BackColor);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        var bounds = new Rectangle(0, 0, Math.Max(1, Width - 1), Math.Max(1, Height - 1));
        // The focus highlight needs both focus and ShowFocusCues, so a mouse-click focus may not
        // show it.
        bool showFocus = Focused && ShowFocusCues;
        if (hover || showFocus)
        {
            using (var path = Theme.Round(bounds, Theme.Radius))
            using (var fill = new SolidBrush(Theme.Hover)) g.FillPath(fill, path);
        }
        var textColor = hover || showFocus || hasActive ? Theme.Text : Theme.Muted;
        TextRenderer.DrawText(g, Text, Font, new Rectangle(10, 0, Math.Max(1, Width - 58), Height), textColor, TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        if (!expanded && Count > 0)
        {
            using (var badgeFont = Theme.Font(7.5f, true))
            {
                // The badge is at least 20 px wide; a count whose text measures 18 px gives 26.
                int badgeWidth = Math.Max(20, TextRenderer.MeasureText(Count.ToString(), badgeFont).Width + 8);
                int badgeHeight = 16;
                var badge = new Rectangle(Width - 30 - badgeWidth, (Height - badgeHeight) / 2, badgeWidth, badgeHeight);
                using (var path = Theme.Round(badge, badgeHeight / 2))
                using (var fill = new SolidBrush(Theme.Mix(Theme.Side, Theme.Text, .07f)))
                {
                    g.FillPath(fill, path);
                }
                TextRenderer.DrawText(g, Count.ToString(), badgeFont, badge, Theme.Muted, TextFormatFlags.SingleLine | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            }
        }
        // Chevron centred 16 px from the right edge: it points down when expanded and right when
        // collapsed.
        int x = Width - 16, y = Height / 2;
        using (var pen = new Pen(textColor, 1.6f))
        {
            pen.StartCap = pen.EndCap = LineCap.Round;
            if (expanded) g.DrawLines(pen, new[] { new Point(x - 4, y - 2), new Point(x, y + 2), new Point(x + 4, y - 2) });
            else g.DrawLines(pen, new[] { new Point(x - 2, y - 4), new Point(x + 2, y), new Point(x - 2, y + 4) });
        }
    }
}
/// <summary>
/// Only the "folder" icon draws anything over the base button paint; any other value shows a plain
/// button.
/// </summary>
class DalbedexIconButton : DalbedexButton
{
    public string Icon { get; set; }
    public DalbedexIconButton()
    {
        Size = new Size(32, 32);
        Icon = "folder";
        Text = "";
        AccessibleName = "Abrir pasta";
    }
    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        if (Icon != "folder") return;
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // Folder outline about 16x13 px, centred on the button, drawn in the Line colour when
        // disabled.
        int x = Width / 2 - 8, y = Height / 2 - 5;
        using (Pen pen = new Pen(Enabled ? Theme.Muted : Theme.Line, 1.5f))
        {
            pen.LineJoin = LineJoin.Round;
            g.DrawPolygon(pen, new[] { new Point(x, y), new Point(x, y - 3), new Point(x + 6, y - 3), new Point(x + 9, y), new Point(x + 16, y), new Point(x + 16, y + 10), new Point(x, y + 10) });
            g.DrawLine(pen, x, y + 2, x + 16, y + 2);
        }
    }
}
class DalbedexFeatureRow : Surface
{
    public DalbedexFeatureRow()
    {
        // Fixed 76 px row height with inner padding and an 8 px gap below each row.
        Height = 76;
        Padding = new Padding(12, 8, 12, 8);
        Margin = new Padding(0, 0, 0, 8);
    }
}
class DalbedexFeatureCard : Surface
{
    public DalbedexFeatureCard() { Padding = new Padding(16); }
}
class DalbedexSection : Surface
{
    public DalbedexSection() { Padding = new Padding(12); }
}
class DalbedexDetailsDrawer : Surface
{
    public DalbedexDetailsDrawer()
    {
        // Docks to the right edge at a fixed 360 px width.
        Dock = DockStyle.Right;
        Width = 360;
        Padding = new Padding(16);
    }
}
class DalbedexPendingChangesBar : Surface
{
    public DalbedexPendingChangesBar()
    {
        // Docks to the bottom edge at a fixed 68 px height.
        Dock = DockStyle.Bottom;
        Height = 68;
        Padding = new Padding(12);
    }
}
/// <summary>
/// CatalogList with no changes.
/// </summary>
class DalbedexTable : CatalogList
{
}
class DalbedexTooltip : ToolTip
{
    public DalbedexTooltip()
    {
        BackColor = Theme.Side;
        ForeColor = Theme.Text;
        // Delays are in milliseconds: 350 before first showing, 100 between tips, and 20 seconds
        // before hiding.
        InitialDelay = 350;
        ReshowDelay = 100;
        AutoPopDelay = 20000;
    }
}
