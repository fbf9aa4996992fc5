/*
 * Renders a two-pass 3D benchmark through GpuWindow and reports its frame rate. The setup callback
 * passed to GpuWindow.Run builds an HDR offscreen texture, the shaders, a sampler and a constant
 * buffer. It returns a renderer whose per-frame action first draws the ray-marched scene into that
 * texture. It then draws a post pass from the texture into the back buffer. ValidateShaders
 * compiles the same three entry points without creating a device.
 */
using System;
using System.Runtime.InteropServices;
using RallaTia.Core.Model;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;

namespace RallaTia.Stress;

public static class GpuBenchmark
{
    /// <summary>
    /// The scene is a ray-marched city. Space on the xz plane repeats in 6-unit cells, each cell's
    /// box height comes from a sine hash of its cell index, and window slots are cut every 0.5
    /// units of height. The ground is the plane y = 0. The camera moves forward along z at 9 × 0.35
    /// = 3.15 units per second of iTime. Output stays linear and can exceed 1 (windows add up to
    /// 2.5), which is why the post pass reads from a float target.
    /// </summary>
    private const string Scene = @"cbuffer Frame : register(b0) { float iTime; float iW; float iH; float extra; };
struct VSOut { float4 pos : SV_Position; float2 uv : TEXCOORD0; };
VSOut VS(uint id : SV_VertexID) {
    VSOut o; float2 p = float2((id << 1) & 2, id & 2);
    o.pos = float4(p * float2(2, -2) + float2(-1, 1), 0, 1); o.uv = p; return o;
}
float sdBox(float3 p, float3 b) { float3 q = abs(p) - b; return length(max(q, 0)) + min(max(q.x, max(q.y, q.z)), 0); }
float map(float3 p) {
    float3 q = p; q.xz = fmod(abs(q.xz) + 3.0, 6.0) - 3.0;
    float h = 1.2 + 0.8 * frac(sin(dot(floor((p.xz + 3.0) / 6.0), float2(12.9898, 78.233))) * 43758.5);
    float d = sdBox(q - float3(0, h, 0), float3(1.1, h, 1.1)) - 0.05;
    float3 w = q; w.y = fmod(w.y + 0.25, 0.5) - 0.25;
    d = max(d, -sdBox(w - float3(0, 0, 1.15), float3(0.9, 0.12, 0.1)));
    return min(d, p.y);
}
float3 nrm(float3 p) { float2 e = float2(0.001, 0); return normalize(float3(map(p + e.xyy) - map(p - e.xyy), map(p + e.yxy) - map(p - e.yxy), map(p + e.yyx) - map(p - e.yyx))); }
float shadow(float3 ro, float3 rd) { float r = 1, t = 0.05; [loop] for (int i = 0; i < 40; i++) { float h = map(ro + rd * t); r = min(r, 8 * h / t); t += clamp(h, 0.03, 0.6); if (h < 0.001 || t > 25) break; } return saturate(r); }
float4 PS(VSOut i) : SV_Target {
    float2 uv = (i.uv * 2 - 1) * float2(iW / iH, -1);
    float s = iTime * 0.35;
    float3 ro = float3(sin(s) * 14.0, 2.2 + sin(s * 1.7) * 0.8, s * 9.0), ta = ro + float3(cos(s * 0.8), -0.15, 1.0);
    float3 fw = normalize(ta - ro), rt = normalize(cross(fw, float3(0, 1, 0))), up = cross(rt, fw);
    float3 rd = normalize(uv.x * rt + uv.y * up + 1.5 * fw);
    float t = 0; [loop] for (int k = 0; k < 140; k++) { float h = map(ro + rd * t); if (h < 0.0006 || t > 60) break; t += h; }
    float3 sky = lerp(float3(0.9, 0.55, 0.3), float3(0.15, 0.25, 0.5), saturate(rd.y * 2.0));
    float3 col = sky;
    if (t < 60) {
        float3 p = ro + rd * t, n = nrm(p), l = normalize(float3(-0.5, 0.45, 0.7));
        float dif = saturate(dot(n, l)) * shadow(p + n * 0.01, l);
        float ao = 0; [loop] for (int j = 1; j <= 5; j++) { float hh = 0.08 * j; ao += (hh - map(p + n * hh)) / j; }
        float win = step(0.97, frac(p.y * 2.0 + 0.5)) * step(0.1, p.y);
        float3 alb = p.y < 0.01 ? float3(0.25, 0.25, 0.27) : float3(0.55, 0.5, 0.45);
        col = alb * (0.2 + 1.3 * dif * float3(1.0, 0.85, 0.7)) * saturate(1 - 2.5 * ao) + win * float3(2.5, 1.8, 0.9);
        col = lerp(col, sky, saturate(t / 60.0));
    }
    return float4(col, 1);
}";

    // Deuxieme passe : bloom de reference a pleine resolution + tonemap + vignette.
    private const string Post = @"Texture2D src : register(t0); SamplerState smp : register(s0);
cbuffer Frame : register(b0) { float iTime; float iW; float iH; float extra; };
struct VSOut { float4 pos : SV_Position; float2 uv : TEXCOORD0; };
VSOut VS(uint id : SV_VertexID) {
    VSOut o; float2 p = float2((id << 1) & 2, id & 2);
    o.pos = float4(p * float2(2, -2) + float2(-1, 1), 0, 1); o.uv = p; return o;
}
float4 PS(VSOut i) : SV_Target {
    float3 c = src.Sample(smp, i.uv).rgb, bloom = 0;
    float2 px = 1.0 / float2(iW, iH);
    [unroll] for (int y = -3; y <= 3; y++) [unroll] for (int x = -3; x <= 3; x++)
        bloom += max(src.Sample(smp, i.uv + float2(x, y) * px * 3).rgb - 1.0, 0);
    c += bloom / 49.0 * 0.8;
    c = c / (1 + c);
    float2 d = i.uv - 0.5; c *= 1 - dot(d, d) * 0.6;
    return float4(pow(c, 0.4545), 1);
}";

    /// <summary>Validation headless des shaders, sur le MEME code de compilation que le bench lui-meme.</summary>
    public static void ValidateShaders()
    {
        // Mirrors the three compilations Run performs. The post vertex shader is never compiled,
        // because the scene's identical vertex shader stays bound for both passes.
        GpuWindow.Compile(Scene, "VS", "vs_5_0");
        GpuWindow.Compile(Scene, "PS", "ps_5_0");
        GpuWindow.Compile(Post, "PS", "ps_5_0");
    }

    /// <summary>
    /// The device, size, time and back buffer come from the frame object f that GpuWindow.Run
    /// supplies. Resources are created in the outer lambda, and the returned inner lambda draws one
    /// frame.
    /// </summary>
    internal static StressResult Run(TimeSpan duration, StressGuard guard, GpuWindow.Target screen)
    {
        var result = GpuWindow.Run("RallaTia — benchmark 3D", "Benchmark 3D", duration,
            guard, screen, f =>
        {
            var device = f.Device;
            // A 16-bit float target keeps scene values above 1.0 for the bloom to extract. It is
            // bound as a render target in pass one and as shader input in pass two.
            var tex = device.CreateTexture2D(new Texture2DDescription
            {
                Format = Format.R16G16B16A16_Float, Width = (uint)f.Width, Height = (uint)f.Height, MipLevels = 1,
                ArraySize = 1, BindFlags = BindFlags.RenderTarget | BindFlags.ShaderResource,
                SampleDescription = new Vortice.DXGI.SampleDescription(1, 0)
            });
            var targetRtv = device.CreateRenderTargetView(tex);
            var targetSrv = device.CreateShaderResourceView(tex);
            var vs = device.CreateVertexShader(GpuWindow.Compile(Scene, "VS", "vs_5_0").Span);
            var ps = device.CreatePixelShader(GpuWindow.Compile(Scene, "PS", "ps_5_0").Span);
            var postPs = device.CreatePixelShader(GpuWindow.Compile(Post, "PS", "ps_5_0").Span);
            // Clamp addressing stops bloom taps near the edges, up to 9 pixels out, from wrapping
            // to the opposite side.
            var sampler = device.CreateSamplerState(SamplerDescription.LinearClamp);
            var cb = device.CreateBuffer((uint)Marshal.SizeOf<SceneParams>(),
                BindFlags.ConstantBuffer, ResourceUsage.Default);
            // All eight resources go into one Disposables and are released in the order listed.
            return new GpuFurStress.Renderer(new Disposables(tex, targetRtv, targetSrv, vs, ps, postPs, sampler, cb), ctx =>
            {
                // f.Time, Width and Height are read at draw time, not captured at setup.
                var sp = new SceneParams { Time = f.Time, Width = f.Width, Height = f.Height };
                ctx.UpdateSubresource(in sp, cb);
                ctx.IASetPrimitiveTopology(PrimitiveTopology.TriangleList);
                ctx.VSSetShader(vs);
                ctx.OMSetRenderTargets(targetRtv);
                ctx.RSSetViewport(new Viewport(f.Width, f.Height));
                ctx.PSSetShader(ps);
                ctx.PSSetConstantBuffer(0, cb);
                ctx.Draw(3, 0);

                // The second pass draws the same fullscreen triangle with the same vertex shader
                // into the back buffer. The post shader sums 49 taps, 3 pixels apart, of each
                // colour's excess over 1.0 and adds 0.8 of their mean. It then tonemaps with
                // c/(1+c), darkens the corners and gamma-corrects. For example, a tap at 2.5 adds
                // 1.5 before averaging.
                ctx.OMSetRenderTargets(f.BackBuffer);
                ctx.RSSetViewport(new Viewport(f.Width, f.Height));
                ctx.PSSetShader(postPs);
                ctx.PSSetShaderResource(0, targetSrv);
                ctx.PSSetSampler(0, sampler);
                ctx.Draw(3, 0);
                // Unbinding the texture as input lets the next frame bind it as a render target,
                // since Direct3D 11 does not let one resource be both at once.
                ctx.PSSetShaderResource(0, null);
            });
        });
        result.ScoreUnit = "FPS";
        return result;
    }

    /// <summary>
    /// Disposes each held item in the order given to the constructor.
    /// </summary>
    private sealed class Disposables(params IDisposable[] items) : IDisposable
    {
        public void Dispose()
        {
            foreach (var i in items) i.Dispose();
        }
    }
}
