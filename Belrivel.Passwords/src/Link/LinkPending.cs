namespace Belrivel.Passwords.Link;

/// <summary>
/// 在途配对窗口：配对密钥 + 截止时刻。<c>now &lt;= Until</c> 即算在途。</summary>
public sealed record LinkPending(byte[] Klink, DateTime Until);
