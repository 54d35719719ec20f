namespace Belrivel.Passwords.Vault;

/// <summary>The result of trying a PIN, with the counter seen right after.</summary>
public readonly record struct PinAttempt(
    PinResult Result, int AttemptsLeft = 0, long RetryAtMs = 0, bool CounterFailed = false);
