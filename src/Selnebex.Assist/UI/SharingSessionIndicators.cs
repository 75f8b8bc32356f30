/*
 * Shows two always-on-top indicators while a sharing session runs: a small banner with a Stop
 * button, centered near the top of the primary screen's working area, and a frame around the whole
 * virtual screen. Both turn red when control is active and orange otherwise. The banner calls the
 * supplied stop action on a button click and on any close that does not come through
 * CloseForSessionEnd. Banner sizes are 96-DPI logical pixels scaled by DeviceDpi, reapplied on DPI
 * change and re-anchored when the display setup changes.
 */
using System;
using System.Drawing;
using System.Runtime.Versioning;
using System.Windows.Forms;

namespace Selnebex.Assist.UI;

[SupportedOSPlatform("windows")]
internal sealed class SharingBannerForm : Form
{
    private const int WmDisplayChange = 0x007E;
    private const int BannerWidth = 260;
    private const int BannerHeight = 36;
    private readonly Label _status;
    private readonly Button _stopButton;
    /// <summary>
    /// Called on each button click and on each close not started by the session, so it can run more
    /// than once.
    /// </summary>
    private readonly Action _stop;
    private bool _controlActive;
    // Set when the owning session tears the banner down, so that close is not treated as a stop request.
    private bool _sessionClose;
    public SharingBannerForm(Action stop)
    {
        _stop = stop;
        // Automatic scaling is off because every size goes through ScaleLogical instead.
        AutoScaleMode = AutoScaleMode.None; FormBorderStyle = FormBorderStyle.None;
        ShowInTaskbar = false; StartPosition = FormStartPosition.Manual; TopMost = true;
        MaximizeBox = false; MinimizeBox = false;
        Font = new Font("Segoe UI Semibold", 9F, FontStyle.Bold);
        BackColor = Color.FromArgb(234, 88, 12);
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw, true);
        _status = new Label { AutoEllipsis = true, ForeColor = Color.White, TextAlign = ContentAlignment.MiddleLeft, UseMnemonic = false };
        _stopButton = CreateButton("Arrêter", Color.White, Color.FromArgb(153, 27, 27), "Arrêter immédiatement le partage");
        _stopButton.Click += (_, _) => _stop();
        Controls.Add(_status); Controls.Add(_stopButton); ApplyPresentation();
    }

    public void UpdateMode(bool controlActive) { _controlActive = controlActive; ApplyPresentation(); }
    /// <summary>
    /// The flag must be set before Close so OnFormClosing skips the stop action and lets the close
    /// finish.
    /// </summary>
    public void CloseForSessionEnd() { _sessionClose = true; Close(); }
    protected override void OnShown(EventArgs e) { base.OnShown(e); PositionOnPrimaryScreen(); }
    protected override void OnDpiChanged(DpiChangedEventArgs e) { base.OnDpiChanged(e); ApplyPresentation(); }
    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        if (!_sessionClose)
        {
            // Any close not requested by the session stops sharing; user, owner and application-exit closes
            // are refused so the banner and its Stop button stay visible.
            _stop();
            // Other reasons, such as a Windows shutdown, still call stop but then let the form
            // close.
            if (e.CloseReason is CloseReason.UserClosing or CloseReason.FormOwnerClosing or CloseReason.ApplicationExitCall)
            {
                e.Cancel = true;
                return;
            }
        }
        base.OnFormClosing(e);
    }
    protected override void WndProc(ref Message message)
    {
        // A display-topology change (monitor added, resolution change) must re-anchor the banner, since the
        // cached screen position otherwise leaves it clipped or stale.
        base.WndProc(ref message);
        if (message.Msg == WmDisplayChange && IsHandleCreated && !IsDisposed)
        {
            // Repositioning is queued so it runs after the current message has been handled.
            BeginInvoke(PositionOnPrimaryScreen);
        }
    }

    private static Button CreateButton(string text, Color background, Color foreground, string accessibleName) => new()
    {
        Text = text, FlatStyle = FlatStyle.Flat, BackColor = background, ForeColor = foreground,
        AccessibleName = accessibleName, TabStop = true, UseVisualStyleBackColor = false,
        FlatAppearance = { BorderSize = 0 }
    };
    private void ApplyPresentation()
    {
        BackColor = _controlActive ? Color.FromArgb(220, 38, 38) : Color.FromArgb(234, 88, 12);
        _status.Text = "● Selnebex · Partage en cours";
        // At 144 DPI the banner becomes 390 by 54 pixels.
        int width = ScaleLogical(BannerWidth), height = ScaleLogical(BannerHeight); ClientSize = new Size(width, height);
        LayoutControls(width, height); PositionOnPrimaryScreen(); Invalidate();
    }
    private void LayoutControls(int width, int height)
    {
        // At 96 DPI the button is 68 by 30 at x = 260 - 3 - 68 = 189, and the label gets 189 - 3 -
        // 10 = 176 pixels.
        int padding = ScaleLogical(3), textPadding = ScaleLogical(10), gap = ScaleLogical(3), buttonHeight = height - padding * 2, buttonWidth = ScaleLogical(68), stopLeft = width - padding - buttonWidth;
        _status.SetBounds(textPadding, 0, Math.Max(1, stopLeft - gap - textPadding), height);
        _stopButton.SetBounds(stopLeft, padding, buttonWidth, buttonHeight);
    }

    /// <summary>
    /// Rounds to the nearest pixel with a floor of 1, so 3 logical pixels at 120 DPI give 3.75,
    /// then 4.
    /// </summary>
    private int ScaleLogical(int logicalPixels) => Math.Max(1, (int)Math.Round(logicalPixels * DeviceDpi / 96.0));
    private void PositionOnPrimaryScreen()
    {
        // The system working area is the fallback when no primary screen is reported.
        Rectangle area = Screen.PrimaryScreen?.WorkingArea ?? SystemInformation.WorkingArea;
        int top = ScaleLogical(6);
        // If the banner is wider than the working area, the offset is clamped to 0 so it starts at
        // the left edge.
        Location = new Point(area.Left + Math.Max(0, (area.Width - Width) / 2), area.Top + top);
    }
}

[SupportedOSPlatform("windows")]
internal sealed class SharingBorderForm : Form
{
    private const int BorderWidth = 6;
    private const int WsExTransparent = 0x20;
    private const int WsExNoActivate = 0x08000000;
    private const int WsExToolWindow = 0x80;
    public SharingBorderForm()
    {
        FormBorderStyle = FormBorderStyle.None;
        ShowInTaskbar = false;
        TopMost = true;
        BackColor = Color.FromArgb(220, 38, 38);
        // The bounds span every monitor, so the frame traces the outer edge of the combined
        // desktop.
        Bounds = SystemInformation.VirtualScreen;
        // The region built from these bounds leaves only a 6-pixel frame; the interior is cut out.
        Region = CreateBorderRegion(ClientRectangle);
    }

    protected override bool ShowWithoutActivation => true;

    protected override CreateParams CreateParams
    {
        get
        {
            CreateParams parameters = base.CreateParams;
            // The tool-window and no-activate styles keep the frame out of the taskbar and stop it
            // from taking focus.
            parameters.ExStyle |= WsExToolWindow | WsExNoActivate | WsExTransparent;
            return parameters;
        }
    }

    public void SetControlActive(bool active)
    {
        // Uses the same red and orange pair as the banner, so both indicators change together.
        BackColor = active ? Color.FromArgb(220, 38, 38) : Color.FromArgb(234, 88, 12);
        Invalidate();
    }

    private static Region CreateBorderRegion(Rectangle bounds)
    {
        Region region = new(bounds);
        Rectangle interior = Rectangle.Inflate(bounds, -BorderWidth, -BorderWidth);
        // If the bounds are 12 pixels or less in either direction, the interior is empty and the
        // full rectangle stays filled.
        if (interior.Width > 0 && interior.Height > 0)
        {
            region.Exclude(interior);
        }

        return region;
    }
}
