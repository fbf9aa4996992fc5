using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Numerics;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;
using System.Threading;
using RallaTia.Core.Model;

namespace RallaTia.Stress;

/// <summary>
/// Stress CPU : charge entière (xorshift + multiplications) et charge flottante vectorisée
/// (FMA sur un tableau de 4096 doubles, 32 Kio par calcul). Le score est le débit total
/// en millions d'opérations/s, mesuré pendant l'épreuve.
/// </summary>
public static class CpuStress
{
    private const int Doubles = 4096;          // 32 KiB — tient en L1 : cœur, pas mémoire
    private const int FloatRounds = 2000;
    private const int IntRounds = 2_000_000;

    /// <summary>Une itération = IntRounds tours entiers + Doubles × FloatRounds opérations float,
    /// fixe pour toutes les ISA.</summary>
    private const double OpsPerIteration = IntRounds + (double)Doubles * FloatRounds;

    public static StressResult Run(TimeSpan duration, StressGuard guard, int threadCount)
    {
        var result = new StressResult { Name = "CPU", Ran = true, ScoreUnit = "Mops/s" };
        // The reference is computed once, before timing starts, on this machine and through the
        // same vector path the workers will take. Any different result from a worker therefore
        // means a fault, not a rounding difference between paths.
        ulong reference = Work(12345);            // calcul de référence (erreur = mismatch)
        long errors = 0, iterations = 0;

        var sw = Stopwatch.StartNew();
        // At least one thread runs, even when threadCount is zero or negative.
        var threads = Enumerable.Range(0, Math.Max(1, threadCount)).Select(i => new Thread(() =>
        {
            // Every iteration reuses the reference seed, so a correct core always returns exactly
            // the reference value.
            ulong seed = 12345;
            while (sw.Elapsed < duration && !guard.Token.IsCancellationRequested)
            {
                if (Work(seed) != reference) { Interlocked.Increment(ref errors); guard.Abort("aborted-error", "erreur de calcul processeur"); }
                Interlocked.Increment(ref iterations);
            }
        })
        { IsBackground = true, Priority = ThreadPriority.BelowNormal, Name = $"RallaTia CPU {i}" }).ToList();
        threads.ForEach(t => t.Start());
        threads.ForEach(t => t.Join());

        result.DurationSeconds = Math.Round(sw.Elapsed.TotalSeconds, 1);
        result.Errors = errors;
        // OpsPerIteration = 2,000,000 + 4096 × 2000 = 10,192,000. For example, 100 iterations in
        // 10 s gives 100 × 10,192,000 / 10 / 1e6 ≈ 102 Mops/s.
        result.Score = Math.Round(iterations * OpsPerIteration / sw.Elapsed.TotalSeconds / 1e6);
        result.Outcome = errors > 0 ? "aborted-error" : "completed";
        return result;
    }

    /// <summary>Itération de référence déterministe : mélange entier + FMA float.</summary>
    public static ulong Work(ulong seed)
    {
        ulong s = seed;
        for (int i = 0; i < IntRounds; i++)
        {
            s ^= s << 13; s ^= s >> 7; s ^= s << 17; s *= 11400714819323198485UL;
        }

        var buf = new double[Doubles];
        for (int i = 0; i < Doubles; i++) buf[i] = 1.0 + (i % 97) * 0.001;

        // Chemin explicite : 4 doubles par instruction FMA 256 bits.
        // Sans FMA : multiplication puis addition vectorielles, arrondies séparément.
        if (Fma.IsSupported && Vector256.IsHardwareAccelerated)
        {
            // x·0.9999999 + 1e-7 has its fixed point at 1e-7 / (1 − 0.9999999) = 1, so the values
            // drift toward 1 and never overflow or go subnormal.
            var a = Vector256.Create(0.9999999);
            var b = Vector256.Create(1e-7);
            for (int r = 0; r < FloatRounds; r++)
                for (int i = 0; i < Doubles; i += 4)
                    Vector256.StoreUnsafe(Fma.MultiplyAdd(Vector256.LoadUnsafe(in buf[i]), a, b), ref buf[i]);
        }
        else
        {
            var a = new Vector<double>(0.9999999);
            var b = new Vector<double>(1e-7);
            int w = Vector<double>.Count;
            for (int r = 0; r < FloatRounds; r++)
                for (int i = 0; i + w <= Doubles; i += w)
                    (new Vector<double>(buf, i) * a + b).CopyTo(buf, i);
        }

        ulong check = s;
        // Each double's exact bit pattern is folded into the integer state, so one changed bit in
        // any element alters the checksum.
        foreach (double d in buf) check = (check ^ (ulong)BitConverter.DoubleToInt64Bits(d)) * 1099511628211UL;
        return check;
    }
}
