using System.Security.Cryptography;
using Belrivel.Passwords.Vault;

namespace Belrivel.Tests.Passwords.Files;

/// <summary>
/// A vault in a temp folder, made as the Vault page makes it: set up on this PC only (SetUpLocal),
/// or with a phone (Enrol, the session's half of the phone enrolment), and confirmed with the PIN
/// (ConfirmLocal). The test host's DPAPI stand-in seals the key files; there is no TPM here, so the
/// device key falls back to DPAPI. Windows keeps a copy of the attempt counter in the registry,
/// which Linux lacks, so the session gets the in-memory copy.
/// </summary>
internal sealed class TestVault : IDisposable
{
    /// <summary>Ten digits: a this-PC vault without a TPM needs them.</summary>
    public const string Pin = "2468013579";
    public long Now = 1_700_000_000_000;
    private readonly MemoryAttemptMirror _mirror = new();

    public TestVault(bool phone = false, bool setUp = true)
    {
        Dir = Directory.CreateTempSubdirectory("belrivel-vault-").FullName;
        Session = Restart();
        if (setUp)
            RecoveryCode = phone
                ? Session.Enrol(Pin, Vault2fCrypto.NewVaultId(), RandomNumberGenerator.GetBytes(32), Vault2fCrypto.NewVaultId(), "Phone")
                : Session.SetUpLocal(Pin);
    }

    public string Dir { get; }
    public VaultSession Session { get; private set; }
    public string RecoveryCode { get; } = "";

    /// <summary>The program started again on the same folder: the vault is locked. The PIN's KDF
    /// runs the fewest iterations a key file may hold, to keep the tests fast.</summary>
    public VaultSession Restart(IAttemptMirror? mirror = null)
    {
        Session?.Lock();
        return Session = new VaultSession(Dir, new DpapiKeyFile(Path.Combine(Dir, "passwords.vault.bin")),
            now: () => Now, attempts: mirror ?? _mirror) { NewPinIterations = VaultKeyFile.MinIter };
    }

    /// <summary>The single-use export grant that the PIN confirmation gives.</summary>
    public void Confirm(string action) => Assert.Equal(PinResult.Ok, Session.ConfirmLocal(Pin, action).Result);

    public void Dispose()
    {
        Session.Lock();
        Directory.Delete(Dir, true);
    }
}
