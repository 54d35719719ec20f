using Belrivel.Core;

namespace Belrivel.Security;

/// <summary>
/// Plugs the security checks into the Protection screen.
/// </summary>
public sealed class SecuritySource : IProtectionSource
{
    public string Name => "Security check";
    /// <summary>
    /// Shares the cached single run with the Security page instead of starting its own.
    /// </summary>
    public Task<IReadOnlyList<ProtectionItem>> CheckAsync(CancellationToken ct) => SecurityState.RunAsync(ct);
}
