using global::System.Runtime.InteropServices;

namespace Shared;

internal static unsafe partial class ZenmevelNative
{
    private const string Lib = "zenmevel_core";

    [StructLayout(LayoutKind.Sequential)]
    internal struct SessionKeysNative
    {
        public fixed byte Send[32];
        public fixed byte Receive[32];
        public fixed byte Direct[32];
        public fixed byte Code[10];
        public fixed byte Fingerprint[65];
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct ZenmevelBufferNative
    {
        public unsafe byte* Ptr;
        public nuint Len;
    }

    [LibraryImport(Lib)]
    internal static partial nint zenmevel_version();

    [LibraryImport(Lib)]
    internal static partial void zenmevel_sealer_free(nint sealer);

    [LibraryImport(Lib)]
    internal static unsafe partial int zenmevel_opener_body_len(byte* header);

    [LibraryImport(Lib)]
    internal static partial void zenmevel_opener_free(nint opener);

    [LibraryImport(Lib)]
    internal static partial void zenmevel_handshake_free(nint handshake);

    [LibraryImport(Lib)]
    internal static partial void zenmevel_buffer_free(ZenmevelBufferNative buffer);

    [LibraryImport(Lib)]
    internal static unsafe partial int zenmevel_vault_unprotect(byte* data, nuint len, ZenmevelBufferNative* output);

    [LibraryImport(Lib)]
    internal static unsafe partial int zenmevel_cert_describe(byte* der, nuint len, ZenmevelBufferNative* output);

    [LibraryImport(Lib)]
    internal static unsafe partial int zenmevel_cert_key_fingerprint(byte* der, nuint len, byte* output);

    [LibraryImport(Lib)]
    internal static unsafe partial int zenmevel_cert_is_ca(byte* der, nuint len);

    [LibraryImport(Lib)]
    internal static partial SealerHandle zenmevel_sealer_new(byte* key);

    [LibraryImport(Lib)]
    internal static partial int zenmevel_sealer_seal(SealerHandle sealer, byte* plain, nuint len, byte* output, nuint cap);

    [LibraryImport(Lib)]
    internal static partial OpenerHandle zenmevel_opener_new(byte* key);

    [LibraryImport(Lib)]
    internal static partial int zenmevel_opener_open(OpenerHandle opener, byte* header, byte* body, nuint len);

    [LibraryImport(Lib, StringMarshalling = StringMarshalling.Utf8)]
    internal static partial HandshakeHandle zenmevel_handshake_new([MarshalAs(UnmanagedType.U1)] bool isHost, string sessionId, string selfId, string peerId);

    [LibraryImport(Lib)]
    internal static partial int zenmevel_handshake_public_key(HandshakeHandle handshake, byte* output, nuint cap);

    [LibraryImport(Lib)]
    internal static partial int zenmevel_handshake_nonce(HandshakeHandle handshake, byte* output);

    [LibraryImport(Lib)]
    internal static partial int zenmevel_handshake_transcript_len(HandshakeHandle handshake);

    [LibraryImport(Lib)]
    internal static partial int zenmevel_handshake_transcript(HandshakeHandle handshake, byte* output, nuint cap);

    [LibraryImport(Lib)]
    internal static partial int zenmevel_handshake_finish(HandshakeHandle handshake, byte* selfCert, nuint selfCertLen, byte* peerCert, nuint peerCertLen, byte* peerKey, nuint peerKeyLen, byte* peerNonce, nuint peerNonceLen, byte* peerSignature, nuint peerSignatureLen, SessionKeysNative* output);

    [LibraryImport(Lib, StringMarshalling = StringMarshalling.Utf8)]
    internal static partial int zenmevel_vault_protect([MarshalAs(UnmanagedType.U1)] bool machine, string description, byte* data, nuint len, ZenmevelBufferNative* output);

    [LibraryImport(Lib, StringMarshalling = StringMarshalling.Utf8)]
    internal static partial int zenmevel_cert_extension(byte* der, nuint len, string oid, ZenmevelBufferNative* output);

    [LibraryImport(Lib, StringMarshalling = StringMarshalling.Utf8)]
    internal static partial int zenmevel_ca_create(string commonName, int validityYears, long nowUnix, byte* newKey, nuint newKeyLen, ZenmevelBufferNative* cert, ZenmevelBufferNative* key);

    [LibraryImport(Lib, StringMarshalling = StringMarshalling.Utf8)]
    internal static partial int zenmevel_ca_issue_peer(byte* caCert, nuint caCertLen, byte* caKey, nuint caKeyLen, string peerId, string displayName, int validityDays, [MarshalAs(UnmanagedType.U1)] bool isRelay, string serverAddress, long nowUnix, byte* newKey, nuint newKeyLen, ZenmevelBufferNative* cert, ZenmevelBufferNative* key);

    [LibraryImport(Lib, StringMarshalling = StringMarshalling.Utf8)]
    internal static partial int zenmevel_ca_issue_group(byte* caCert, nuint caCertLen, byte* caKey, nuint caKeyLen, string groupId, string groupName, long notAfterUnix, string serverAddress, long nowUnix, byte* newKey, nuint newKeyLen, ZenmevelBufferNative* cert, ZenmevelBufferNative* key);

    [LibraryImport(Lib, StringMarshalling = StringMarshalling.Utf8)]
    internal static partial int zenmevel_ca_issue_device(byte* caCert, nuint caCertLen, byte* caKey, nuint caKeyLen, string deviceId, string deviceName, string groupId, byte* spki, nuint spkiLen, long notAfterUnix, string legacyThumbprint, long nowUnix, ZenmevelBufferNative* cert, ZenmevelBufferNative* key);

    [LibraryImport(Lib, StringMarshalling = StringMarshalling.Utf8)]
    internal static partial int zenmevel_pkcs12_read(byte* data, nuint len, string password, ZenmevelBufferNative* output);

    [LibraryImport(Lib, StringMarshalling = StringMarshalling.Utf8)]
    internal static partial int zenmevel_pkcs12_write(string entriesJson, string password, ZenmevelBufferNative* output);

    [LibraryImport(Lib)]
    internal static partial int zenmevel_cert_validate(byte* cert, nuint certLen, byte* ca, nuint caLen, [MarshalAs(UnmanagedType.U1)] bool isRelay, long nowUnix);

    internal static unsafe byte[] TakeBuffer(ZenmevelBufferNative buffer)
    {
        try
        {
            return buffer.Len == 0 ? global::System.Array.Empty<byte>() : new ReadOnlySpan<byte>(buffer.Ptr, checked((int)buffer.Len)).ToArray();
        }
        finally
        {
            zenmevel_buffer_free(buffer);
        }
    }
}
