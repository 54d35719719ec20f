namespace Belrivel.Core;

/// <summary>
/// How serious a check result or finding is. The order is relied on: everything at or below Ok is
/// ok (ProtectionItem.IsOk), Info sits below the good names so it is never scored, and High and
/// above are threats. Names that mean the same thing share a value; default(Severity) is Ok.
/// </summary>
public enum Severity
{
    Info = -1,
    Ok = 0,
    None = Ok,
    Safe = Ok,
    Good = Ok,
    Protected = Ok,
    Neutral = Ok,
    Notice = 1,
    Low = 2,
    Review = 3,
    Caution = 4,
    Concern = 5,
    Attention = 6,
    Medium = 7,
    Warn = 8,
    Warning = Warn,
    Suspicious = 9,
    Exposed = 10,
    High = 11,
    Risky = 12,
    Bad = 13,
    Danger = 14,
    Critical = 15,
}

/// <summary>A module's live checks, merged by the shell into the protection score.</summary>
public interface IProtectionSource
{
    string Name { get; }
    Task<IReadOnlyList<ProtectionItem>> CheckAsync(CancellationToken ct);
}
