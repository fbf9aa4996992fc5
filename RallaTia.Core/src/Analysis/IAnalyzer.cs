namespace RallaTia.Core.Analysis;

/// <summary>Turns one part of the report into findings on the shared context.</summary>
public interface IAnalyzer
{
    void Analyze(AnalysisContext ctx);
}
