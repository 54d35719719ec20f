namespace Belrivel.Passwords.Vault;

// The outcome of opening a group vault.
public sealed record OpenResult(
    OpenKind Kind, string? HolderName = null, string? Holder = null,
    string? RecoveryCode = null, string Error = "");
