/*
 * Wraps native sealing and opening of records. A 32-byte key creates a sealer or opener handle,
 * and Seal writes one record into the caller's buffer. On receipt, the 4-byte header first goes to
 * BodyLength to learn the body size, then header and body go to Open together.
 */
namespace Shared;

public static class ZenmevelRecords
{
    public const int MaxRecord = 65536;
    public const int TagSize = 16;
    public const int HeaderSize = 4;

    public static SealerHandle NewSealer(ReadOnlySpan<byte> key)
    {
        // The native constructor gets only a pointer, so the length is checked here before it
        // reads 32 bytes.
        if (key.Length != 32)
        {
            throw new ArgumentException("Klucz musi mieć 32 bajty.", nameof(key));
        }

        unsafe
        {
            fixed (byte* k = key)
            {
                return ZenmevelNative.zenmevel_sealer_new(k);
            }
        }
    }

    public static OpenerHandle NewOpener(ReadOnlySpan<byte> key)
    {
        if (key.Length != 32)
        {
            throw new ArgumentException("Klucz musi mieć 32 bajty.", nameof(key));
        }

        unsafe
        {
            fixed (byte* k = key)
            {
                return ZenmevelNative.zenmevel_opener_new(k);
            }
        }
    }

    public static int Seal(SealerHandle sealer, ReadOnlySpan<byte> plain, Span<byte> record)
    {
        unsafe
        {
            fixed (byte* p = plain)
            fixed (byte* q = record)
            {
                return ZenmevelException.Check(
                    ZenmevelNative.zenmevel_sealer_seal(
                        sealer,
                        p, (nuint)plain.Length,
                        q, (nuint)record.Length));
            }
        }
    }

    public static int BodyLength(ReadOnlySpan<byte> header)
    {
        // The native call gets only a pointer and reads a fixed-size header, so 3 or 5 bytes throw
        // here.
        if (header.Length != HeaderSize)
        {
            throw new ArgumentException("Nagłówek ma 4 bajty.", nameof(header));
        }

        unsafe
        {
            fixed (byte* p = header)
            {
                return ZenmevelException.Check(ZenmevelNative.zenmevel_opener_body_len(p));
            }
        }
    }

    /// <summary>
    /// Takes the same header BodyLength read; the body length is passed along and the checked
    /// result returned.
    /// </summary>
    public static int Open(OpenerHandle opener, ReadOnlySpan<byte> header, Span<byte> body)
    {
        if (header.Length != HeaderSize)
        {
            throw new ArgumentException("Nagłówek ma 4 bajty.", nameof(header));
        }

        unsafe
        {
            fixed (byte* h = header)
            fixed (byte* b = body)
            {
                return ZenmevelException.Check(
                    ZenmevelNative.zenmevel_opener_open(
                        opener,
                        h,
                        b, (nuint)body.Length));
            }
        }
    }
}
