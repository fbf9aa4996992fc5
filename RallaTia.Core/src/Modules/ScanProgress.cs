/*
 * Immutable progress update holding a module id, a message and a fraction.
 */
namespace RallaTia.Core.Modules;

public sealed record ScanProgress(string Module, string Message, double Fraction);
