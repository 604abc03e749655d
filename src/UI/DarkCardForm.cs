/*
 * Provides a borderless dark card window: a one-pixel border-colored frame, an accent strip on the
 * left, a custom title bar that drags the window, and a content panel for derived cards to fill.
 * Rounded corners come from a window region rebuilt on resize, with an outline and a top highlight
 * painted over it. On load the card scales itself for the monitor DPI, fixes the docking order of
 * the content and clamps its size and position to the working area of the screen under the cursor.
 * Turning on native resizing adds a thick frame, suppresses native frame drawing, answers hit
 * tests near the edges with resize codes, and subclasses every child so that edge band reaches the
 * form.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace SELVILOR.App.UI;

public class DarkCardForm : Form
{
    private const int WM_NCCALCSIZE = 0x0083;
    private const int WM_NCHITTEST = 0x0084;
    private const int WM_ENTERSIZEMOVE = 0x0231;
    private const int WM_EXITSIZEMOVE = 0x0232;
    private const int WS_THICKFRAME = 0x00040000;
    private const int WS_EX_COMPOSITED = 0x02000000;
    private const int CS_DROPSHADOW = 0x00020000;
    private const int HTTRANSPARENT = -1;
    private const int HTCLIENT = 1;
    private const int HTLEFT = 10;
    private const int HTRIGHT = 11;
    private const int HTTOP = 12;
    private const int HTTOPLEFT = 13;
    private const int HTTOPRIGHT = 14;
    private const int HTBOTTOM = 15;
    private const int HTBOTTOMLEFT = 16;
    private const int HTBOTTOMRIGHT = 17;
    private const int SM_CXSIZEFRAME = 32;
    private const int SM_CXPADDEDBORDER = 92;
    /// <summary>
    /// The size cap is the smaller of 80% of the working area and the area minus 48 pixels, never
    /// below the minimum size: a 1920 x 1040 area gives min(1536, 1872) = 1536 wide and min(832,
    /// 992) = 832 high.
    /// </summary>
    private const double MaxWorkingAreaFraction = 0.8;
    private const int WorkingAreaEdgeMargin = 48;

    private readonly DarkTitleBar _titleBar;
    private readonly Panel _accentStrip;
    private readonly Panel _main;
    /// <summary>Child container that fills the card below the title bar.</summary>
    protected Panel ContentPanel { get; }

    private bool _allowNativeResize;
    /// <summary>
    /// True between WM_ENTERSIZEMOVE and WM_EXITSIZEMOVE, while the region is removed and not
    /// rebuilt on each resize step.
    /// </summary>
    private bool _liveResizeInProgress;
    /// <summary>
    /// Makes sure the card is scaled for DPI at most once.
    /// </summary>
    private bool _dpiScaleApplied;
    private bool _demandsForeground;

    /// <summary>
    /// When set (default off), the form raises above ordinary windows, stays in the taskbar, and is
    /// brought to the front on show. Use only for blocking dialogs the user must finish before continuing.
    /// </summary>
    protected bool DemandsForeground
    {
        get => _demandsForeground;
        set
        {
            _demandsForeground = value;
            // Only the true case touches TopMost and ShowInTaskbar; clearing the flag only stops
            // the bring-to-front in OnShown.
            if (value)
            {
                TopMost = true;
                ShowInTaskbar = true;
            }
        }
    }

    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int nIndex);

    public DarkCardForm()
    {
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = DarkTheme.Border;
        ForeColor = DarkTheme.TextPrimary;
        Font = DarkTheme.UiFont;
        // The one-pixel padding lets the border-colored form background show around the docked
        // children as a frame.
        Padding = new Padding(1);
        DoubleBuffered = true;
        KeyPreview = true;
        // The icon is cloned so the form holds its own copy; any failure leaves the default icon.
        try { Icon = (Icon)TrayIconFactory.CreateIcon().Clone(); } catch { }

        _accentStrip = new Panel
        {
            Dock = DockStyle.Left,
            Width = DarkTheme.AccentStripWidth,
            BackColor = DarkTheme.Accent,
        };

        _main = new Panel { Dock = DockStyle.Fill, BackColor = DarkTheme.Background };
        ContentPanel = new Panel { Dock = DockStyle.Fill, BackColor = DarkTheme.Background, Padding = Padding.Empty };
        _titleBar = new DarkTitleBar(this) { Dock = DockStyle.Top };
        // Children added later are docked first, so the title bar takes the top and the accent
        // strip the left before the fill panels take what remains.
        _main.Controls.Add(ContentPanel);
        _main.Controls.Add(_titleBar);
        Controls.Add(_main);
        Controls.Add(_accentStrip);
    }

    public bool AllowNativeResize
    {
        get => _allowNativeResize;
        set
        {
            if (_allowNativeResize == value)
                return;

            _allowNativeResize = value;
            if (IsHandleCreated)
            {
                // Window styles from CreateParams apply only when a handle is created, so the
                // handle is rebuilt and the forwarders are attached again to the children.
                RecreateHandle();
                RefreshResizeForwarders();
            }
        }
    }

    private int ResizeMargin
    {
        get
        {
            var scaledFrame = GetSystemMetrics(SM_CXSIZEFRAME) + GetSystemMetrics(SM_CXPADDEDBORDER);
            // Resize band depth is the system sizing frame plus padded border, at least 8 pixels.
            return Math.Max(8, scaledFrame);
        }
    }

    /// <summary>
    /// Along each edge the corner zones reach twice as far as the band is deep.
    /// </summary>
    private int ResizeCornerMargin => ResizeMargin * 2;

    public string CardTitle
    {
        get => _titleBar.TitleText;
        set => _titleBar.TitleText = value;
    }

    public bool ShowCloseButton
    {
        get => _titleBar.ShowClose;
        set => _titleBar.ShowClose = value;
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        // During a live resize the region stays cleared; WM_EXITSIZEMOVE rebuilds it once at the
        // end.
        if (_liveResizeInProgress)
            return;

        UpdateRegion();
        Invalidate();
    }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        // Order matters: scaling changes sizes first, the fill panel is restacked, and clamping
        // runs last on the final scaled size.
        ScaleToDeviceDpi();
        EnsureFillDocksLast(ContentPanel);
        FitToWorkingArea();
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // Only cards that set DemandsForeground are pushed to the front when they first appear.
        if (_demandsForeground) StartupUi.BringFormToFront(this, true);
    }

    /// <summary>Keeps a <see cref="DockStyle.Fill"/> child above other children so it does not overlap the title bar.</summary>
    internal static void EnsureFillDocksLast(Control container)
    {
        // Only the first Fill child is moved; index 0 is docked last, after the title bar and
        // other edge-docked siblings have taken their space.
        var fill = container.Controls.Cast<Control>().FirstOrDefault(static c => c.Dock == DockStyle.Fill);
        if (fill is null || container.Controls.GetChildIndex(fill) == 0)
            return;

        container.Controls.SetChildIndex(fill, 0);
        container.PerformLayout();
    }

    /// <summary>
    /// Sets a label's height to its text wrapped at the given width, padding included, and returns
    /// it. Cards measure their wrapping labels with this rather than auto-size them: Mono's AutoSize
    /// label wraps at MaximumSize without the padding, so it comes out a line short.
    /// </summary>
    protected static int FitLabelHeight(Label label, int width)
    {
        // Measured at the width less horizontal padding, never below 1, with unlimited height;
        // width 300 with 8 + 8 padding measures at 284, and three 17-pixel lines plus 4 + 4
        // padding give 59.
        var text = TextRenderer.MeasureText(
            label.Text,
            label.Font,
            new Size(Math.Max(1, width - label.Padding.Horizontal), int.MaxValue),
            TextFormatFlags.WordBreak | TextFormatFlags.TextBoxControl);
        label.Height = text.Height + label.Padding.Vertical;
        return label.Height;
    }

    /// <summary>
    /// Grows the form to fit <paramref name="flow"/> content when it is taller than the viewport; enables vertical scroll only when growing would exceed the work area.
    /// </summary>
    protected void GrowHeightToFit(FlowLayoutPanel flow)
    {
        if (MeasureFlowContentHeight(flow) <= flow.ClientSize.Height)
            return;

        // The working area comes from the screen under the cursor, not necessarily the one holding
        // the form.
        var workingArea = Screen.FromPoint(Cursor.Position).WorkingArea;
        var deficit = MeasureFlowContentHeight(flow) - flow.ClientSize.Height;
        // A flow client 400 high with 520 of content gives a 120 deficit, so the card asks for 120
        // more, capped by ClampSizeToWorkingArea.
        var desired = ClampSizeToWorkingArea(new Size(Width, Height + deficit), MinimumSize, workingArea.Size);
        if (desired.Height > Height)
        {
            var heightDelta = desired.Height - Height;
            Size = desired;
            // Moving up by half the growth keeps the card centered where it was before clamping
            // keeps it on screen: growing by 120 shifts it 60 up.
            Location = ClampLocationToWorkingArea(
                new Point(Location.X, Location.Y - heightDelta / 2),
                Size,
                workingArea);
            PerformLayout();
        }

        // Measured again after layout; scrolling turns on only if the capped size still leaves
        // content hidden.
        if (MeasureFlowContentHeight(flow) > flow.ClientSize.Height)
            flow.AutoScroll = true;
    }

    internal static int MeasureFlowContentHeight(FlowLayoutPanel flow)
    {
        // Adds each child's height and vertical margin to the panel's vertical padding, treating
        // the children as one vertical stack; hidden children are counted too.
        var height = flow.Padding.Vertical;
        foreach (Control control in flow.Controls)
            height += control.Height + control.Margin.Vertical;
        return height;
    }

    private void ScaleToDeviceDpi()
    {
        if (_dpiScaleApplied)
            return;

        var dpi = this.GetDeviceDpi();
        // At 96 DPI or below nothing is scaled and the flag stays unset, so a later load checks
        // again.
        if (dpi <= 96)
            return;

        _dpiScaleApplied = true;
        var scale = dpi / 96f;
        var minimumSizeAtDesign = MinimumSize;
        // MinimumSize is cleared while Scale runs, then set to the design minimum times the same
        // factor: at 144 DPI the factor is 1.5 and a 400 x 300 minimum becomes 600 x 450.
        MinimumSize = Size.Empty;
        Scale(new SizeF(scale, scale));
        MinimumSize = new Size(
            (int)(minimumSizeAtDesign.Width * scale),
            (int)(minimumSizeAtDesign.Height * scale));
        PerformLayout();
    }

    private void FitToWorkingArea()
    {
        var workingArea = Screen.FromPoint(Cursor.Position).WorkingArea;
        // An empty working area leaves size and position unchanged.
        if (workingArea.Width <= 0 || workingArea.Height <= 0)
            return;

        var fitted = ClampSizeToWorkingArea(Size, MinimumSize, workingArea.Size);
        if (fitted != Size)
            Size = fitted;

        Location = ClampLocationToWorkingArea(Location, Size, workingArea);
    }

    internal static Size ClampSizeToWorkingArea(Size desired, Size minimum, Size workingArea)
    {
        // Width and height are capped separately and only ever reduced; a desired size under the
        // cap is returned as is.
        if (workingArea.Width <= 0 || workingArea.Height <= 0)
            return desired;

        var maxWidth = Math.Max(
            Math.Max(1, minimum.Width),
            Math.Min((int)(workingArea.Width * MaxWorkingAreaFraction), workingArea.Width - WorkingAreaEdgeMargin));
        var maxHeight = Math.Max(
            Math.Max(1, minimum.Height),
            Math.Min((int)(workingArea.Height * MaxWorkingAreaFraction), workingArea.Height - WorkingAreaEdgeMargin));

        var width = Math.Min(desired.Width, maxWidth);
        var height = Math.Min(desired.Height, maxHeight);
        return new Size(width, height);
    }

    internal static Point ClampLocationToWorkingArea(Point desired, Size windowSize, Rectangle workingArea)
    {
        if (workingArea.Width <= 0 || workingArea.Height <= 0)
            return desired;

        // A window at least as wide as the area is pinned to its left edge; otherwise x is clamped
        // to stay inside, so an area spanning 0 to 1920 with an 800-wide window limits x to 0
        // through 1120.
        int x = windowSize.Width >= workingArea.Width
            ? workingArea.Left
            : Math.Max(workingArea.Left, Math.Min(desired.X, workingArea.Right - windowSize.Width));
        int y = windowSize.Height >= workingArea.Height
            ? workingArea.Top
            : Math.Max(workingArea.Top, Math.Min(desired.Y, workingArea.Bottom - windowSize.Height));

        return new Point(x, y);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        if (Width <= 2 || Height <= 2)
            return;

        var g = e.Graphics;
        var previousSmoothing = g.SmoothingMode;
        g.SmoothingMode = SmoothingMode.AntiAlias;

        // The half-pixel inset centers the one-pixel antialiased outline on the outermost pixel
        // row so it stays sharp.
        using (var outline = DarkTheme.RoundedPath(new RectangleF(0.5f, 0.5f, Width - 1, Height - 1), DarkTheme.CornerRadius))
        using (var pen = new Pen(DarkTheme.Hairline))
            g.DrawPath(pen, outline);

        const int topInset = 12;
        // The highlight runs along the top edge 12 pixels in from each corner and is skipped when
        // the card is 26 pixels wide or less.
        if (Width > topInset * 2 + 2)
        {
            using var topHighlight = new Pen(DarkTheme.TopHighlight);
            g.DrawLine(topHighlight, topInset, 0.5f, Width - topInset, 0.5f);
        }

        // The shared Graphics gets its previous smoothing mode back.
        g.SmoothingMode = previousSmoothing;
    }

    private void UpdateRegion()
    {
        if (Width <= 0 || Height <= 0)
            return;

        using var path = DarkTheme.RoundedRect(new Rectangle(0, 0, Width, Height), DarkTheme.CornerRadius);
        // The region clips the window to the rounded shape, so the corners outside it are neither
        // drawn nor clickable.
        Region = new Region(path);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // KeyPreview lets the form see Escape before focused children; Escape closes only cards
        // that show a close button.
        if (e.KeyCode == Keys.Escape && _titleBar.ShowClose)
        {
            e.Handled = true;
            Close();
            return;
        }
        base.OnKeyDown(e);
    }

    protected override CreateParams CreateParams
    {
        get
        {
            var cp = base.CreateParams;
            // The drop shadow is always requested; resizable cards also get the thick frame for
            // native sizing and composited painting of their children.
            cp.ClassStyle |= CS_DROPSHADOW;
            if (_allowNativeResize)
            {
                cp.Style |= WS_THICKFRAME;
                cp.ExStyle |= WS_EX_COMPOSITED;
            }
            return cp;
        }
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        UpdateRegion();
        RefreshResizeForwarders();
    }

    protected override void WndProc(ref Message m)
    {
        if (_allowNativeResize && m.Msg == WM_ENTERSIZEMOVE)
        {
            _liveResizeInProgress = true;
            // Clearing the region lets the window change shape freely while dragging; it is
            // rebuilt once the move or resize ends.
            Region = null;
            base.WndProc(ref m);
            return;
        }

        if (_allowNativeResize && m.Msg == WM_EXITSIZEMOVE)
        {
            _liveResizeInProgress = false;
            base.WndProc(ref m);
            // The region is rebuilt only after the base handler has finished the resize.
            UpdateRegion();
            return;
        }

        // With wParam nonzero, returning 0 without calling the base handler makes the whole window
        // rectangle the client area.
        if (_allowNativeResize && m.Msg == WM_NCCALCSIZE && m.WParam != IntPtr.Zero)
        {
            // Keep the Windows resize border without letting the original native frame draw.
            m.Result = IntPtr.Zero;
            return;
        }

        // Maximized or minimized cards fall through to default hit testing.
        if (_allowNativeResize && m.Msg == WM_NCHITTEST && WindowState == FormWindowState.Normal)
        {
            // The cursor's screen position arrives packed in lParam as two signed 16-bit values,
            // which are negative on monitors left of or above the primary one.
            var screen = new Point(GetSignedLowWord(m.LParam), GetSignedHighWord(m.LParam));
            m.Result = new IntPtr(ResolveResizeHit(PointToClient(screen)));
            return;
        }

        base.WndProc(ref m);
    }

    private int ResolveResizeHit(Point clientPoint)
    {
        var margin = ResizeMargin;
        var cornerMargin = ResizeCornerMargin;
        var left = clientPoint.X <= margin;
        var right = clientPoint.X >= Width - margin;
        var top = clientPoint.Y <= margin;
        var bottom = clientPoint.Y >= Height - margin;
        var cornerLeft = clientPoint.X <= cornerMargin;
        var cornerRight = clientPoint.X >= Width - cornerMargin;
        var cornerTop = clientPoint.Y <= cornerMargin;
        var cornerBottom = clientPoint.Y >= Height - cornerMargin;

        // Corners are tested before edges, and each corner extends along its edges to the wider
        // corner margin: with an 8-pixel band, a point at (12, 3) is in the top band and within 16
        // of the left, so it returns HTTOPLEFT.
        if ((top && cornerLeft) || (left && cornerTop)) return HTTOPLEFT;
        if ((top && cornerRight) || (right && cornerTop)) return HTTOPRIGHT;
        if ((bottom && cornerLeft) || (left && cornerBottom)) return HTBOTTOMLEFT;
        if ((bottom && cornerRight) || (right && cornerBottom)) return HTBOTTOMRIGHT;
        if (left) return HTLEFT;
        if (right) return HTRIGHT;
        if (top) return HTTOP;
        if (bottom) return HTBOTTOM;

        // Everything inside the bands is plain client area, so clicks reach the card's controls.
        return HTCLIENT;
    }

    /// <summary>
    /// The same edge band as ResolveResizeHit without corner handling; forwarders use it to decide
    /// when to step aside.
    /// </summary>
    private bool IsWithinResizeBand(Point clientPoint)
    {
        var margin = ResizeMargin;
        return clientPoint.X <= margin
            || clientPoint.X >= Width - margin
            || clientPoint.Y <= margin
            || clientPoint.Y >= Height - margin;
    }

    private void RefreshResizeForwarders()
    {
        // Existing forwarders are detached first, so repeated refreshes never subclass a child
        // twice.
        foreach (var forwarder in _forwarders)
            forwarder.Detach();

        _forwarders.Clear();

        if (!_allowNativeResize || !IsHandleCreated)
            return;

        // Every descendant present at this call gets a forwarder, recursing through nested
        // containers.
        AttachResizeForwarders(this);
    }

    private void AttachResizeForwarders(Control parent)
    {
        foreach (Control child in parent.Controls)
        {
            var forwarder = new ResizeHitForwarder(this, child);
            _forwarders.Add(forwarder);
            AttachResizeForwarders(child);
        }
    }

    private readonly List<ResizeHitForwarder> _forwarders = [];

    /// <summary>
    /// Subclasses a child control's window: inside the form's edge band it answers WM_NCHITTEST
    /// with HTTRANSPARENT, so Windows asks the window underneath and finally the form, which
    /// returns the resize code.
    /// </summary>
    private sealed class ResizeHitForwarder : NativeWindow
    {
        private const int WM_NCHITTEST = 0x0084;
        private readonly DarkCardForm _owner;
        private readonly Control _control;

        public ResizeHitForwarder(DarkCardForm owner, Control control)
        {
            _owner = owner;
            _control = control;
            // A child without a handle yet is attached when HandleCreated fires, and its window is
            // released again when the handle is destroyed.
            if (control.IsHandleCreated)
                AssignHandle(control.Handle);
            control.HandleCreated += OnControlHandleCreated;
            control.HandleDestroyed += OnControlHandleDestroyed;
        }

        public void Detach()
        {
            _control.HandleCreated -= OnControlHandleCreated;
            _control.HandleDestroyed -= OnControlHandleDestroyed;
            // Only a window that is currently attached is released.
            if (Handle != IntPtr.Zero)
                ReleaseHandle();
        }

        private void OnControlHandleCreated(object? sender, EventArgs e) => AssignHandle(_control.Handle);
        private void OnControlHandleDestroyed(object? sender, EventArgs e) => ReleaseHandle();

        protected override void WndProc(ref Message m)
        {
            if (m.Msg == WM_NCHITTEST && _owner.AllowNativeResize && _owner.WindowState == FormWindowState.Normal)
            {
                var screen = new Point(GetSignedLowWord(m.LParam), GetSignedHighWord(m.LParam));
                var clientPoint = _owner.PointToClient(screen);
                if (_owner.IsWithinResizeBand(clientPoint))
                {
                    m.Result = new IntPtr(HTTRANSPARENT);
                    return;
                }
            }

            base.WndProc(ref m);
        }
    }

    /// <summary>
    /// Casting to short sign-extends each 16-bit half so negative multi-monitor coordinates stay
    /// negative; the high word is shifted down 16 bits first.
    /// </summary>
    private static int GetSignedLowWord(IntPtr value) => unchecked((short)(long)value);
    private static int GetSignedHighWord(IntPtr value) => unchecked((short)((long)value >> 16));

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Detaching unsubscribes from the children's handle events and releases their windows
            // before the controls are torn down.
            foreach (var forwarder in _forwarders)
                forwarder.Detach();
            _forwarders.Clear();
        }

        base.Dispose(disposing);
    }
}

internal sealed class DarkTitleBar : Panel
{
    private const int WM_NCLBUTTONDOWN = 0x00A1;
    private const int HTCAPTION = 2;

    private readonly Form _owner;
    private readonly Label _title;
    private readonly DarkCloseButton _close;

    [DllImport("user32.dll")]
    private static extern bool ReleaseCapture();

    [DllImport("user32.dll")]
    private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

    /// <summary>
    /// Fills the given rectangle with a vertical gradient from the top surface color to the surface
    /// color; an empty rectangle is skipped.
    /// </summary>
    internal static void PaintChrome(Graphics g, Rectangle bounds)
    {
        if (bounds.Width <= 0 || bounds.Height <= 0)
            return;

        using var fill = new LinearGradientBrush(
            bounds,
            DarkTheme.SurfaceTop,
            DarkTheme.Surface,
            LinearGradientMode.Vertical);
        g.FillRectangle(fill, bounds);
    }

    public DarkTitleBar(Form owner)
    {
        _owner = owner;
        // The gradient is painted in OnPaintBackground with double buffering to avoid flicker.
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint, true);
        Height = DarkTheme.TitleBarHeight;
        BackColor = DarkTheme.Surface;
        _title = new Label
        {
            Dock = DockStyle.Fill,
            ForeColor = DarkTheme.TextPrimary,
            Font = DarkTheme.TitleFont,
            TextAlign = ContentAlignment.MiddleLeft,
            Padding = new Padding(12, 0, 0, 0),
            BackColor = Color.Transparent,
            // A title shows as written: "Help & Feedback" keeps its "&".
            UseMnemonic = false,
        };
        // The title label fills the bar, so it forwards its mouse-down too; otherwise only
        // uncovered bar pixels would start a drag.
        _title.MouseDown += OnDragStart;
        _close = new DarkCloseButton { Dock = DockStyle.Right, Width = 42 };
        _close.Click += (_, _) => _owner.Close();
        Controls.Add(_title);
        // The close button is added after the title, so it docks right first and the title fills
        // what is left.
        Controls.Add(_close);
        MouseDown += OnDragStart;
    }

    protected override void OnPaintBackground(PaintEventArgs e) => PaintChrome(e.Graphics, ClientRectangle);

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        // Invalidating on resize repaints the whole gradient at the new height, not only the newly
        // exposed strip.
        Invalidate();
    }

    public string TitleText
    {
        get => _title.Text;
        set => _title.Text = value;
    }

    public bool ShowClose
    {
        get => _close.Visible;
        set => _close.Visible = value;
    }

    private void OnDragStart(object? sender, MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Left || !_owner.IsHandleCreated)
            return;

        // Releasing mouse capture and sending a caption click to the owner hands the drag to the
        // Windows window-move loop.
        ReleaseCapture();
        SendMessage(_owner.Handle, WM_NCLBUTTONDOWN, (IntPtr)HTCAPTION, IntPtr.Zero);
    }
}
