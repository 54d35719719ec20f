namespace Belrivel.Passwords.Link;

/// <summary>What came of reading one message.</summary>
public enum LinkMessageKind { Login, Wallet, Unknown, Hello }

/// <summary>Which key a message was opened with.</summary>
public enum LinkPath { V2, PendingV2, Legacy }

/// <summary>The service's current connection state, as the page shows it.</summary>
public enum LinkState { Off, Busy, Ready, Warning, Error }

/// <summary>How far this PC trusts a paired phone.</summary>
public enum PhoneTrust { Verified, Legacy, Unconfirmed }
