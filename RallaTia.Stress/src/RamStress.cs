/*
 * Runs a timed memory stress test. It sizes a working set from physical memory, allocates one
 * native block per thread, and has each thread repeatedly write a computed pattern across its
 * block, then read it back and compare. Each mismatch increments a shared error count and calls
 * guard.Abort, and each full pass adds to a shared byte counter. Threads stop when the duration
 * elapses or the guard token is cancelled, and the native blocks are freed in the finally block
 * even if a step throws.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using RallaTia.Collectors.Native;
using RallaTia.Core.Model;

namespace RallaTia.Stress;

/// <summary>
/// Stress RAM écriture/relecture : chaque thread remplit son bloc (motif dépendant
/// de l'index et de l'itération + parité alternée) puis le relit intégralement en vérifiant.
/// </summary>
public static class RamStress
{
    public static unsafe StressResult Run(TimeSpan duration, StressGuard guard)
    {
        var result = new StressResult { Name = "RAM", Ran = true, ScoreUnit = "Go/s" };
        var mem = Kernel32.Memory();
        long available = mem.HasValue ? (long)mem.Value.ullAvailPhys : 0;
        long total = mem.HasValue ? (long)mem.Value.ullTotalPhys : 0;
        // ≤ 3/4 RAM, marge 1,5 Go laissée à l'OS/autres ; bloc total au moins 256 Mo.
        long targetTotal = Math.Min(available - 512L * 1024 * 1024 * 3, total * 3 / 4);
        // If the memory query fails, both values are zero and this floor applies. Example: 16 GiB
        // total and 10 GiB available gives min(8.5 GiB, 12 GiB) = 8.5 GiB.
        targetTotal = Math.Max(targetTotal, 256L * 1024 * 1024);

        int threads = Math.Max(1, Math.Min(Environment.ProcessorCount, 16));
        // Rounds down to a multiple of 8 so each block holds whole ulong words.
        long block = (targetTotal / threads) / 8 * 8;
        var ptrs = new List<nint>();
        try
        {
            for (int i = 0; i < threads; i++)
            {
                // An allocation failure stops allocating, so fewer threads run and TestedBytes
                // counts only the blocks obtained.
                try { ptrs.Add((nint)NativeMemory.Alloc((nuint)block)); }
                catch (OutOfMemoryException) { break; }
            }
            result.TestedBytes = block * ptrs.Count;

            long errors = 0, bytesDone = 0;
            var sw = Stopwatch.StartNew();
            var workers = ptrs.Select((ptr, idx) => new Thread(() =>
            {
                ulong* a = (ulong*)ptr;
                long n = block / 8;
                ulong iter = 0;
                while (sw.Elapsed < duration && !guard.Token.IsCancellationRequested)
                {
                    // idx makes the key differ per thread, and iter makes it differ per pass.
                    ulong key = iter++ * 11400714819323198485UL + (ulong)idx;
                    // iter has already been incremented, so the first pass uses parity 0 and the
                    // second uses all ones. This flips every bit between consecutive passes with
                    // the same base pattern.
                    ulong parity = (iter & 1) == 0 ? ulong.MaxValue : 0UL;
                    for (long i = 0; i < n; i++) a[i] = Mix((ulong)i ^ key) ^ parity;
                    for (long i = 0; i < n; i++)
                        if (a[i] != (Mix((ulong)i ^ key) ^ parity))
                        { Interlocked.Increment(ref errors); guard.Abort("aborted-error", "erreur de relecture mémoire"); }
                    // Counts one write and one read of the whole block.
                    Interlocked.Add(ref bytesDone, block * 2);
                }
            })
            { IsBackground = true, Priority = ThreadPriority.BelowNormal }).ToList();
            workers.ForEach(t => t.Start());
            workers.ForEach(t => t.Join());

            result.DurationSeconds = Math.Round(sw.Elapsed.TotalSeconds, 1);
            result.Errors = errors;
            result.Score = Math.Round(bytesDone / sw.Elapsed.TotalSeconds / 1e9, 1);
            result.Outcome = errors > 0 ? "aborted-error" : "completed";
            return result;
        }
        finally { foreach (var p in ptrs) NativeMemory.Free((void*)p); }
    }

    /// <summary>Mélange type SplitMix64.</summary>
    private static ulong Mix(ulong z)
    {
        // Each step is invertible, because it is an add, an xorshift, or a multiply by an odd
        // constant. Distinct indices therefore get distinct words.
        z += 11400714819323198485UL;
        z = (z ^ (z >> 30)) * 13787848793156543929UL;
        z = (z ^ (z >> 27)) * 10723151780598845931UL;
        return z ^ (z >> 31);
    }
}
