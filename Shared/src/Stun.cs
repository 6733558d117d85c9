using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace Shared;

public static class Stun
{
    public const int RequestSize = 96;

    static readonly byte[] Magic = Encoding.ASCII.GetBytes("ZENMEVEL-STUN-1");
    const int TransactionSize = 16;

    public static byte[] CreateRequest(byte[] transaction)
    {
        var packet = new byte[RequestSize];
        Magic.CopyTo(packet, 0);
        // Throws if transaction is shorter than 16 bytes; any bytes past the first 16 are ignored.
        transaction.AsSpan(0, TransactionSize).CopyTo(packet.AsSpan(Magic.Length));
        return packet;
    }

    public static byte[]? ParseRequest(ReadOnlySpan<byte> packet)
    {
        if (packet.Length != RequestSize || !packet[..Magic.Length].SequenceEqual(Magic))
            return null;
        return packet.Slice(Magic.Length, TransactionSize).ToArray();
    }

    public static byte[] CreateResponse(byte[] transaction, IPEndPoint observed)
    {
        // Dual-mode sockets report IPv4 senders as IPv4-mapped IPv6. Unmapping gives the
        // a.b.c.d:port text that ParseResponse needs, since it accepts only InterNetwork.
        var address = observed.Address.IsIPv4MappedToIPv6 ? observed.Address.MapToIPv4() : observed.Address;
        var text = Encoding.ASCII.GetBytes(new IPEndPoint(address, observed.Port).ToString());
        var packet = new byte[Magic.Length + TransactionSize + text.Length];
        Magic.CopyTo(packet, 0);
        transaction.CopyTo(packet, Magic.Length);
        text.CopyTo(packet, Magic.Length + TransactionSize);
        return packet;
    }

    public static IPEndPoint? ParseResponse(ReadOnlySpan<byte> packet, ReadOnlySpan<byte> transaction)
    {
        // The endpoint text after the transaction must be at least one byte.
        if (packet.Length <= Magic.Length + TransactionSize || packet.Length > 80) return null;
        if (!packet[..Magic.Length].SequenceEqual(Magic)) return null;
        if (!packet.Slice(Magic.Length, TransactionSize).SequenceEqual(transaction)) return null;
        return IPEndPoint.TryParse(
            Encoding.ASCII.GetString(packet[(Magic.Length + TransactionSize)..]),
            out var endPoint) && endPoint.AddressFamily == AddressFamily.InterNetwork
                ? endPoint
                : null;
    }

    /// <summary>
    /// Demande au serveur STUN le point de terminaison IPv4 extérieur d'un socket UDP. Le
    /// socket reste à l'appelant ; un paquet sans correspondance est ignoré grâce à
    /// l'identificateur de transaction de 16 octets, tiré pour un seul échange.
    /// </summary>
    public static async Task<IPEndPoint?> QueryAsync(Socket socket, IPEndPoint server, CancellationToken ct)
    {
        // One identifier serves all three attempts, so a late reply to an earlier send still
        // matches.
        var transaction = RandomNumberGenerator.GetBytes(TransactionSize);
        var request = CreateRequest(transaction);
        // 256 bytes holds any response ParseResponse accepts, which is at most 80 bytes.
        var buffer = new byte[256];
        for (var attempt = 1; attempt <= 3; attempt++)
        {
            // Only the per-attempt timeout is absorbed; cancellation of ct propagates to the
            // caller.
            try
            {
                await socket.SendToAsync(request, SocketFlags.None, server, ct).ConfigureAwait(false);
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // Waits 600, then 1200, then 1800 ms, so at most 3.6 s of listening in all.
                timeout.CancelAfter(TimeSpan.FromMilliseconds(600 * attempt));
                while (true)
                {
                    var received = await socket.ReceiveFromAsync(
                        buffer, SocketFlags.None, new IPEndPoint(IPAddress.Any, 0), timeout.Token).ConfigureAwait(false);
                    // Datagrams from other senders or with another transaction are dropped without
                    // restarting the timer.
                    if (!server.Equals(received.RemoteEndPoint)) continue;
                    if (ParseResponse(buffer.AsSpan(0, received.ReceivedBytes), transaction) is { } observed)
                        return observed;
                }
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                // Next attempt with a longer delay.
            }
            catch (SocketException)
            {
                // A socket error, such as a reset from an earlier send, uses up one attempt after
                // a 200 ms pause.
                await Task.Delay(200, ct).ConfigureAwait(false);
            }
        }
        // Reached when all three attempts time out or fail.
        return null;
    }

    /// <summary>
    /// Windows peut signaler un ICMP port unreachable sur un completion UDP reçu. Sans ce
    /// contrôle, une requête sans réponse peut terminer l'écoute relay commune avec l'erreur
    /// ConnectionReset ; SIO_UDP_CONNRESET conserve l'écoute pour les autres transactions.
    /// </summary>
    public static void IgnoreConnectionReset(Socket socket)
    {
        try
        {
            // unchecked is needed because 0x9800000C exceeds int.MaxValue. The four zero bytes are
            // a false flag, which turns reporting off. Any failure is ignored and the socket stays
            // as it was.
            unchecked { socket.IOControl((IOControlCode)(int)0x9800000C, [0, 0, 0, 0], null); }
        }
        catch { }
    }
}
