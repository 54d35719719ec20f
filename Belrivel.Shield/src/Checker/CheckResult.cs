/*
 * Holds one check's outcome: a verdict, a score, lists of reasons and advice, URLs, keys, a mode
 * and notes.
 */
namespace Belrivel.Shield.Checker;

public sealed record CheckResult(
    Verdict                 Verdict,
    int                     Score,
    IReadOnlyList<string>   Reasons,
    IReadOnlyList<string>   Advice,
    IReadOnlyList<string>   Urls,
    IReadOnlyList<string>   Keys,
    string                  Mode,
    IReadOnlyList<string>   Notes)
{
    /// <summary>
    /// Both are computed from Verdict by ScamAnalyzer on each read, so they always match the
    /// current verdict.
    /// </summary>
    public string Label    => ScamAnalyzer.Label(Verdict);
    public string Headline => ScamAnalyzer.Headline(Verdict);
}

/// <summary>Ordered: Safe &lt; Suspicious &lt; Scam (ScamAnalyzer raises verdicts with &lt;).</summary>
public enum Verdict { Safe, Suspicious, Scam }
