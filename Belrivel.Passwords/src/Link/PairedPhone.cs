namespace Belrivel.Passwords.Link;

/// <summary>
/// 已配对的手机：身份、本地昵称与配对时间。</summary>
public sealed record PairedPhone(string PhoneId, string PhoneName, DateTimeOffset At);
