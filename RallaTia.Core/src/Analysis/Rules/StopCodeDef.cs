using RallaTia.Core.Model;

namespace RallaTia.Core.Analysis.Rules;

/// <summary>A known BSOD stop code: its name and what it usually means.</summary>
public sealed class StopCodeDef
{
    public string? Name { get; set; }
    public LocText? Explain { get; set; }
}
