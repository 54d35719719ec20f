/*
 * Defines how a sync pass reports its result and what a sync client is configured with. SyncReport
 * carries counts that all default to zero. The options require a state path, vault and HTTP
 * client, and give defaults for the rest.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Belrivel;
using Belrivel.Passwords.Link;

namespace Belrivel.Passwords.Sync;

/// <summary>How a sync pass ended.</summary>
public enum SyncOutcome { Done, Waiting, NotPaired, Removed, VaultUnavailable, Failed }

public sealed record SyncReport(
    SyncOutcome Outcome,
    int Sent = 0,
    int Received = 0,
    int Added = 0,
    int Updated = 0,
    int Deleted = 0,
    int Conflicts = 0,
    int Skipped = 0,
    int SnapshotsSent = 0,
    bool Expired = false,
    string Error = "")
{
    /// <summary>
    /// Done with one sent item prints "Done sent=1 recv=0 +0 ~0 -0 conflicts=0 skipped=0
    /// snapshots=0"; " expired" and " error=…" are appended only when set.
    /// </summary>
    public override string ToString() =>
        $"{Outcome} sent={Sent} recv={Received} +{Added} ~{Updated} -{Deleted} conflicts={Conflicts} skipped={Skipped} snapshots={SnapshotsSent}" +
        (Expired ? " expired" : "") + (Error.Length > 0 ? " error=" + Error : "");
}

public sealed class SyncClientOptions
{
    public required string StatePath { get; init; }
    public required ISyncVault Vault { get; init; }
    public required HttpClient Http { get; init; }
    public string? Url { get; init; }
    public string DeviceName { get; init; } = Environment.MachineName;
    public string Platform { get; init; } = "windows";
    /// <summary>
    /// Defaults to reporting no premium.
    /// </summary>
    public Func<bool> LocalPremium { get; init; } = () => false;
    public Func<long>? NowMs { get; init; }
    public Action<string>? Log { get; init; }
    /// <summary>
    /// Defaults to 200; MailboxPoll below defaults to three seconds.
    /// </summary>
    public int RecvPage { get; init; } = 200;
    public TimeSpan MailboxPoll { get; init; } = TimeSpan.FromSeconds(3);
}
