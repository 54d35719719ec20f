using Belrivel.Passwords.Vault;
using Belrivel.Tests.Passwords.Files;

namespace Belrivel.Tests.Passwords;

/// <summary>The lock-out beneath every PIN attempt, counted through the PIN checks the Vault's
/// dialogs make.</summary>
public sealed class PinLockoutTests
{
    private const string Wrong = "1357924680";

    [Fact]
    public void After_five_wrong_pins_the_wait_starts_at_30s_doubles_up_to_15min_and_outlasts_a_restart()
    {
        // A phone vault: the count lives in its key file alone.
        using var v = new TestVault(phone: true);
        var s = v.Restart();
        for (var left = 4; left > 0; left--)
            Assert.Equal(new PinAttempt(PinResult.Wrong, left), s.CheckPin(Wrong, out _));
        Assert.Equal(new PinAttempt(PinResult.LockedOut, 0, v.Now + 30_000), s.CheckPin(Wrong, out _));

        // Restarted 10 s later: even the right PIN is not tried before the wait is over.
        v.Now += 10_000;
        s = v.Restart();
        Assert.Equal(new PinAttempt(PinResult.LockedOut, 0, v.Now + 20_000), s.CheckPin(TestVault.Pin, out _));
        // After a reboot the tick from the last boot means nothing: the whole wait again.
        s = v.Restart();
        s.BootId = () => 2;
        Assert.Equal(new PinAttempt(PinResult.LockedOut, 0, v.Now + 30_000), s.CheckPin(TestVault.Pin, out _));

        v.Now += 30_000;
        foreach (var wait in new[] { 60_000, 120_000, 240_000, 480_000, 900_000 })
        {
            Assert.Equal(new PinAttempt(PinResult.LockedOut, 0, v.Now + wait), s.CheckPin(Wrong, out _));
            v.Now += wait;
        }
        Assert.Equal(PinResult.Ok, s.CheckPin(TestVault.Pin, out var kPin).Result);
        kPin.Dispose();
        Assert.Equal(new PinAttempt(PinResult.Ok, 5), s.PinWait());
    }

    [Fact]
    public void On_this_PC_the_Windows_copy_of_the_count_holds_when_the_key_file_is_rolled_back_or_it_is_missing()
    {
        using var v = new TestVault();
        var before = File.ReadAllBytes(v.Session.KeyFilePath);
        var s = v.Restart();
        for (var i = 0; i < 5; i++) s.UnlockLocal(Wrong);
        File.WriteAllBytes(s.KeyFilePath, before);
        Assert.Equal(new PinAttempt(PinResult.LockedOut, 0, v.Now + 30_000), v.Restart().UnlockLocal(TestVault.Pin));
        // A copy that went missing is not consent to guess again at once.
        Assert.Equal(new PinAttempt(PinResult.LockedOut, 0, v.Now + 30_000),
            v.Restart(new MemoryAttemptMirror()).UnlockLocal(TestVault.Pin));
    }
}
