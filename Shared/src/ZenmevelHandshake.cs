/*
 * Wraps one native handshake. Start creates it from a role and three ids. The properties read its
 * public key, nonce and transcript, and Finish takes both certificates plus the peer's key, nonce
 * and signature to produce session keys. After Finish the shared handle is marked invalid, so
 * Dispose does not pass it to the native free. Every status goes through ZenmevelException.Check,
 * whose return value also serves as a byte count.
 */
using global::System.Runtime.InteropServices;
using global::System.Text;

namespace Shared;

public sealed record ZenmevelSessionKeys(byte[] Send, byte[] Receive, byte[] Direct, string VerificationCode, string PeerKeyFingerprint);

public sealed class ZenmevelHandshake : IDisposable
{
    private readonly HandshakeHandle _handle;

    private ZenmevelHandshake(HandshakeHandle handle)
    {
        this._handle = handle;
    }

    public static ZenmevelHandshake Start(bool isHost, string sessionId, string selfId, string peerId)
    {
        var handle = ZenmevelNative.zenmevel_handshake_new(isHost, sessionId, selfId, peerId);
        // A zero handle means the native side refused the inputs; it is disposed before throwing.
        if (handle.IsInvalid)
        {
            handle.Dispose();
            throw new ZenmevelException(ZenmevelStatus.InvalidArgument);
        }
        return new ZenmevelHandshake(handle);
    }

    public unsafe byte[] PublicKey
    {
        get
        {
            Span<byte> output = stackalloc byte[256];
            fixed (byte* outputPointer = &output.GetPinnableReference())
            {
                // Reads into a 256-byte stack buffer, and Check's returned count trims the copy,
                // so no unwritten bytes are returned.
                return output.Slice(0, ZenmevelException.Check(ZenmevelNative.zenmevel_handshake_public_key(this._handle, outputPointer, (nuint)output.Length))).ToArray();
            }
        }
    }
    public unsafe byte[] Nonce
    {
        get
        {
            // The native call writes its fixed 32-byte nonce and returns that length.
            Span<byte> output = stackalloc byte[32];
            fixed (byte* outputPointer = &output.GetPinnableReference())
            {
                return output.Slice(0, ZenmevelException.Check(ZenmevelNative.zenmevel_handshake_nonce(this._handle, outputPointer))).ToArray();
            }
        }
    }
    public unsafe byte[] Transcript
    {
        get
        {
            // Two calls: the first gives the exact length, and the second fills the array of that
            // length.
            var output = new byte[ZenmevelException.Check(ZenmevelNative.zenmevel_handshake_transcript_len(this._handle))];
            fixed (byte* outputPointer = output) { ZenmevelException.Check(ZenmevelNative.zenmevel_handshake_transcript(this._handle, outputPointer, (nuint)output.Length)); }
            return output;
        }
    }

    public unsafe ZenmevelSessionKeys Finish(byte[] selfCert, byte[] peerCert, byte[] peerKey, byte[] peerNonce, byte[] peerSignature)
    {
        ZenmevelNative.SessionKeysNative output = default;
        try
        {
            int result;
            fixed (byte* selfCertificate = selfCert)
            fixed (byte* peerCertificate = peerCert)
            fixed (byte* peerPublicKey = peerKey)
            fixed (byte* peerRandom = peerNonce)
            fixed (byte* signature = peerSignature)
            {
                result = ZenmevelNative.zenmevel_handshake_finish(this._handle, selfCertificate, (nuint)selfCert.Length, peerCertificate, (nuint)peerCert.Length, peerPublicKey, (nuint)peerKey.Length, peerRandom, (nuint)peerNonce.Length, signature, (nuint)peerSignature.Length, &output);
            }
            // This runs before the status check, so it happens on both success and failure.
            this._handle.SetHandleAsInvalid();
            ZenmevelException.Check(result);
            // Only the first 9 of the 10 Code bytes and the first 64 of the 65 Fingerprint bytes
            // become text.
            return new ZenmevelSessionKeys(new ReadOnlySpan<byte>(output.Send, 32).ToArray(), new ReadOnlySpan<byte>(output.Receive, 32).ToArray(), new ReadOnlySpan<byte>(output.Direct, 32).ToArray(), Encoding.ASCII.GetString(output.Code, 9), Encoding.ASCII.GetString(output.Fingerprint, 64));
        }
        finally
        {
            // Wipes the key material from the stack struct on every path, including failures.
            new Span<byte>(&output, sizeof(ZenmevelNative.SessionKeysNative)).Clear();
        }
    }
    public void Dispose() => this._handle.Dispose();
}
