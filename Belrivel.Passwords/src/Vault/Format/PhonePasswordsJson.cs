using System.Buffers.Binary;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Belrivel.Passwords.Vault.Format;

using System.Collections.Generic;
using Belrivel.Passwords.Sync;

/// <summary>
/// The shared JSON list of passwords in the backup.
/// </summary>
public static class PhonePasswordsJson
{
    /// <summary>Parse the shared password list into items.</summary>
    /// <exception cref="FormatException">the file cannot be read</exception>
    public static IReadOnlyList<VaultItem> Parse(byte[] utf8)
    {
        try
        {
            // Only a BackupException is turned into a FormatException; other exceptions pass
            // through unchanged.
            return PwBackup.ParseExport(utf8);
        }
        catch (BackupException e)
        {
            throw new FormatException("The passwords in the backup cannot be read", e);
        }
    }

    /// <summary>The shared password list of the items that the vault has; the JSON list is written as UTF-8.</summary>
    public static byte[] Write(IEnumerable<VaultItem> live) => PwBackup.ExportJson(live);
}
