namespace Belrivel.Passwords.Vault;

/// <summary>What the vault page shows: set up or not, and open or not.</summary>
public enum VaultState { NotSetUp, Locked, Unlocked, Unreadable }

/// <summary>How the key file protects the vault: not set up, this PC only, or PIN + phone.</summary>
public enum VaultKeyMode { Unknown, None, Local, Phone }

public enum PinResult { Ok, Wrong, BadFormat, LockedOut, NotSetUp }

public enum OpenKind { Opened, Held, Failed }

/// <summary>An acquire's verdict: the lease is ours, another device holds it, or the call failed.</summary>
public enum LeaseStart { Acquired, Held, Failed }

/// <summary>The phone's answer: a grant carrying its key share, a denial, a reply from a device
/// that is not the one asked, or nothing before the request lapsed.</summary>
public enum PhoneReplyKind { Granted, Denied, WrongPhone, Expired }
