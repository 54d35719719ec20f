/*
 * Holds one received login in memory, with Id and ReceivedAt fixed when the object is created.
 */
namespace Belrivel.Passwords.Link;

/// <summary>
/// PC 收到的一条登录：内存态。用户名与密码字段可清零，见 <see cref="Wipe"/>。</summary>
public sealed class ReceivedLogin
{
    public Guid Id { get; } = Guid.NewGuid();

    public string Title { get; init; } = "";

    public string Username { get; internal set; } = "";

    public string Password { get; internal set; } = "";

    public string Website { get; init; } = "";

    public string PhoneName { get; init; } = "";

    public DateTime ReceivedAt { get; } = DateTime.UtcNow;

    /// <summary>收到的登录被发送出去的时刻。</summary>
    public DateTimeOffset SentAt { get; init; }

    /// <summary>凭据展示的时刻；未展示时为 null。</summary>
    public DateTime? ShownAt { get; set; }

    /// <summary>
    /// Uses the title, then the website, then "Login".
    /// </summary>
    public string DisplayTitle => Title.Length > 0 ? Title : Website.Length > 0 ? Website : "Login";

    /// <summary>尽力清敏：把字段换掉以便不活过预期的生命周期。</summary>
    internal void Wipe()
    {
        // Only the references are replaced. The old string objects stay in memory until they are
        // collected.
        Username = "";
        Password = "";
    }

    /// <summary>
    /// Leaves out the username and password, so logging the object does not print them.
    /// </summary>
    public override string ToString() => $"ReceivedLogin({DisplayTitle})";
}
