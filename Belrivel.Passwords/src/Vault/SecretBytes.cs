using System;
using System.Security.Cryptography;

namespace Belrivel.Passwords.Vault;

/// <summary>
/// A byte array that wipes itself when disposed.
/// </summary>
public sealed class SecretBytes : IDisposable
{
    private readonly byte[] _b;
    private bool _disposed;
    /// <summary>
    /// Wraps the given array without copying, so disposing also wipes the caller's array; Copy
    /// gives independent ownership.
    /// </summary>
    public SecretBytes(byte[] bytes) { _b = bytes; }
    public static SecretBytes Copy(ReadOnlySpan<byte> b) => new(b.ToArray());
    /// <summary>
    /// Reading after Dispose throws rather than handing out the zeroed array.
    /// </summary>
    public byte[] Bytes => _disposed ? throw new ObjectDisposedException(nameof(SecretBytes)) : _b;
    /// <summary>
    /// Length stays readable after Dispose because zeroing keeps the array's size.
    /// </summary>
    public int Length => _b.Length;
    public bool IsDisposed => _disposed;
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        CryptographicOperations.ZeroMemory(_b);
    }
    // Never let a secret turn into text via string interpolation.
    public override string ToString() => $"SecretBytes({_b.Length})";
}
