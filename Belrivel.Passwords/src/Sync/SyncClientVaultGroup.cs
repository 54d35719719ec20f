using System.Text.Json.Nodes;

namespace Belrivel.Passwords.Sync;

/// <summary>The group phone 2FA runs over: the lease and the phone's mailbox go through the
/// relay as this device's signed calls.</summary>
public interface IVaultGroup
{
    bool IsPaired { get; }
    string DevId { get; }
    /// <summary>A copy of the group key the caller wipes; null when not paired.</summary>
    byte[]? VskCopy();
    /// <summary>A member's display name.</summary>
    string NameOf(string? dev);
    /// <summary>Whether the device is in the group now, as the relay lists it.</summary>
    Task<bool> IsMemberAsync(string dev, CancellationToken ct);
    Task<JsonObject> CallAsync(string action, JsonObject? fields, CancellationToken ct);
    Task<JsonObject> MailboxPollAsync(string jid, long after, CancellationToken ct);
}

/// <summary>The sync client's group as the vault's 2FA group.</summary>
public sealed class SyncClientVaultGroup : IVaultGroup
{
    private readonly SyncClient _client;

    public SyncClientVaultGroup(SyncClient client) => _client = client;

    public bool IsPaired => _client.IsPaired;
    public string DevId => _client.DevId;
    public byte[]? VskCopy() => _client.VskCopy();

    public string NameOf(string? dev) =>
        _client.Devices.FirstOrDefault(d => d.DevId == dev)?.DisplayName ?? "your other device";

    // Listed afresh on every call, so a device that joined a moment ago counts.
    public async Task<bool> IsMemberAsync(string dev, CancellationToken ct) =>
        (await _client.RefreshDevicesAsync(ct).ConfigureAwait(false)).Any(d => d.DevId == dev);

    public Task<JsonObject> CallAsync(string action, JsonObject? fields, CancellationToken ct) =>
        _client.SignedCallAsync(action, fields, ct);

    public Task<JsonObject> MailboxPollAsync(string jid, long after, CancellationToken ct) =>
        _client.MailboxPollAsync(jid, after, ct);
}
