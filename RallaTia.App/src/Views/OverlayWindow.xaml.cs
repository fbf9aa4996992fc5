/*
 * Shows live game statistics in a small topmost window pinned to a corner of the work area. The
 * Options object is shared with its owner, and each Update reads it again, so toggles and corner
 * changes apply from the next snapshot on. Once the native window exists, extended styles let
 * mouse input pass through to the window underneath, and every change in size moves the window
 * back into its corner.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using RallaTia.Core.I18n;
using RallaTia.Stress;

namespace RallaTia.App.Views;

/// <summary>
/// in-game overlay: topmost, transparent to the mouse, in the chosen corner; FollowView changes
/// its Options live and calls Update with each snapshot
/// </summary>
public partial class OverlayWindow : Window
{
    /// <summary>
    /// Corner is matched by Place: a value ending in "right" pins to the right edge and one
    /// starting with "bottom" pins to the bottom edge, and anything else lands top-left.
    /// </summary>
    public sealed class Options
    {
        public string Corner { get; set; } = "top-left";
        public bool Frames { get; set; } = true;
        public bool Limiter { get; set; } = true;
        public bool Gpu { get; set; } = true;
        public bool Cpu { get; set; } = true;
        public bool Memory { get; set; }
        public bool Latency { get; set; }
    }

    private readonly Options _options;

    public OverlayWindow(Options options)
    {
        _options = options;
        InitializeComponent();
        // Re-placing on every size change keeps the bottom and right edges anchored as the text
        // grows or shrinks.
        SizeChanged += (_, _) => Place();
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        // clicks go through to the game underneath
        var hwnd = new WindowInteropHelper(this).Handle;
        // The styles are ORed into the existing ones: transparent lets clicks fall through,
        // layered goes with it, and tool window keeps the overlay out of the taskbar and Alt+Tab.
        SetWindowLong(hwnd, GwlExStyle, GetWindowLong(hwnd, GwlExStyle) | WsExTransparent | WsExLayered | WsExToolWindow);
    }

    public void Update(LiveStats s)
    {
        // Values are rounded to whole numbers, so 59.6 gives "60 FPS"; null shows a dash.
        static string N(double? v, string unit) => v is { } x ? $"{x:0} {unit}" : "–";
        var lines = new List<string>();
        if (_options.Frames) lines.Add($"{N(s.Fps, "FPS")}  {N(s.FrameTimeMs, "ms")}  1% {N(s.Low1, "FPS")}");
        // An empty Limiter adds no line; otherwise its value picks the localized "follow.limit."
        // text.
        if (_options.Limiter && s.Limiter.Length > 0) lines.Add(Loc.T("follow.limitedBy", Loc.T("follow.limit." + s.Limiter)));
        if (_options.Gpu) lines.Add($"GPU {N(s.GpuLoad, "%")}  {N(s.GpuTemp, "°C")}  {N(s.GpuMhz, "MHz")}");
        if (_options.Cpu) lines.Add($"CPU {N(s.CpuLoad, "%")}  {N(s.CpuTemp, "°C")}  {N(s.CpuMhz, "MHz")}");
        if (_options.Memory) lines.Add($"RAM {N(s.RamUsedPct, "%")}  VRAM {N(s.VramUsedMb, "Mo")}");
        if (_options.Latency) lines.Add($"{Loc.T("follow.v.latency")} {N(s.LatencyMs, "ms")}");
        Lines.Text = string.Join("\n", lines);
        // Placing after the text changes uses the current size; SizeChanged places it again once
        // layout has resized the window.
        Place();
    }

    private void Place()
    {
        var area = SystemParameters.WorkArea;
        const double margin = 12;
        // With a work area ending at 1920 and a window 200 wide, a right corner sets Left to 1708.
        Left = _options.Corner.EndsWith("right") ? area.Right - ActualWidth - margin : area.Left + margin;
        Top = _options.Corner.StartsWith("bottom") ? area.Bottom - ActualHeight - margin : area.Top + margin;
    }

    /// <summary>
    /// Index -20 selects the extended style; the three flags are ORed into it in
    /// OnSourceInitialized.
    /// </summary>
    private const int GwlExStyle = -20, WsExTransparent = 0x20, WsExLayered = 0x80000, WsExToolWindow = 0x80;
    [DllImport("user32.dll")] private static extern int GetWindowLong(IntPtr hwnd, int index);
    [DllImport("user32.dll")] private static extern int SetWindowLong(IntPtr hwnd, int index, int value);
}
