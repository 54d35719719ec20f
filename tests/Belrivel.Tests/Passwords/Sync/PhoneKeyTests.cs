/*
 * Tests phone-backed enrolment of vault A through VaultService.TwoFactor. Each case begins an
 * enrolment request and has the phone answer it by posting a sealed reply to a relay mailbox
 * derived from the request's QR secret. The PC waits for that reply and then tries to enrol with
 * it. The finally block releases the lease and erases the session, so the shared services start
 * clean for the other tests in the collection.
 */
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Belrivel.Passwords.Vault;
using static Belrivel.Tests.Passwords.Sync.PasswordsServices;

namespace Belrivel.Tests.Passwords.Sync;

// The phone as the vault's second key: PC A's VaultService.TwoFactor asks, the phone (a member of
// A's sync group) answers in the stand-in relay's mailbox as the phone app does.
[Collection("Passwords services")]
public class PhoneKeyTests(PasswordsServices pcs)
{
    /// <summary>The phone scans the request's QR code and approves (with its share of the key) or denies.</summary>
    private async Task AnswerAsync(VaultPhoneRequest req, byte[]? kPhone)
    {
        // The QR link supplies the operation, the secret S and the vault id, and every later step
        // derives from them; the result is forced non-null.
        var qr = VaultUnlockCrypto.ParseQr(req.QrLink)!;
        var vsk = pcs.Phone.VskCopy()!;
        // A null kPhone means deny. Otherwise the phone's share is sealed under Kresp, a key
        // derived from S, the phone's vsk copy, the operation and the vault id.
        var message = kPhone == null ? VaultUnlockCrypto.DenyMessage(qr.Op, pcs.Phone.DevId)
            : VaultUnlockCrypto.GrantMessage(qr.Op, pcs.Phone.DevId,
                VaultUnlockCrypto.SealGrant(VaultUnlockCrypto.Kresp(qr.S, vsk, qr.Op, qr.VaultId), qr.Op, qr.VaultId, kPhone));
        // The reply is posted to the mailbox named by Jid(S) and wrapped by Envelope(S, …), which
        // is where WaitAsync on the PC side picks it up.
        await pcs.Phone.Relay.OpenAsync(new JsonObject
        {
            ["action"] = "mbox_post", ["jid"] = VaultUnlockCrypto.Jid(qr.S), ["body"] = VaultUnlockCrypto.Envelope(qr.S, message),
        }, Ct);
    }

    [Fact]
    public async Task Enrolment_with_the_phone_is_refused_on_a_denial_and_sets_up_the_vault_on_a_grant()
    {
        var tf = VaultService.TwoFactor;
        try
        {
            using var denied = tf.BeginEnrol();
            await AnswerAsync(denied, null);
            using var no = await tf.WaitAsync(denied, Ct);
            Assert.Equal((PhoneReplyKind.Denied, pcs.Phone.DevId), (no.Kind, no.Dev));
            // A denial cannot be used to enrol: EnrolAsync throws bad_enrolment, and the session
            // stays unenrolled.
            Assert.Equal("bad_enrolment", (await Assert.ThrowsAsync<VaultException>(() => tf.EnrolAsync(Pin, denied, no, Ct))).Reason);
            Assert.False(VaultService.Session.IsEnrolled);

            using var asked = tf.BeginEnrol();
            // This is a random 32-byte phone share; the grant has to carry it back to the PC byte
            // for byte.
            var kPhone = RandomNumberGenerator.GetBytes(32);
            await AnswerAsync(asked, kPhone);
            using var yes = await tf.WaitAsync(asked, Ct);
            Assert.Equal(PhoneReplyKind.Granted, yes.Kind);
            Assert.Equal(kPhone, yes.KPhone!.Bytes);
            Assert.Equal(OpenKind.Opened, (await tf.EnrolAsync(Pin, asked, yes, Ct)).Kind);
            Assert.Equal(VaultState.Unlocked, VaultService.Session.State);
            var (vaultId, phoneDev, _) = VaultService.Session.Enrolment!.Value;
            Assert.Equal((asked.VaultId, pcs.Phone.DevId), (vaultId, phoneDev));
        }
        finally
        {
            // Cleanup runs even when an assertion fails: the lease is released first, then the
            // session is erased.
            await tf.Lease.ReleaseAsync(Ct);
            VaultService.Session.EraseAll();
        }
    }
}
