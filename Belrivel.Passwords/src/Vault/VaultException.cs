namespace Belrivel.Passwords.Vault;

/// <summary>
/// A vault operation that did not happen, under a short reason code; <see cref="VaultService.Describe"/>
/// turns the code into words.
/// </summary>
public sealed class VaultException : Exception
{
    public VaultException(string reason, Exception? inner = null) : base(reason, inner) { Reason = reason; }

    public string Reason { get; }
}
