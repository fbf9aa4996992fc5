/*
 * Runs a subclass's synchronous Collect on the thread pool as an IScanModule, recording any
 * failure in the scan context under the collector's Id.
 */
using RallaTia.Core.Modules;

namespace RallaTia.Collectors;

/// <summary>
/// Yardımcı: tüm collector'lerin aynı etiketle (Kind=Collector) modüle uyması için.
/// </summary>
public abstract class CollectorBase : IScanModule
{
    public abstract string Id { get; }
    public ModuleKind Kind => ModuleKind.Collector;
    public virtual TimeSpan Estimate => TimeSpan.FromSeconds(3);

    public Task RunAsync(ScanContext ctx, CancellationToken ct)
        => Task.Run(() =>
        {
            // Cancellation still escapes the task; every other exception goes to AddError, so
            // RunAsync completes normally.
            try { Collect(ctx, ct); }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) { ctx.AddError(Id, ex); }
        }, ct);

    protected abstract void Collect(ScanContext ctx, CancellationToken ct);
}
