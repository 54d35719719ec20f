/*
 * Decrypts an incoming phone message by trying channels in a fixed order. It tries the phone's
 * stored v2 key first, then the pending pairing key while its window is still open. It falls back
 * to the legacy channel only for phones that are on the legacy list and have no v2 key. The first
 * success returns the message together with the channel it came through.
 */
using System.Security.Cryptography;

namespace Belrivel.Passwords.Link;

/// <summary>
/// PC 端开信：按电话簿两态 + 在途窗口分流 — keys 命中用配对密钥，在途匹配用在途
/// 密钥，否则列在 legacy 的手机才回落旧通道。</summary>
public static class LinkReceive
{
    /// <summary>开信：返回明文 + 走的通道；都不通时抛出最相关的 v2 错误。</summary>
    public static (LinkMessage Message, LinkPath Path) Open(
        LinkPhoneBook book,
        LinkPending? pending,
        DateTime utcNow,
        ECDiffieHellman pcPriv,
        string pcId,
        string phoneId,
        string epk,
        string iv,
        string ct,
        long? nowMs = null)
    {
        LinkDropException? v2Err = null;
        // ① 这部手机已在 keys → v2。
        if (book.Keys.TryGetValue(phoneId, out var phoneKey))
        {
            try
            {
                return (LinkCryptoV2.Open(pcPriv, pcId, phoneId, phoneKey, epk, iv, ct, nowMs), LinkPath.V2);
            }
            catch (LinkDropException e)
            {
                v2Err = e;
            }
        }
        // ② 在途配对窗口。
        if (pending != null && utcNow <= pending.Until)
        {
            try
            {
                return (LinkCryptoV2.Open(pcPriv, pcId, phoneId, pending.Klink, epk, iv, ct, nowMs), LinkPath.PendingV2);
            }
            catch (LinkDropException e)
            {
                // If the stored key already failed, a pending-key "decrypt" failure is expected,
                // so it does not replace that earlier error.
                if (v2Err == null || e.Message != "decrypt")
                {
                    v2Err = e;
                }
            }
        }
        // ③ 不在 keys 且列在 legacy → 旧通道；其余仍抛 v2Err。
        if (!book.Keys.ContainsKey(phoneId) && book.Legacy.Contains(phoneId))
        {
            return (LinkCrypto.Open(pcPriv, pcId, epk, iv, ct, nowMs), LinkPath.Legacy);
        }
        // When no v2 attempt was made, the error is "unverified".
        throw v2Err ?? new LinkDropException("unverified");
    }
}
