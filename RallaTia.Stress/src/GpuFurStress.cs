/*
 * Draws a torus as 64 instanced, translucent shells, each pushed outward by its layer fraction and
 * sagging with its square, then thins every shell by discarding noise cells whose hash falls below
 * that layer. Run gives GpuWindow a setup callback that creates the shaders, constant buffer and
 * states once. The returned Renderer replays the per-frame draw and disposes those objects when
 * the loop ends.
 */
using System.Runtime.InteropServices;
using Vortice.Direct3D11;

namespace RallaTia.Stress;

/// <summary>Passe fourrure : 64 coques concentriques instanciées autour d'un
/// tore à 96x48, découpées par du bruit (franges de poils).</summary>
public static class GpuFurStress
{
    /// <summary>
    /// Instance count of the draw and the shader's divisor in layer = inst / shells, so layers run
    /// 0, 1/64 … 63/64 and never reach 1.
    /// </summary>
    public const int Shells = 64;
    /// <summary>
    /// VS builds the torus from SV_VertexID alone, with no vertex buffer: vid / 6 picks one of
    /// 96x48 quads and vid % 6 a corner of its two triangles; quad 100, for example, is column 4,
    /// row 1. PS hashes a grid 24 times finer than the quads. At layer 0 nothing is discarded, and
    /// at layer 0.5 about half the cells survive. Alpha falls from 1.0 at the inner shell to about
    /// 0.36 at the outer one.
    /// </summary>
    private const string Shader = """
        cbuffer Frame : register(b0) { float iTime; float iW; float iH; float shells; };
        static const uint SU = 96, SV = 48;
        struct VSOut { float4 pos : SV_Position; float3 n : NORMAL; float2 uv : TEXCOORD0; float layer : TEXCOORD1; };
        float3 rotY(float3 p, float a) { float c = cos(a), s = sin(a); return float3(p.x * c - p.z * s, p.y, p.x * s + p.z * c); }
        float3 rotX(float3 p, float a) { float c = cos(a), s = sin(a); return float3(p.x, p.y * c - p.z * s, p.y * s + p.z * c); }
        VSOut VS(uint vid : SV_VertexID, uint inst : SV_InstanceID) {
            uint quad = vid / 6, corner = vid % 6;
            uint2 offs[6] = { uint2(0, 0), uint2(1, 0), uint2(0, 1), uint2(1, 0), uint2(1, 1), uint2(0, 1) };
            float u = ((quad % SU) + offs[corner].x) / (float)SU, v = ((quad / SU) + offs[corner].y) / (float)SV;
            float a = u * 6.2831853, b = v * 6.2831853, layer = inst / shells;
            float3 n = float3(cos(a) * cos(b), sin(b), sin(a) * cos(b));
            float3 p = float3((1.0 + 0.45 * cos(b)) * cos(a), 0.45 * sin(b), (1.0 + 0.45 * cos(b)) * sin(a));
            p += n * 0.2 * layer + float3(sin(iTime * 1.7 + a * 3.0), -1.0, cos(iTime * 1.3 + b * 2.0)) * 0.06 * layer * layer;
            p = rotX(rotY(p, iTime * 0.5), 0.6); n = rotX(rotY(n, iTime * 0.5), 0.6);
            float3 vp = p - float3(0, 0, 3.4);
            VSOut o;
            o.pos = float4(vp.x * 1.7 / (iW / iH), vp.y * 1.7, 0.5 * -vp.z, -vp.z);
            o.n = n; o.uv = float2(u, v); o.layer = layer;
            return o;
        }
        float hash(float2 p) { return frac(sin(dot(p, float2(127.1, 311.7))) * 43758.5453); }
        float4 PS(VSOut i) : SV_Target {
            float2 cell = floor(i.uv * float2(SU * 24.0, SV * 24.0));
            float h = hash(cell);
            if (h < i.layer) discard;
            float3 n = normalize(i.n), l = normalize(float3(0.4, 0.8, 0.6));
            float acc = 0;
            [loop] for (int k = 0; k < 24; k++) acc += hash(cell + k) * sin(iTime * 0.7 + k);
            float3 col = lerp(float3(0.35, 0.2, 0.08), float3(0.95, 0.75, 0.45), i.layer) * (0.3 + 0.7 * saturate(dot(n, l))) * (0.85 + 0.15 * frac(acc));
            return float4(col, 0.35 + 0.65 * (1.0 - i.layer));
        }
        """;

    /// <summary>
    /// Compiles both entry points with the profiles Run uses, but creates no device objects and
    /// keeps no bytecode.
    /// </summary>
    public static void ValidateShaders()
    {
        GpuWindow.Compile(Shader, "VS", "vs_5_0");
        GpuWindow.Compile(Shader, "PS", "ps_5_0");
    }

    /// <summary>
    /// The setup callback runs once GpuWindow holds the device and back buffer. Its draw callback
    /// then runs each frame and reads f.Time, which the loop sets before every Render.
    /// </summary>
    internal static RallaTia.Core.Model.StressResult Run(TimeSpan duration, StressGuard guard, GpuWindow.Target target)
        => GpuWindow.Run("RallaTia — test fourrure", "GPU fourrure", duration, guard, target, f =>
        {
            var device = f.Device;
            var vs = device.CreateVertexShader(GpuWindow.Compile(Shader, "VS", "vs_5_0").Span);
            var ps = device.CreatePixelShader(GpuWindow.Compile(Shader, "PS", "ps_5_0").Span);
            // The shader reads this buffer as its Frame cbuffer: time, width, height and shell
            // count.
            var cb = device.CreateBuffer((uint)Marshal.SizeOf<SceneParams>(), BindFlags.ConstantBuffer);
            // There is no depth buffer, so the faded outer shells blend over inner ones in
            // instance order, from inner to outer.
            var blend = device.CreateBlendState(BlendDescription.NonPremultiplied);
            // No culling keeps shell triangles visible from both sides as the torus turns.
            var raster = device.CreateRasterizerState(RasterizerDescription.CullNone);
            var scene = new Scene { Vs = vs, Ps = ps, Cb = cb, Blend = blend, Raster = raster };

            return new Renderer(scene, (ctx) =>
            {
                // Extra carries Shells into the shader's shells field, the divisor for each
                // instance's layer.
                var data = new SceneParams { Time = f.Time, Width = f.Width, Height = f.Height, Extra = Shells };
                ctx.UpdateSubresource(ref data, scene.Cb);
                ctx.OMSetRenderTargets(f.BackBuffer);
                ctx.OMSetBlendState(scene.Blend);
                ctx.RSSetState(scene.Raster);
                ctx.RSSetViewport(new Vortice.Mathematics.Viewport(f.Width, f.Height));
                ctx.ClearRenderTargetView(f.BackBuffer, new Vortice.Mathematics.Color4(0.04f, 0.05f, 0.07f, 1f));
                ctx.IASetPrimitiveTopology(Vortice.Direct3D.PrimitiveTopology.TriangleList);
                ctx.VSSetShader(scene.Vs);
                ctx.VSSetConstantBuffer(0, scene.Cb);
                ctx.PSSetShader(scene.Ps);
                ctx.PSSetConstantBuffer(0, scene.Cb);
                // 96 × 48 quads × 6 vertices = 27,648 vertices per shell, × 64 instances =
                // 1,769,472 vertices per frame.
                ctx.DrawInstanced(96u * 48u * 6u, Shells, 0, 0);
            });
        });

    private sealed class Scene : IDisposable
    {
        public required ID3D11VertexShader Vs { get; init; }
        public required ID3D11PixelShader Ps { get; init; }
        public required ID3D11Buffer Cb { get; init; }
        public required ID3D11BlendState Blend { get; init; }
        public required ID3D11RasterizerState Raster { get; init; }
        public void Dispose() { Vs.Dispose(); Ps.Dispose(); Cb.Dispose(); Blend.Dispose(); Raster.Dispose(); }
    }

    /// <summary>
    /// Forwards each frame's context to the draw delegate and disposes only the owned object.
    /// </summary>
    internal sealed class Renderer : GpuWindow.IRenderer
    {
        private readonly IDisposable _owned;
        private readonly Action<ID3D11DeviceContext> _draw;

        public Renderer(IDisposable owned, Action<ID3D11DeviceContext> draw)
        {
            _owned = owned;
            _draw = draw;
        }

        public void Render(GpuWindow.Frame frame) => _draw(frame.Context);
        public void Dispose() => _owned.Dispose();
    }
}
