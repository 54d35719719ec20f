using System.Reflection;
using Belrivel.Passwords.Vault;

namespace Belrivel.Tests.Passwords;

/// <summary>
/// The lock-out rules beneath every PIN attempt. A key file needs DPAPI, which this machine lacks,
/// so the schedule and the counter gate are reached directly.
/// </summary>
public sealed class PinLockoutTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("vault-pin-").FullName;
    private const long Now = 1_700_000_000_000;
    private static readonly string VaultId = new('V', 22);

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void Five_wrong_pins_are_free_then_the_wait_doubles_from_30s_up_to_15min()
    {
        var backoff = typeof(VaultSession).GetMethod("BackoffMs", BindingFlags.NonPublic | BindingFlags.Static)!;
        long Wait(int fails) => (long)backoff.Invoke(null, new object[] { fails })!;
        Assert.Equal(0, Wait(4));
        Assert.Equal(30_000, Wait(5));
        Assert.Equal(60_000, Wait(6));
        Assert.Equal(480_000, Wait(9));
        Assert.Equal(900_000, Wait(10));
        Assert.Equal(900_000, Wait(64));
    }

    [Fact]
    public void A_lockout_runs_on_the_monotonic_clock_and_a_local_vault_also_obeys_its_mirror()
    {
        var mirror = new MemoryAttemptMirror();
        var session = new VaultSession(_dir, new MemoryKeyStore(new byte[32]), now: () => Now, attempts: mirror);
        var gate = typeof(VaultSession).GetMethod("Gate", BindingFlags.NonPublic | BindingFlags.Instance)!;
        (PinAttempt? Held, int Fails) Gate(VaultKeyFile f, long mono, long boot = 1) =>
            ((PinAttempt?, int))gate.Invoke(session, new object[] { f, Now, mono, boot })!;

        // Sixth failure at tick 5 s: a 60 s wait.
        var file = new VaultKeyFile(VaultId, new byte[16], 100_000, new byte[16], "", "", 6, Now + 60_000,
                                    new Dictionary<string, string>()) { Wait = 60_000, Tick = 5_000, Boot = 1 };
        var (held, fails) = Gate(file, 25_000);
        Assert.Equal(PinResult.LockedOut, held!.Value.Result);
        Assert.Equal(Now + 40_000, held.Value.RetryAtMs);
        Assert.Equal(6, fails);
        Assert.Null(Gate(file, 65_000).Held);
        // After a reboot the old tick means nothing: the whole wait is served again.
        Assert.Equal(Now + 60_000, Gate(file, 1_000, boot: 2).Held!.Value.RetryAtMs);

        // A this-PC vault: the OS mirror's higher count and longer wait win over the key file's.
        var local = file with { IsLocal = true, Fails = 0, Until = 0, Wait = 0, Tick = 0, Boot = 0 };
        mirror.Set(VaultId, new AttemptState(7, Now + 120_000, 120_000, 5_000, 1));
        (held, fails) = Gate(local, 5_000);
        Assert.Equal(7, fails);
        Assert.Equal(Now + 120_000, held!.Value.RetryAtMs);
        // A mirror that went missing is not consent to guess again at once.
        mirror.Remove(VaultId);
        Assert.Equal(PinResult.LockedOut, Gate(local, 5_000).Held!.Value.Result);
    }
}
