using System.Reflection;
using System.Security.Cryptography;
using Belrivel.Passwords.Vault;

namespace Belrivel.Tests.Passwords.Files;

/// <summary>
/// A session opened on an in-memory vault key in a temp folder. The key file is DPAPI-sealed and
/// DPAPI is Windows only, so the session is opened the way its unlock paths end (OpenEnrolled) and
/// confirmed the way its confirmations end (Grant), both of which only compare in-memory keys.
/// </summary>
internal sealed class TestVault : IDisposable
{
    private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;
    private readonly byte[] _dek = RandomNumberGenerator.GetBytes(32);

    public TestVault()
    {
        Dir = Directory.CreateTempSubdirectory("belrivel-vault-").FullName;
        Session = new VaultSession(Dir, new MemoryKeyStore(RandomNumberGenerator.GetBytes(32)),
            now: () => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), attempts: new MemoryAttemptMirror());
        Call("OpenEnrolled", _dek.ToArray(), RandomNumberGenerator.GetBytes(32), null);
        Assert.Equal(VaultState.Unlocked, Session.State);
    }

    public string Dir { get; }
    public VaultSession Session { get; }

    /// <summary>The single-use export grant that a PIN + phone confirmation gives.</summary>
    public void Confirm(string action) => Call("Grant", new SecretBytes(_dek.ToArray()), action, "wrong_phone");

    private void Call(string method, params object?[] args)
    {
        try { typeof(VaultSession).GetMethod(method, Private)!.Invoke(Session, args); }
        catch (TargetInvocationException e) { throw e.InnerException!; }
    }

    public void Dispose()
    {
        Session.Lock();
        Directory.Delete(Dir, true);
    }
}
