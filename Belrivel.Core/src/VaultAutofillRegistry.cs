namespace Belrivel.Core;

/// <summary>
/// One login (id, title, username) the UI offers for fill. The password stays in core; only
/// <see cref="VaultLoginSecret"/> leaves, for the call it was requested for.
/// </summary>
public sealed record VaultLoginRef(string Id, string Title, string Username);

/// <summary>The password for one offered login. Obtain immediately before typing into the focused field and discard - never store.</summary>
public sealed class VaultLoginSecret
{
    public VaultLoginSecret(string username, string password) { Username = username; Password = password; }
    public string Username { get; }
    public string Password { get; }
    /// <summary>
    /// Returns a fixed label, so logging or displaying the object never prints the password.
    /// </summary>
    public override string ToString() => "VaultLoginSecret";
}

/// <summary>
/// The default Length of 20 equals DefaultLength.
/// </summary>
public sealed record VaultGenerateOptions(int Length = 20, bool Symbols = true, bool Digits = true)
{
    public const int MinLength = 12;
    public const int MaxLength = 64;
    public const int DefaultLength = 20;
}

public sealed record VaultSaveResult(VaultSaveOutcome Outcome, string? Reason = null)
{
    /// <summary>Saved, updated or already current - a safe success for the user.</summary>
    public bool Ok => Outcome is VaultSaveOutcome.Saved or VaultSaveOutcome.Updated or VaultSaveOutcome.AlreadyCurrent;
}

/// <summary>Registration point for the browser integration. Null until one registers.</summary>
public static class VaultAutofillRegistry
{
    public static IVaultAutofill? Current { get; private set; }
    /// <summary>
    /// A later registration replaces the earlier one.
    /// </summary>
    public static void Register(IVaultAutofill autofill) => Current = autofill;
}

public enum VaultSaveOutcome { Saved, Updated, AlreadyCurrent, Locked, Refused, Failed }

/// <summary>What the vault offers the browser integration: logins for a site, the password of one
/// of them, saving a login, and a new password.</summary>
public interface IVaultAutofill
{
    IReadOnlyList<VaultLoginRef> LoginsFor(string url);
    VaultLoginSecret? Secret(string id);
    VaultSaveResult Save(string url, string username, string password);
    string Generate(VaultGenerateOptions options);
}
