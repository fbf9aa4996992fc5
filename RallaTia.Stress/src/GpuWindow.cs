/*
 * Hosts every GPU stress run. Run starts an STA thread, and Loop on that thread picks the best
 * DirectX 11 adapter, covers the chosen screen with a borderless topmost form, builds a flip-model
 * swap chain and calls the scenario's setup once. Each iteration pumps window messages, renders,
 * presents without vsync and records the frame time. The loop stops when the duration elapses, the
 * guard's token is cancelled, the window closes or Present fails. Run blocks on the thread, then
 * FrameStats turns the recorded times into FPS figures.
 */
using System.Diagnostics;
using Vortice.D3DCompiler;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace RallaTia.Stress;

/// <summary>Boucle présentation partagée : fenêtre plein écran sur l'écran choisi,
/// swap-chain flip-model, Échap pour arrêter. Le rendu est fourni par le scénario.</summary>
internal static class GpuWindow
{
    /// <summary>
    /// Screen is compared with Screen.DeviceName; an unknown name falls back to the primary screen.
    /// </summary>
    public sealed record Target(int Width, int Height, string Screen);

    public sealed class Frame
    {
        public required ID3D11Device Device { get; init; }
        public required ID3D11DeviceContext Context { get; init; }
        public required ID3D11RenderTargetView BackBuffer { get; init; }
        public required int Width { get; init; }
        public required int Height { get; init; }
        /// <summary>
        /// Seconds since the loop started, set before each Render; the other members are fixed at
        /// setup.
        /// </summary>
        public float Time { get; set; }
    }

    public interface IRenderer : IDisposable
    {
        void Render(Frame frame);
    }

    public static RallaTia.Core.Model.StressResult Run(string title, string name, TimeSpan duration,
        StressGuard guard, Target target, Func<Frame, IRenderer> setup)
    {
        var result = new RallaTia.Core.Model.StressResult
        {
            Name = name, Ran = true, ScoreUnit = "FPS",
            Resolution = $"{target.Width}x{target.Height}",
        };
        var frameTimes = new List<double>();
        double currentFps = 0;
        // Lets the guard poll the rolling FPS while the render thread writes it; it is cleared
        // once the thread has finished.
        guard.Fps = () => currentFps;

        Exception? failure = null;
        var thread = new Thread(() =>
        {
            try { Loop(title, duration, guard, target, frameTimes, f => currentFps = f, result, setup); }
            catch (Exception ex) { failure = ex; }
        });
        // Windows Forms needs a single-threaded apartment. Join makes Run block for the whole
        // test.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        thread.Join();
        guard.Fps = null;

        // An exception from Loop overrides the outcome and replaces the adapter name in Detail
        // with its message. FrameStats still runs on whatever frames were recorded.
        if (failure is not null)
        {
            result.Outcome = "failed";
            result.Detail = failure.Message;
        }
        FrameStats(frameTimes, result);
        return result;
    }

    public static void FrameStats(List<double> frameTimes, RallaTia.Core.Model.StressResult result)
    {
        // Échauffement compilation shader exclu : 2 premières secondes ignorées.
        double acc = 0;
        // acc is a running sum, so a frame is kept once its end time passes 2000 ms: at 16 ms per
        // frame, the first 125 frames are dropped.
        var steady = frameTimes.Where(ft => (acc += ft) > 2000).ToList();
        // Ten or fewer steady frames leave every FPS field and the score unset.
        if (steady.Count <= 10) return;
        var stats = RallaTia.Core.Analysis.FrameTimeStats.From(steady);
        result.AvgFps = stats.AvgFps;
        // Taken from the slowest single frame: a 50 ms worst frame gives 20.0.
        result.MinFps = Math.Round(1000.0 / steady.Max(), 1);
        result.Low1PercentFps = stats.Low1;
        result.Low01PercentFps = stats.Low01;
        result.P99Fps = stats.P99;
        result.Score = result.AvgFps;
    }

    private static void Loop(string title, TimeSpan duration, StressGuard guard, Target target,
        List<double> frameTimes, Action<double> fps, RallaTia.Core.Model.StressResult result,
        Func<Frame, IRenderer> setup)
    {
        // If no adapter is found, this throws, and Run reports the run as failed.
        using var adapter = GpuDevice.BestAdapter(out string adapterName, out _)
            ?? throw new InvalidOperationException("Aucune carte graphique DirectX 11");
        var (device, context) = GpuDevice.Create(adapter);
        using var dev = device;
        using var ctx = context;

        result.Detail = adapterName;
        var displayScreen = System.Windows.Forms.Screen.AllScreens
            .FirstOrDefault(s => s.DeviceName == target.Screen) ?? System.Windows.Forms.Screen.PrimaryScreen!;
        result.Screen = displayScreen.DeviceName;

        using var form = new System.Windows.Forms.Form
        {
            Text = title + " (Échap pour arrêter)", StartPosition = System.Windows.Forms.FormStartPosition.Manual,
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.None, Bounds = displayScreen.Bounds,
            TopMost = true, KeyPreview = true, BackColor = System.Drawing.Color.Black,
        };
        bool userClosed = false;
        // KeyPreview lets Escape reach the form whatever control has focus; closing the form sets
        // userClosed through FormClosed.
        form.KeyDown += (_, e) => { if (e.KeyCode == System.Windows.Forms.Keys.Escape) form.Close(); };
        form.FormClosed += (_, _) => userClosed = true;
        form.Show();

        using var factory = adapter.GetParent<IDXGIFactory2>();
        // Sized to the target rather than the screen, with Stretch scaling it to the form; two
        // buffers, FlipDiscard, no multisampling.
        var description = new SwapChainDescription1((uint)target.Width, (uint)target.Height, Vortice.DXGI.Format.B8G8R8A8_UNorm,
            false, Vortice.DXGI.Usage.RenderTargetOutput, 2, Scaling.Stretch, SwapEffect.FlipDiscard,
            AlphaMode.Ignore, SwapChainFlags.None);
        using var swapChain = factory.CreateSwapChainForHwnd(device, form.Handle, description);
        // Stops Alt+Enter from switching DXGI into exclusive fullscreen.
        factory.MakeWindowAssociation(form.Handle, WindowAssociationFlags.IgnoreAltEnter);
        using var backTexture = swapChain.GetBuffer<ID3D11Texture2D>(0);
        using var backView = device.CreateRenderTargetView(backTexture);
        var frame = new Frame { Device = device, Context = context, BackBuffer = backView, Width = target.Width, Height = target.Height };
        // Declared last, so the renderer and its GPU objects are disposed before the view, swap
        // chain and device.
        using var renderer = setup(frame);

        var stopwatch = Stopwatch.StartNew();
        var frameWatch = Stopwatch.StartNew();
        var recent = new Queue<double>();
        while (stopwatch.Elapsed < duration && !guard.Token.IsCancellationRequested && !userClosed)
        {
            // Pumps messages so Escape and close are handled. The check right after it ensures no
            // frame is drawn on a closed form.
            System.Windows.Forms.Application.DoEvents();
            if (userClosed) break;
            frame.Time = (float)stopwatch.Elapsed.TotalSeconds;
            renderer.Render(frame);
            // Sync interval 0 presents without waiting for vblank, so the frame rate is uncapped.
            var presented = swapChain.Present(0, PresentFlags.None);
            if (presented.Failure)
            {
                if (GpuDevice.IsDeviceLost(presented.Code))
                {
                    guard.Abort("aborted-tdr", $"0x{(uint)presented.Code:X8} ({device.DeviceRemovedReason.Code:X8})");
                }
                else
                {
                    guard.Abort("failed", $"Present 0x{(uint)presented.Code:X8}");
                }
                break;
            }
            // Measured from the previous frame's end, so each time covers message pumping,
            // rendering and Present together.
            double ms = frameWatch.Elapsed.TotalMilliseconds;
            frameWatch.Restart();
            frameTimes.Add(ms);
            recent.Enqueue(ms);
            while (recent.Count > 60) recent.Dequeue();
            fps(1000.0 / recent.Average());
        }
        result.DurationSeconds = Math.Round(stopwatch.Elapsed.TotalSeconds, 1);
        // The outcome is aborted-user only when the window was closed and the guard's token was
        // not cancelled; any other exit writes completed.
        result.Outcome = userClosed && !guard.Token.IsCancellationRequested ? "aborted-user" : "completed";
        form.Close();
    }

    /// <summary>
    /// Used both for validation and for building the shaders. The name rallatia.hlsl only labels
    /// the source in compiler messages.
    /// </summary>
    public static ReadOnlyMemory<byte> Compile(string source, string entry, string profile)
        => Compiler.Compile(source, entry, "rallatia.hlsl", profile, ShaderFlags.OptimizationLevel3);
}
