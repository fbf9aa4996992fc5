/*
 * Runs a DirectX 11 compute stress test on the chosen graphics card until the duration ends or the
 * guard's token is cancelled. Each pass fills two equally sized buffers with the same seed, then a
 * second shader counts mismatched elements into a one-element counter. That count is read back
 * through a staging buffer. Any mismatch adds to the error total and calls the guard's abort. The
 * hash round count is doubled or halved after each pass from its measured time, and the total
 * hashing work becomes a score in billions of operations per second.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using RallaTia.Core.Model;
using Vortice.Direct3D11;
using Vortice.DXGI;

using Vortice.D3DCompiler;

namespace RallaTia.Stress;

/// <summary>
/// Charge 3D/calcul : la carte fait tourner un shader de compute en boucle. Chaque passe est générée deux fois,
/// puis les deux résultats sont comparés sur le GPU pour débusquer les erreurs de calcul ou de mémoire vidéo.
/// </summary>
public static class GpuComputeStress
{
    /// <summary>
    /// Four uints make 16 bytes, matching the shader's cbuffer P field for field; Pad keeps the
    /// constant buffer at the 16-byte multiple Direct3D 11 requires.
    /// </summary>
    private struct Params
    {
        public uint Seed;
        public uint Rounds;
        public uint Count;
        public uint Pad;
    }

    // Le shader enchaîne des étapes de hachage d'entiers, `Rounds` règle la charge de chaque passe.
    // Un dispatch trop long déclenche le TDR du pilote : le nombre de tours est recalibré à chaque passe.
    private const string Shader = """
        cbuffer P : register(b0) { uint seed; uint rounds; uint count; uint pad; };
        RWStructuredBuffer<uint> outBuf : register(u0);
        RWStructuredBuffer<uint> other : register(u1);
        RWStructuredBuffer<uint> counter : register(u2);
        uint Index(uint3 g, uint3 t) { return (g.y * 65535u + g.x) * 256u + t.x; }
        [numthreads(256, 1, 1)] void Gen(uint3 g : SV_GroupID, uint3 t : SV_GroupThreadID) {
            uint i = Index(g, t); if (i >= count) return;
            uint x = i ^ seed;
            [loop] for (uint r = 0; r < rounds; r++) { x = x * 1664525u + 1013904223u; x ^= x >> 13; x *= 0x5bd1e995u; x ^= x >> 15; }
            outBuf[i] = x;
        }
        [numthreads(256, 1, 1)] void Cmp(uint3 g : SV_GroupID, uint3 t : SV_GroupThreadID) {
            uint i = Index(g, t); if (i >= count) return;
            if (outBuf[i] != other[i]) InterlockedAdd(counter[0], 1);
        }
        """;

    /// <summary>
    /// Builds its own device, shaders and buffers, disposed through using declarations on return.
    /// </summary>
    public static StressResult Run(TimeSpan duration, StressGuard guard)
    {
        var result = new StressResult { Name = "GPU calcul", Ran = true, ScoreUnit = "Gops/s" };
        using var adapter = GpuDevice.BestAdapter(out var gpuName, out var vram) ?? throw new InvalidOperationException("Aucune carte graphique DirectX 11");
        var (device, context) = GpuDevice.Create(adapter);
        using var d = device;
        using var imm = context;
        result.Detail = gpuName;

        // Example with 8 GiB of VRAM: vram/4 is 2 GiB, clamped to 2048 MiB; tested is min(2 GiB,
        // vram/5 = 1717986918) = 1717986918, rounded down to 1717986916, so count = 429496729
        // uints.
        long bytes = Math.Min(Math.Max(128L << 20, vram / 4), 2048L << 20);
        long tested = Math.Max(64L << 20, Math.Min(bytes, vram / 5)) / 4 * 4;
        uint count = (uint)(tested / 4);
        // Two buffers of tested bytes each are filled and compared.
        result.TestedBytes = tested * 2;

        var blobGen = Compiler.Compile(Shader, "Gen", "compute.hlsl", "cs_5_0", ShaderFlags.OptimizationLevel3);
        var blobCmp = Compiler.Compile(Shader, "Cmp", "compute.hlsl", "cs_5_0", ShaderFlags.OptimizationLevel3);
        using var gen = device.CreateComputeShader(blobGen.Span);
        using var cmp = device.CreateComputeShader(blobCmp.Span);

        ID3D11Buffer Sbuf(uint elements) => device.CreateBuffer(
            elements * 4, BindFlags.UnorderedAccess, ResourceUsage.Default, CpuAccessFlags.None, ResourceOptionFlags.BufferStructured, 4);
        using var bufOut = Sbuf(count);
        using var bufRef = Sbuf(count);
        using var bufCnt = Sbuf(1);
        using var staging = device.CreateBuffer(4, BindFlags.None, ResourceUsage.Staging, CpuAccessFlags.Read, ResourceOptionFlags.None);
        using var uavOut = device.CreateUnorderedAccessView(bufOut, new UnorderedAccessViewDescription(bufOut, Format.Unknown, 0, count));
        using var uavRef = device.CreateUnorderedAccessView(bufRef, new UnorderedAccessViewDescription(bufRef, Format.Unknown, 0, count));
        using var uavCnt = device.CreateUnorderedAccessView(bufCnt, new UnorderedAccessViewDescription(bufCnt, Format.Unknown, 0, 1));
        using var cb = device.CreateBuffer((uint)Marshal.SizeOf<Params>(), BindFlags.ConstantBuffer, ResourceUsage.Default, CpuAccessFlags.None, ResourceOptionFlags.None, 0);

        // Groups of 256 threads are spread over x (at most 65535) and y, matching Index in the
        // shader; e.g. 1677722 groups give x = 65535, y = 26, and surplus threads return on i >=
        // count.
        uint groups = (count + 255) / 256;
        uint x = Math.Min(groups, 65535u), y = (groups + 65534) / 65535;

        uint rounds = 32;
        long errors = 0;
        double opsDone = 0;
        var sw = Stopwatch.StartNew();
        uint seed = 1;

        while (sw.Elapsed < duration && !guard.Token.IsCancellationRequested)
        {
            var passSw = Stopwatch.StartNew();
            // The seed changes every pass, so each pass writes new values over the previous ones.
            var p = new Params { Seed = seed++, Rounds = rounds, Count = count };
            imm.UpdateSubresource(p, cb);
            imm.CSSetConstantBuffer(0, cb);

            imm.CSSetShader(gen);
            imm.CSSetUnorderedAccessView(0, uavOut);
            imm.Dispatch(x, y, 1);
            // Same shader, seed and rounds into the second buffer, so both buffers should hold
            // identical values.
            imm.CSSetUnorderedAccessView(0, uavRef);
            imm.Dispatch(x, y, 1); // seconde passe : généré puis comparé pour débusquer une erreur transitoire du GPU

            var zero = 0u;
            // The counter must be zeroed before each compare, otherwise mismatches from earlier
            // passes would be counted again.
            imm.UpdateSubresource(zero, bufCnt);
            imm.CSSetShader(cmp);
            imm.CSSetUnorderedAccessView(0, uavOut);
            imm.CSSetUnorderedAccessView(1, uavRef);
            imm.CSSetUnorderedAccessView(2, uavCnt);
            imm.Dispatch(x, y, 1);
            // Leaves no buffer bound to the compute stage's unordered-access slots between passes.
            imm.CSSetUnorderedAccessView(0, null);
            imm.CSSetUnorderedAccessView(1, null);
            imm.CSSetUnorderedAccessView(2, null);

            // Only the counter is copied to the CPU-readable staging buffer, and passSw is only
            // read after Map returns.
            imm.CopyResource(staging, bufCnt);
            var hr = imm.Map(staging, 0, MapMode.Read, 0, out var map);
            if (hr.Failure)
            {
                var reason = device.DeviceRemovedReason;
                // A failed Map is labelled "aborted-tdr" when the device reports a removal reason,
                // otherwise "failed".
                guard.Abort(reason.Failure ? "aborted-tdr" : "failed", $"Map 0x{(uint)hr.Code:X8}");
                break;
            }
            uint diff = (uint)Marshal.ReadInt32(map.DataPointer);
            imm.Unmap(staging, 0);
            if (diff > 0)
            {
                errors += diff;
                guard.Abort("aborted-error", $"{diff} valeur(s) différente(s) en mémoire vidéo");
            }

            // Example: count 429496729, rounds 32 gives 2 × 429496729 × 32 × 6 ≈ 164.9 billion
            // operations for the pass.
            opsDone += 2.0 * count * rounds * 6; // 6 multiply/shift mélangés par tour
            // Ajustement par passe : on garde chaque passe entre 150 et 600 ms.
            double ms = passSw.Elapsed.TotalMilliseconds;
            // Example: a 100 ms pass at 32 rounds moves to 64; doubling stops once rounds reaches
            // 8192, halving once rounds is 4 or less.
            if (ms < 150 && rounds < (1 << 13)) rounds *= 2;
            else if (ms > 600 && rounds > 4) rounds /= 2;
        }

        result.DurationSeconds = Math.Round(sw.Elapsed.TotalSeconds, 1);
        result.Errors = errors;
        // Operations per second divided by 1e9, rounded to one decimal, matching the "Gops/s"
        // unit.
        result.Score = Math.Round(opsDone / sw.Elapsed.TotalSeconds / 1e9, 1);
        result.Outcome = errors > 0 ? "aborted-error" : "completed";
        return result;
    }
}
