namespace Belrivel.Passwords.Sync;

/// <summary>A password an item used to have, with the time it was last in use.</summary>
public sealed record PasswordHistoryEntry(string Password, long Updated)
{
    /// <summary>
    /// Only the timestamp is printed, so logging an entry never writes out the old password.
    /// </summary>
    public override string ToString() => $"PasswordHistoryEntry(updated={Updated})";
}
