using System.Buffers.Binary;
using System.Text.Json;

namespace Shared;

/// <summary>JSON settings and helpers shared by every message and data file.</summary>
public static class Json
{
    /// <summary>Web defaults: camelCase names, case-insensitive reading.</summary>
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);

    public static byte[] Serialize<T>(T value) => JsonSerializer.SerializeToUtf8Bytes(value, Options);

    /// <summary>A JSON null is an error, never a null result.</summary>
    public static T Deserialize<T>(byte[] payload) =>
        JsonSerializer.Deserialize<T>(payload, Options) ?? throw new JsonException(L.T("common.error.jsonNull"));
}

/// <summary>
/// One frame on a relay connection or the monitor pipe:
/// [1-byte FrameType][4-byte big-endian payload length][payload].
/// </summary>
public static class Frame
{
    /// <summary>A longer frame is refused as bad data.</summary>
    public const int MaxPayload = 16 * 1024 * 1024;

    /// <summary>Writes the header and payload with one call, so a frame is never split by another writer's call.</summary>
    public static async Task WriteAsync(Stream stream, FrameType type, byte[] payload, CancellationToken ct = default)
    {
        var buffer = new byte[5 + payload.Length];
        buffer[0] = (byte)type;
        BinaryPrimitives.WriteInt32BigEndian(buffer.AsSpan(1), payload.Length);
        payload.CopyTo(buffer, 5);
        await stream.WriteAsync(buffer, ct).ConfigureAwait(false);
        await stream.FlushAsync(ct).ConfigureAwait(false);
    }

    /// <summary>Reads one frame; EndOfStreamException when the stream ends, also mid-frame.</summary>
    public static async Task<(FrameType Type, byte[] Payload)> ReadAsync(Stream stream, CancellationToken ct = default)
    {
        var header = new byte[5];
        await stream.ReadExactlyAsync(header, ct).ConfigureAwait(false);
        var length = BinaryPrimitives.ReadUInt32BigEndian(header.AsSpan(1));
        if (length > MaxPayload)
            throw new InvalidDataException(L.T("common.error.frameTooLarge", ("size", length)));
        var payload = new byte[length];
        await stream.ReadExactlyAsync(payload, ct).ConfigureAwait(false);
        return ((FrameType)header[0], payload);
    }

    public static Task WriteJsonAsync<T>(Stream stream, T message, CancellationToken ct = default) =>
        WriteAsync(stream, FrameType.Json, Json.Serialize(message), ct);

    /// <summary>Reads one frame that must be a JSON control message.</summary>
    public static async Task<T> ReadJsonAsync<T>(Stream stream, CancellationToken ct = default)
    {
        var (type, payload) = await ReadAsync(stream, ct).ConfigureAwait(false);
        if (type != FrameType.Json)
            throw new InvalidDataException(L.T("relay.error.expectedControl"));
        return Json.Deserialize<T>(payload);
    }

    /// <summary>The message's "kind", or null when the payload is no object or has none.</summary>
    public static string? PeekKind(byte[] payload)
    {
        using var doc = JsonDocument.Parse(payload);
        return doc.RootElement.ValueKind == JsonValueKind.Object &&
               doc.RootElement.TryGetProperty("kind", out var kind) && kind.ValueKind == JsonValueKind.String
            ? kind.GetString()
            : null;
    }
}
