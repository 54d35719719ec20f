namespace Belrivel.Core;

public enum NotifyKind { ThreatBlocked, Threat, Warning, Info, Update, Critical, Success, Warn = Warning, Notice = Info, Good = Success, Safe = Success }

/// <summary>Publishes a notification. The shell owns how it appears.</summary>
public static class Notify
{
    /// <summary>Set by the shell: decides whether a kind of notification may pop up.</summary>
    public static Func<NotifyKind, bool>? CanPopUp { get; set; }

    /// <summary>
    /// At is local time, taken when Show is called.
    /// </summary>
    public sealed record Note(DateTime At, NotifyKind Kind, string Title, string Body, string? FeatureId);

    public static event EventHandler<Note>? Raised;

    /// <summary>
    /// With no subscriber the notification is dropped; handlers run on the calling thread.
    /// </summary>
    public static void Show(NotifyKind kind, string title, string body, string? featureId = null) =>
        Raised?.Invoke(null, new Note(DateTime.Now, kind, title, body, featureId));
}

/// <summary>
/// Lets a module ask for navigation to a feature. The shell subscribes and owns window presentation.
/// </summary>
public static class Navigator
{
    public static event EventHandler<string>? NavigateRequested;
    /// <summary>
    /// Nothing happens if the shell has not subscribed yet.
    /// </summary>
    public static void Go(string featureId) => NavigateRequested?.Invoke(null, featureId);
}
