/*
 * Checks the record layer and the handshake in memory, without sockets. The first test seals three
 * records with one key and opens them with a separate opener. It shows that records open only in
 * sealing order and that a failed open does not move the opener forward, then probes the length
 * and buffer guards. The second test runs both handshake sides against each other, checks that the
 * derived keys mirror and that the peer fingerprints are correct, and shows that bad signatures
 * are refused.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Shared;
using Xunit;

namespace RelayServer.Tests;

public class E2eTests
{
    [Fact]
    public void RecordsOpenInOrderAndFailWhenTamperedReplayedOrReordered()
    {
        var key = RandomNumberGenerator.GetBytes(32);
        using var sealer = ZenmevelRecords.NewSealer(key);
        using var opener = ZenmevelRecords.NewOpener(key);
        var records = new[] { "one", "", "three" }.Select(text =>
        {
            // Each record is header, plaintext and tag; Seal returns the bytes written, which must
            // fill the buffer exactly. For the empty text this is just header plus tag.
            var record = new byte[ZenmevelRecords.HeaderSize + text.Length + ZenmevelRecords.TagSize];
            Assert.Equal(record.Length, ZenmevelRecords.Seal(sealer, Encoding.UTF8.GetBytes(text), record));
            return record;
        }).ToArray();
        string Open(byte[] record)
        {
            // The length read from the first four bytes must equal everything after them.
            Assert.Equal(record.Length - 4, ZenmevelRecords.BodyLength(record.AsSpan(0, 4)));
            var body = record[4..];
            // Open writes the plaintext into body and returns its length.
            return Encoding.UTF8.GetString(body, 0, ZenmevelRecords.Open(opener, record.AsSpan(0, 4), body));
        }
        ZenmevelStatus Fails(Action action) => Assert.Throws<ZenmevelException>(action).Status;

        Assert.Equal("one", Open(records[0]));
        // Replaying the first record and skipping ahead to the third both fail as tampering.
        Assert.Equal(ZenmevelStatus.Tampered, Fails(() => Open(records[0])));
        Assert.Equal(ZenmevelStatus.Tampered, Fails(() => Open(records[2])));
        // Flipping a tag bit fails; once it is restored, record 1 still opens, so none of the
        // three failures used up its position.
        records[1][^1] ^= 1;
        Assert.Equal(ZenmevelStatus.Tampered, Fails(() => Open(records[1])));
        records[1][^1] ^= 1;
        Assert.Equal("", Open(records[1]));
        Assert.Equal("three", Open(records[2]));
        // This header is rejected as BadRecord.
        Assert.Equal(ZenmevelStatus.BadRecord, Fails(() => ZenmevelRecords.BodyLength(new byte[] { 0, 0, 0, 15 })));
        // An 8-byte plaintext with a 27-byte output buffer is refused rather than written short.
        Assert.Equal(ZenmevelStatus.BufferTooSmall, Fails(() => ZenmevelRecords.Seal(sealer, new byte[8], new byte[27])));
    }

    [Fact]
    public void HandshakeSidesAgreeOnKeysAndCodeAndRejectBadSignature()
    {
        using RSA hostKey = RSA.Create(2048), controllerKey = RSA.Create(2048);
        byte[] hostCert = Certificate(hostKey), controllerCert = Certificate(controllerKey);
        // RSA PKCS#1 v1.5 with SHA-256 over each side's transcript.
        byte[] Sign(RSA key, ZenmevelHandshake side) => key.SignData(side.Transcript, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // Both sides share session s1 and get the same two values in swapped order; each side's
        // public key, nonce and signature are what the other side's Finish receives.
        using var host = ZenmevelHandshake.Start(true, "s1", "11111111", "22222222");
        using var controller = ZenmevelHandshake.Start(false, "s1", "22222222", "11111111");
        var (hostKeyBytes, hostNonce, hostSignature) = (host.PublicKey, host.Nonce, Sign(hostKey, host));

        var h = host.Finish(hostCert, controllerCert, controller.PublicKey, controller.Nonce, Sign(controllerKey, controller));
        var c = controller.Finish(controllerCert, hostCert, hostKeyBytes, hostNonce, hostSignature);

        // One side's send key is the other's receive key, and the two directions differ.
        Assert.Equal(h.Send, c.Receive);
        Assert.Equal(h.Receive, c.Send);
        Assert.Equal(h.Direct, c.Direct);
        Assert.NotEqual(h.Send, h.Receive);
        Assert.Equal(9, h.VerificationCode.Length);
        Assert.Equal(h.VerificationCode, c.VerificationCode);
        // The peer fingerprint is lowercase hex SHA-256 of the peer's SubjectPublicKeyInfo.
        Assert.Equal(Convert.ToHexStringLower(SHA256.HashData(controllerKey.ExportSubjectPublicKeyInfo())), h.PeerKeyFingerprint);
        Assert.Equal(Convert.ToHexStringLower(SHA256.HashData(hostKey.ExportSubjectPublicKeyInfo())), c.PeerKeyFingerprint);

        // Signed by the wrong key, or by the right key over another session's transcript.
        foreach (var (session, signer) in new[] { ("s1", hostKey), ("s2", controllerKey) })
        {
            // First pass: b is in the same session but signed with the host key. Second pass: b
            // signs with the right key but its transcript is for session s2.
            using var a = ZenmevelHandshake.Start(true, "s1", "11111111", "22222222");
            using var b = ZenmevelHandshake.Start(false, session, "22222222", "11111111");
            Assert.Equal(ZenmevelStatus.BadSignature, Assert.Throws<ZenmevelException>(() => a.Finish(hostCert, controllerCert, b.PublicKey, b.Nonce, Sign(signer, b))).Status);
        }
    }

    private static byte[] Certificate(RSA key)
    {
        // Self-signed, valid from one minute before now for one day; only its DER bytes are used.
        using var cert = new CertificateRequest("CN=e2e", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1).CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-1), DateTimeOffset.UtcNow.AddDays(1));
        return cert.RawData;
    }
}
