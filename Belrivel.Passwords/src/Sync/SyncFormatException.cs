namespace Belrivel.Passwords.Sync;

/// <summary>Thrown when a sync payload cannot be turned into an item.</summary>
public sealed class SyncFormatException : Exception
{
    /// <summary>
    /// The message passed here becomes the exception message. Callers such as the merge comparator
    /// catch this type and treat the item as having empty content.
    /// </summary>
    public SyncFormatException(string reason) : base(reason) { }
}
