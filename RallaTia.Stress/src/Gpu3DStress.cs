/*
 * Runs a fixed-size ray-marching GPU load in its own window for a given duration and reports
 * frame-rate statistics. Run starts Render on a dedicated STA thread and lets the guard read a
 * live FPS value while it runs. After the thread ends, Run reduces the collected frame times into
 * average, minimum and 1% low FPS. Render owns every Direct3D and window object and draws one
 * fullscreen triangle per frame with the embedded shader. It stops on elapsed time, guard
 * cancellation, window closing or a failed Present. The two threads share only the frame-time
 * list, the FPS callback and the result, and Run reads them after Join.
 */
using System.Runtime.InteropServices;
using RallaTia.Core.Model;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;

namespace RallaTia.Stress;

public static class Gpu3DStress
{
    /// <summary>
    /// The whole image is one signed-distance scene marched per pixel. Each pixel takes up to 160
    /// march steps; pixels that hit something add six normal samples, up to 48 shadow steps and six
    /// occlusion samples. Each of these calls map with its four-step folded-box loop, so the cost
    /// grows with pixel count and scene detail, not with geometry. The vertex shader builds a
    /// fullscreen triangle from SV_VertexID alone: ids 0, 1 and 2 give p = (0,0), (2,0), (0,2) and
    /// clip positions (-1,1), (3,1), (-1,-3). The cbuffer order iTime, iW, iH, pad must match
    /// FrameParams.
    /// </summary>
    private const string Shader = @"cbuffer Frame : register(b0) { float iTime; float iW; float iH; float pad; };
struct VSOut { float4 pos : SV_Position; float2 uv : TEXCOORD0; };
VSOut VS(uint id : SV_VertexID) {
    VSOut o; float2 p = float2((id << 1) & 2, id & 2);
    o.pos = float4(p * float2(2, -2) + float2(-1, 1), 0, 1); o.uv = p; return o;
}
float sdBox(float3 p, float3 b) { float3 q = abs(p) - b; return length(max(q, 0)) + min(max(q.x, max(q.y, q.z)), 0); }
float map(float3 p) {
    float3 q = p; q.xz = fmod(abs(q.xz) + 2.0, 4.0) - 2.0;
    float d = sdBox(q, float3(0.6, 0.6 + 0.4 * sin(iTime + p.x), 0.6)) - 0.15;
    float s = length(p - float3(sin(iTime) * 3.0, 1.5 + cos(iTime * 1.3), cos(iTime) * 3.0)) - 1.0;
    for (int i = 0; i < 4; i++) { q = abs(q) - 0.35; q.xy = mul(float2x2(0.8, -0.6, 0.6, 0.8), q.xy); d = min(d, sdBox(q, 0.12)); }
    return min(min(d, s), p.y + 1.0);
}
float3 nrm(float3 p) { float2 e = float2(0.001, 0); return normalize(float3(map(p + e.xyy) - map(p - e.xyy), map(p + e.yxy) - map(p - e.yxy), map(p + e.yyx) - map(p - e.yyx))); }
float shadow(float3 ro, float3 rd) { float r = 1, t = 0.05; [loop] for (int i = 0; i < 48; i++) { float h = map(ro + rd * t); r = min(r, 10 * h / t); t += clamp(h, 0.02, 0.5); if (h < 0.001 || t > 20) break; } return saturate(r); }
float4 PS(VSOut i) : SV_Target {
    float2 uv = (i.uv * 2 - 1) * float2(iW / iH, -1);
    float3 ro = float3(sin(iTime * 0.2) * 8, 3, cos(iTime * 0.2) * 8), ta = 0, fw = normalize(ta - ro), rt = normalize(cross(fw, float3(0, 1, 0))), up = cross(rt, fw);
    float3 rd = normalize(uv.x * rt + uv.y * up + 1.6 * fw);
    float t = 0; [loop] for (int k = 0; k < 160; k++) { float h = map(ro + rd * t); if (h < 0.0005 || t > 40) break; t += h; }
    float3 col = float3(0.05, 0.07, 0.1);
    if (t < 40) {
        float3 p = ro + rd * t, n = nrm(p), l = normalize(float3(0.6, 0.8, 0.3));
        float dif = saturate(dot(n, l)) * shadow(p + n * 0.01, l);
        float ao = 0; [loop] for (int j = 1; j <= 6; j++) { float hh = 0.06 * j; ao += (hh - map(p + n * hh)) / j; }
        col = (0.15 + 0.85 * dif) * (0.5 + 0.5 * cos(float3(0, 2, 4) + p.y + iTime)) * saturate(1 - 3 * ao);
    }
    return float4(pow(col, 0.4545), 1);
}";

    /// <summary>
    /// Blocks the caller until rendering ends. The result is named, marked as run and set to FPS
    /// before any GPU work, so a failure still returns it.
    /// </summary>
    public static StressResult Run(TimeSpan duration, StressGuard guard)
    {
        var result = new StressResult { Name = "GPU 3D", Ran = true, ScoreUnit = "FPS" };
        var frameTimes = new List<double>();
        double currentFps = 0;
        // The guard reads currentFps through this closure while the render thread writes it
        // through the callback. It is cleared after Join so the guard stops reading a finished
        // run.
        guard.Fps = () => currentFps;

        Exception? failure = null;
        var thread = new Thread(() =>
        {
            try { Render(duration, guard, frameTimes, f => currentFps = f, result); }
            catch (Exception ex) { failure = ex; }
        });
        // WinForms windows and the message pump in Render require a single-threaded apartment, so
        // Render gets its own thread.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        thread.Join();
        guard.Fps = null;

        // An exception from Render, including the no-adapter case, sets the outcome to failed and
        // replaces the adapter name in Detail with the message.
        if (failure != null)
        {
            result.Outcome = "failed";
            result.Detail = failure.Message;
        }

        double elapsed = 0;
        // Frames count only once the running total passes 2000 ms, which drops warm-up. At a
        // steady 16 ms per frame the 126th frame is the first kept, since 125 × 16 = 2000 is not
        // above the threshold. The lambda's running sum relies on Where visiting frames in order.
        var frames = frameTimes.Where(ft => (elapsed += ft) > 2000).ToList();
        // With ten or fewer kept frames, the FPS fields and Score stay unset.
        if (frames.Count > 10)
        {
            // Averages are taken over frame times and then inverted: a 12.5 ms mean gives 80 FPS,
            // and the slowest single frame gives MinFps.
            result.AvgFps = Math.Round(1000.0 / frames.Average(), 1);
            result.MinFps = Math.Round(1000.0 / frames.Max(), 1);
            // Takes the slowest 1% of frames, at least one: 500 frames use the 5 worst, and 50
            // frames use only the single worst.
            var worst = frames.OrderByDescending(x => x).Take(Math.Max(1, frames.Count / 100)).ToList();
            result.Low1PercentFps = Math.Round(1000.0 / worst.Average(), 1);
            result.Score = result.AvgFps;
        }

        return result;
    }

    /// <summary>
    /// Throws instead of returning errors, and Run catches and records them. Fills Detail,
    /// DurationSeconds and Outcome on the shared result.
    /// </summary>
    private static void Render(TimeSpan duration, StressGuard guard, List<double> frameTimes,
        Action<double> fps, StressResult result)
    {
        using var adapter = GpuDevice.BestAdapter(out var adapterName, out _)
            ?? throw new InvalidOperationException("Aucune carte graphique DirectX 11");
        var (device, ctx) = GpuDevice.Create(adapter);
        using (device)
        using (ctx)
        {
            result.Detail = adapterName;
            using var form = new System.Windows.Forms.Form
            {
                Text = "RallaTia — test graphique (Échap pour arrêter)",
                ClientSize = new System.Drawing.Size(1280, 720),
                StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen,
                FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle,
                MaximizeBox = false,
                KeyPreview = true
            };
            // Set by FormClosed, whether the close comes from Escape or the window's close button.
            bool userClosed = false;
            form.KeyDown += (_, e) => { if (e.KeyCode == System.Windows.Forms.Keys.Escape) form.Close(); };
            form.FormClosed += (_, _) => userClosed = true;
            form.Show();

            // The swap chain comes from the adapter's own factory, so it matches the device
            // created on that adapter.
            using var factory = adapter.GetParent<IDXGIFactory2>();
            // The 1280×720 size here must agree with the form's client size, the viewport and the
            // Width/Height sent to the shader.
            var swapDesc = new SwapChainDescription1
            {
                Width = 1280, Height = 720,
                Format = Format.B8G8R8A8_UNorm,
                BufferUsage = Usage.RenderTargetOutput,
                SampleDescription = new SampleDescription(1, 0),
                BufferCount = 2,
                Scaling = Scaling.Stretch,
                SwapEffect = SwapEffect.FlipDiscard,
                AlphaMode = AlphaMode.Ignore
            };
            using var swapChain = factory.CreateSwapChainForHwnd(device, form.Handle, swapDesc);
            // Stops DXGI from switching to fullscreen on Alt+Enter, which keeps the back buffer at
            // the fixed size.
            factory.MakeWindowAssociation(form.Handle, WindowAssociationFlags.IgnoreAltEnter);

            using var backBuffer = swapChain.GetBuffer<ID3D11Texture2D>(0);
            using var rtv = device.CreateRenderTargetView(backBuffer);

            var vsBlob = Vortice.D3DCompiler.Compiler.Compile(Shader, "VS", "stress.hlsl", "vs_5_0");
            var psBlob = Vortice.D3DCompiler.Compiler.Compile(Shader, "PS", "stress.hlsl", "ps_5_0");
            using var vs = device.CreateVertexShader(vsBlob.Span);
            using var ps = device.CreatePixelShader(psBlob.Span);
            // Sized from FrameParams, which must mirror the shader's Frame cbuffer of four floats
            // (16 bytes).
            using var cb = device.CreateBuffer((uint)Marshal.SizeOf<FrameParams>(),
                BindFlags.ConstantBuffer, ResourceUsage.Default);

            var timer = System.Diagnostics.Stopwatch.StartNew();
            var frameClock = System.Diagnostics.Stopwatch.StartNew();
            var recent = new Queue<double>();

            while (timer.Elapsed < duration && !guard.Token.IsCancellationRequested && !userClosed)
            {
                // Pumps window messages so that Escape and closing are seen. Without it, the
                // window would stop responding and userClosed would never change.
                System.Windows.Forms.Application.DoEvents();
                // Checked again right after pumping so no frame is drawn to a window that has just
                // closed.
                if (userClosed) break;

                // Scene animation follows wall-clock time, so the motion is the same at any frame
                // rate.
                var fp = new FrameParams { Time = (float)timer.Elapsed.TotalSeconds, Width = 1280, Height = 720 };
                ctx.UpdateSubresource(in fp, cb);
                ctx.OMSetRenderTargets(rtv);
                ctx.RSSetViewport(new Viewport(1280, 720));
                ctx.ClearRenderTargetView(rtv, new Color4(0, 0, 0, 1));
                ctx.IASetPrimitiveTopology(PrimitiveTopology.TriangleList);
                ctx.VSSetShader(vs);
                ctx.PSSetShader(ps);
                ctx.PSSetConstantBuffer(0, cb);
                // Draws three vertices with no vertex buffer or input layout; the vertex shader
                // derives positions from the vertex id.
                ctx.Draw(3, 0);

                // Sync interval 0 presents without waiting for vertical blank, so the frame rate
                // is not capped at the display's refresh rate.
                var hr = swapChain.Present(0);
                if (hr.Failure)
                {
                    // Device-lost codes are reported as aborted-tdr with the device's removal
                    // reason. Any other failure is reported as a plain Present error.
                    if (GpuDevice.IsDeviceLost(hr.Code))
                        guard.Abort("aborted-tdr", $"0x{(uint)hr.Code:X8} ({device.DeviceRemovedReason.Code:X8})");
                    else
                        guard.Abort("failed", $"Present 0x{(uint)hr.Code:X8}");
                    break;
                }

                // Measured from Present to Present, so window message handling counts in each
                // frame time.
                var ft = frameClock.Elapsed.TotalMilliseconds;
                frameClock.Restart();
                frameTimes.Add(ft);
                recent.Enqueue(ft);
                while (recent.Count > 60) recent.Dequeue();
                fps(1000.0 / recent.Average());
            }

            result.DurationSeconds = Math.Round(timer.Elapsed.TotalSeconds, 1);
            // Only a close by the user without guard cancellation counts as a user abort. Any
            // other exit from the loop is recorded as completed.
            result.Outcome = userClosed && !guard.Token.IsCancellationRequested
                ? "aborted-user" : "completed";
            form.Close();
        }
    }
}
