/*
 * Tests how VaultSession sets up a PIN vault on this PC only, unlocks it, and handles a vault file
 * that no longer decrypts. One case begins from a TestVault that was not set up; the others
 * restart a set-up vault to check attempt counting and recovery from a damaged file.
 */
using Belrivel.Passwords.Sync;
using Belrivel.Passwords.Vault;
using Belrivel.Tests.Passwords.Files;

namespace Belrivel.Tests.Passwords;

public sealed class VaultSetUpTests
{
    private static readonly VaultItem Mail = new() { Title = "Mail", Password = "pw" };

    [Fact]
    public void Set_up_on_this_PC_only_seals_the_device_key_with_DPAPI_where_there_is_no_TPM_and_opens()
    {
        using var v = new TestVault(setUp: false);
        var s = v.Session;
        Assert.Equal(VaultState.NotSetUp, s.State);
        // No TPM here: the PIN is not bound to hardware, so it needs 10 digits.
        Assert.Equal("pin_short_no_tpm", Assert.Throws<VaultException>(() => s.SetUpLocal("12345678")).Reason);
        Assert.Equal(VaultState.NotSetUp, s.State);

        // SetUpLocal returns a valid recovery code and leaves the session unlocked in Local mode,
        // not bound to hardware, with the code still to be confirmed.
        var code = s.SetUpLocal(TestVault.Pin);
        Assert.NotNull(Vault2fCrypto.ParseRecoveryCode(code));
        Assert.Equal((VaultState.Unlocked, VaultKeyMode.Local, false, true),
            (s.State, s.Mode, s.LocalHardwareBound, s.RecoveryCodeUnconfirmed));
        // With no TPM, the key file records its device binding as "dpapi".
        Assert.Equal("dpapi", VaultKeyFile.Read(s.KeyFilePath)!.DevBind);
        s.Write(st => st.Add(Mail));
        // A second setup is refused, even with the right PIN.
        Assert.Equal("already_set_up", Assert.Throws<VaultException>(() => s.SetUpLocal(TestVault.Pin)).Reason);
    }

    [Fact]
    public void After_a_restart_a_wrong_PIN_is_counted_and_the_right_one_opens_the_vault()
    {
        using var v = new TestVault();
        v.Session.Write(st => st.Add(Mail));

        var s = v.Restart();
        Assert.Equal(VaultState.Locked, s.State);
        // One wrong PIN leaves 4 tries, and the vault stays locked.
        Assert.Equal(new PinAttempt(PinResult.Wrong, 4), s.UnlockLocal("1357924680"));
        Assert.Equal(VaultState.Locked, s.State);
        Assert.Equal(PinResult.Ok, s.UnlockLocal(TestVault.Pin).Result);
        Assert.Equal("pw", Assert.Single(s.Store!.Live).Password);
        // The right PIN clears the count.
        Assert.Equal(new PinAttempt(PinResult.Ok, 5), s.PinWait());
    }

    [Fact]
    public void An_unreadable_vault_is_set_aside_unchanged_and_a_new_empty_one_opens_on_the_same_key()
    {
        using var v = new TestVault();
        v.Session.Write(st => st.Add(Mail));
        var s = v.Restart();
        var damaged = File.ReadAllBytes(s.VaultPath);
        // Flipping one bit of the last byte still lets the right PIN pass, but the vault file then
        // fails to decrypt.
        damaged[^1] ^= 1;
        File.WriteAllBytes(s.VaultPath, damaged);

        Assert.Equal(PinResult.Ok, s.UnlockLocal(TestVault.Pin).Result);
        Assert.Equal((VaultState.Unreadable, "decrypt"), (s.State, s.Error));
        // The damaged bytes are kept unchanged in the returned copy, which SetAsideCopies lists,
        // and a new empty store opens unlocked.
        var aside = s.MoveUnreadableAside();
        Assert.Equal(damaged, File.ReadAllBytes(aside));
        Assert.Equal(aside, Assert.Single(s.SetAsideCopies()));
        Assert.Equal((VaultState.Unlocked, 0), (s.State, s.Store!.LiveCount));

        // The new vault uses the same key, so after a restart the same PIN opens it with its one
        // login.
        s.Write(st => st.Add(Mail));
        s = v.Restart();
        Assert.Equal(PinResult.Ok, s.UnlockLocal(TestVault.Pin).Result);
        Assert.Equal(1, s.Store!.LiveCount);
    }
}
