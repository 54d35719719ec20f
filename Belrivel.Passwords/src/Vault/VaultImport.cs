/*
 * Copies a vault key file with new Fails and Until values, and defines a record of import outcome
 * counts.
 */
using System;

namespace Belrivel.Passwords.Vault {
    internal static class VaultKeyFileExtensions {
        public static VaultKeyFile WithFails(this VaultKeyFile f, Int32 fails, Int64 until) {
            // The with expression returns a copy and leaves the caller's value unchanged.
            return f with { Fails = fails, Until = until };
        }
    }

    public sealed record VaultImportResult(
        Int32 Added,
        Int32 Updated,
        Int32 Unchanged,
        Int32 SkippedDeleted,
        Int32 Invalid
    );
}
