namespace Belrivel.Passwords.Sync;

/// <summary>One device in the group: its record's details, when it joined
/// and was last seen, and whether it is this device.</summary>
public sealed record SyncPeer(
    string DevId,
    string Name,
    string Platform,
    bool Premium,
    long RecordUpdated,
    long Joined,
    long Seen,
    bool Self)
{
    /// <summary>
    /// A chosen name wins; otherwise the label depends on the platform, with a generic fallback for
    /// unknown platforms.
    /// </summary>
    public string DisplayName => Name.Length > 0 ? Name : Platform == "android" ? "Android phone" : Platform == "windows" ? "Windows PC" : "Device";
}
