namespace Belrivel.App;

/// <summary>
/// The state of the program's start with Windows - in plain language of the switch on the settings page.
/// </summary>
public enum StartupState
{
    /// <summary>There is no start entry.</summary>
    Off,
    /// <summary>The start entry is there - the switch is on.</summary>
    On,
    /// <summary>The user switched the start off.</summary>
    DisabledByUser,
    /// <summary>Group policy (IT) has blocked the start.</summary>
    DisabledByPolicy,
    /// <summary>Enabled by group policy - cannot be switched off from within the app.</summary>
    EnabledByPolicy,
    /// <summary>The start cannot be read/changed (e.g. the registry is not available).</summary>
    Unavailable,
}
