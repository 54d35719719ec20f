using System.Text;

namespace Belrivel.Passwords.Sync;

/// <summary>Mailbox messages for pairing, authenticated by the pairing secret: each message travels as
/// <c>tag.message</c>, where the tag is computed over the message with the pairing secret.</summary>
public static class SyncMailbox
{
    private const int TagLength = 43;

    /// <summary>The tag binds a message to this pairing: the relay cannot substitute keys without the
    /// pairing secret.</summary>
    public static string Envelope(ReadOnlySpan<byte> ps, string message)
    {
        byte[] utf8 = Encoding.UTF8.GetBytes(message);
        // The tag is computed over the UTF-8 bytes of the message. Open recomputes it over the
        // same bytes.
        return SyncJoinCrypto.Tag(ps, utf8) + "." + message;
    }

    /// <summary>Opens an <see cref="Envelope"/>; returns the message only if its tag checks out.</summary>
    public static string? Open(ReadOnlySpan<byte> ps, string? body)
    {
        if (body is null)
        {
            return null;
        }
        int dot = body.IndexOf('.');
        // Splitting at the first dot means the message itself may contain dots. A tag of any other
        // length is rejected before any check is made.
        if (dot != TagLength)
        {
            return null;
        }
        string tag = body[..dot], message = body[(dot + 1)..];
        return SyncJoinCrypto.CheckTag(ps, Encoding.UTF8.GetBytes(message), tag) ? message : null;
    }
}
