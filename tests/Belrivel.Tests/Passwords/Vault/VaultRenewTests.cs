/*
 * Tests PIN change, recovery-code renewal, key renewal and export confirmations on a TestVault
 * that starts with one login, Mail/pw. Restart gives a new session over the same files, so each
 * check after it proves that the change was saved. AssertOpensWith unlocks with a PIN and checks
 * that the single login reads back.
 */
using Belrivel.Passwords.Sync;
using Belrivel.Passwords.Vault;
using Belrivel.Tests.Passwords.Files;

namespace Belrivel.Tests.Passwords;

/// <summary>Change PIN, new recovery code, renew key and the export confirmation, as the Vault's
/// dialogs call them on a vault kept on this PC only.</summary>
public sealed class VaultRenewTests : IDisposable
{
    private const string Other = "1357924680";
    private readonly TestVault _v = new();

    public VaultRenewTests() => _v.Session.Write(st => st.Add(new VaultItem { Title = "Mail", Password = "pw" }));

    public void Dispose() => _v.Dispose();

    /// <summary>
    /// Asserts that the action throws a VaultException with the reason "reauth".
    /// </summary>
    private static void Reauth(Action take) => Assert.Equal("reauth", Assert.Throws<VaultException>(take).Reason);

    private void AssertOpensWith(VaultSession s, string pin)
    {
        Assert.Equal(PinResult.Ok, s.UnlockLocal(pin).Result);
        Assert.Equal("pw", Assert.Single(s.Store!.Live).Password);
    }

    [Fact]
    public void Changing_the_PIN_needs_the_current_one_and_then_only_the_new_one_opens()
    {
        var (cap, code) = _v.Session.ChangePin(Other, "11223344556");
        // A wrong current PIN gives Wrong and no new recovery code.
        Assert.Equal((PinResult.Wrong, null), (cap.Result, code));
        (cap, code) = _v.Session.ChangePin(TestVault.Pin, "11223344556");
        Assert.Equal(PinResult.Ok, cap.Result);
        // A successful change also hands out a recovery code that differs from the vault's first
        // one.
        Assert.NotEqual(_v.RecoveryCode, code);

        var s = _v.Restart();
        // After a restart the old PIN is Wrong; only the new one opens the vault.
        Assert.Equal(PinResult.Wrong, s.UnlockLocal(TestVault.Pin).Result);
        AssertOpensWith(s, "11223344556");
    }

    [Fact]
    public void A_new_recovery_code_opens_the_vault_with_a_new_PIN_and_the_old_code_no_longer_does()
    {
        var (cap, code) = _v.Session.NewRecoveryCode(Other);
        Assert.Equal((PinResult.Wrong, null), (cap.Result, code));
        (cap, code) = _v.Session.NewRecoveryCode(TestVault.Pin);
        Assert.Equal(PinResult.Ok, cap.Result);

        var s = _v.Restart();
        // Once renewed, the old recovery code is refused with wrong_code.
        Assert.Equal("wrong_code", Assert.Throws<VaultException>(
            () => s.ResetLocalPin(Vault2fCrypto.ParseRecoveryCode(_v.RecoveryCode)!, "11223344556")).Reason);
        // Resetting with the new code sets the new PIN and leaves the store readable in this same
        // session.
        s.ResetLocalPin(Vault2fCrypto.ParseRecoveryCode(code!)!, "11223344556");
        Assert.Equal("pw", Assert.Single(s.Store!.Live).Password);
        AssertOpensWith(_v.Restart(), "11223344556");
    }

    [Fact]
    public void Renewing_the_key_reseals_the_vault_so_the_old_key_file_no_longer_opens_it()
    {
        var s = _v.Session;
        var oldKeyFile = File.ReadAllBytes(s.KeyFilePath);
        Assert.Equal(PinResult.Ok, s.CheckPin(TestVault.Pin, out var kPin).Result);
        // RenewVaultKey returns a fresh recovery code, and kPin is disposed right after.
        using (kPin) Assert.NotEqual(_v.RecoveryCode, s.RenewVaultKey(kPin, false));

        s = _v.Restart();
        AssertOpensWith(s, TestVault.Pin);
        s.Lock();
        File.WriteAllBytes(s.KeyFilePath, oldKeyFile);
        Assert.Equal(PinResult.Ok, s.UnlockLocal(TestVault.Pin).Result);
        // The old key file still accepts the PIN, but its key no longer decrypts the re-sealed
        // vault, so the state is Unreadable with "decrypt".
        Assert.Equal((VaultState.Unreadable, "decrypt"), (s.State, s.Error));
    }

    [Fact]
    public void An_export_confirmation_is_for_one_action_once_within_60s_and_the_same_unlock()
    {
        var s = _v.Session;
        Assert.Equal(PinResult.Wrong, s.ConfirmLocal(Other, "file_copy").Result);
        // A failed confirmation grants nothing.
        Reauth(() => s.TakeExportGrant("file_copy"));

        _v.Confirm("file_copy");
        // A grant is for the confirmed action only, and asking for another action fails.
        Reauth(() => s.TakeExportGrant("vault_backup"));
        // The mismatched request also used up the file_copy grant.
        Reauth(() => s.TakeExportGrant("file_copy"));

        _v.Confirm("file_copy");
        _v.Now += VaultSession.ExportConfirmMs;
        // Exactly ExportConfirmMs after the confirmation, the grant is still valid; it is used
        // once and then gone.
        s.TakeExportGrant("file_copy");
        Reauth(() => s.TakeExportGrant("file_copy"));

        _v.Confirm("file_copy");
        // One millisecond past the window, the grant has expired.
        _v.Now += VaultSession.ExportConfirmMs + 1;
        Reauth(() => s.TakeExportGrant("file_copy"));

        _v.Confirm("file_copy");
        // Locking and unlocking again drops a grant that has not been used.
        s.Lock();
        Assert.Equal(PinResult.Ok, s.UnlockLocal(TestVault.Pin).Result);
        Reauth(() => s.TakeExportGrant("file_copy"));
    }
}
