namespace Belrivel.Passwords.Vault;

/// <summary>Controlled termination used by the test harness.</summary>
internal sealed class RekeyCrashForTests : Exception
{
    public RekeyCrashForTests(string step) : base("stopped at " + step) { Step = step; }

    /// <summary>
    /// Names the step at which the harness stops the run.
    /// </summary>
    public string Step { get; }
}
