namespace Belrivel.Passwords.Vault;

/// <summary>The names the registry paths are built from.</summary>
public static class IdentityContract
{
    public const string PublisherDirectory = "Belrivel";
    public const string ProductName = "Passwords";
}
