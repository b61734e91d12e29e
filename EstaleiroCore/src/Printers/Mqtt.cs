/*
 * Builds MQTT packets as byte arrays and reads them back from a stream. Each builder fills a body
 * and hands it to Packet, which puts the type byte and the remaining length in front. ReadAsync
 * returns one Received at a time, or null once the stream ends. ParsePublish and ConnAckCode then
 * take fields out of a Received.
 */
using System.Text;

namespace Estaleiro.Core.Printers;

/// <summary>
/// The small part of MQTT 3.1.1 a Bambu printer needs: connect, subscribe,
/// publish, acknowledge, ping. Incoming PUBLISH at QoS 0 and 1. No library, on
/// purpose — nothing else is needed.
/// </summary>
public static class Mqtt
{
    public const byte Connect = 0x10;
    public const byte ConnAck = 0x20;
    /// <summary>
    /// The low four flag bits are zero, so every PublishPacket goes out at QoS 0 without retain and
    /// carries no packet identifier.
    /// </summary>
    public const byte Publish = 0x30;
    public const byte PubAck = 0x40;
    /// <summary>
    /// The 0010 in the low bits is the reserved flag value that MQTT requires on SUBSCRIBE.
    /// </summary>
    public const byte Subscribe = 0x82;
    public const byte SubAck = 0x90;
    public const byte PingReq = 0xC0;
    public const byte PingResp = 0xD0;
    public const byte Disconnect = 0xE0;

    public static byte[] ConnectPacket(string clientId, string user, string password, ushort keepAliveSeconds)
    {
        var body = new List<byte>();
        Str(body, "MQTT");
        body.Add(4);                 // protocol 3.1.1
        body.Add(0b1100_0010);       // user, password, clean session
        // Keep-alive is written big-endian, so 60 becomes 0x00 then 0x3C.
        body.Add((byte)(keepAliveSeconds >> 8));
        body.Add((byte)keepAliveSeconds);
        Str(body, clientId);
        Str(body, user);
        Str(body, password);
        return Packet(Connect, body);
    }

    public static byte[] SubscribePacket(ushort packetId, string topic)
    {
        var body = new List<byte> { (byte)(packetId >> 8), (byte)packetId };
        Str(body, topic);
        body.Add(0); // QoS 0 is enough for the report
        return Packet(Subscribe, body);
    }

    public static byte[] PublishPacket(string topic, string payload)
    {
        var body = new List<byte>();
        Str(body, topic);
        body.AddRange(Encoding.UTF8.GetBytes(payload));
        return Packet(Publish, body);
    }

    public static byte[] PubAckPacket(ushort packetId) => [PubAck, 2, (byte)(packetId >> 8), (byte)packetId];
    public static byte[] PingPacket() => [PingReq, 0];
    public static byte[] DisconnectPacket() => [Disconnect, 0];

    /// <summary>
    /// The remaining length is written 7 bits per byte, low bits first, with 0x80 set while more
    /// bytes follow. A 321-byte body gives 321 % 128 = 65 with the flag, which is 0xC1, and then 2,
    /// which is 0x02.
    /// </summary>
    static byte[] Packet(byte type, List<byte> body)
    {
        var remaining = body.Count;
        var header = new List<byte> { type };
        do
        {
            byte b = (byte)(remaining % 128);
            remaining /= 128;
            if (remaining > 0) b |= 0x80;
            header.Add(b);
        } while (remaining > 0);

        header.AddRange(body);
        return header.ToArray();
    }

    /// <summary>
    /// The two-byte prefix counts UTF-8 bytes, not characters.
    /// </summary>
    static void Str(List<byte> to, string s)
    {
        var b = Encoding.UTF8.GetBytes(s);
        to.Add((byte)(b.Length >> 8));
        to.Add((byte)b.Length);
        to.AddRange(b);
    }

    /// <summary>Reads one packet: the header, the remaining length, then a
    /// body of that length. Returns null when the other end closed.</summary>
    public static async Task<Received?> ReadAsync(Stream s, CancellationToken ct, int maxBody = 4 * 1024 * 1024)
    {
        var one = new byte[1];
        if (await s.ReadAsync(one, ct) == 0) return null; // the remote end closed
        var header = one[0];

        // This loop takes at most four length bytes, at shifts 0, 7, 14 and 21. If the fourth byte
        // still has the continuation bit, the check below throws.
        int length = 0;
        int shift = 0;
        byte b;
        do
        {
            if (await s.ReadAsync(one, ct) == 0) return null;
            b = one[0];
            length |= (b & 0x7F) << shift;
            shift += 7;
        } while ((b & 0x80) != 0 && shift <= 21);
        if ((b & 0x80) != 0) throw new InvalidDataException("Tamanho de pacote MQTT inválido.");
        if (length > maxBody) throw new InvalidDataException("Pacote MQTT grande demais.");

        var body = new byte[length];
        int read = 0;
        // ReadAsync may return fewer bytes than asked for, so reading goes on until the whole body
        // has arrived.
        while (read < length)
        {
            var got = await s.ReadAsync(body.AsMemory(read), ct);
            if (got == 0) return null;
            read += got;
        }
        return new Received(header, body);
    }

    public sealed record Received(byte Header, byte[] Body)
    {
        /// <summary>
        /// Masking off the flag bits lets a QoS 1 PUBLISH (0x32) compare equal to Publish.
        /// </summary>
        public int Type => Header & 0xF0;
    }

    /// <summary>Topic, JSON and, at QoS 1, the packet identifier. At QoS 0 there is no identifier.</summary>
    public static (string Topic, string Payload, ushort? Id) ParsePublish(Received p)
    {
        var body = p.Body;
        int length = body[0] << 8 | body[1];
        var topic = Encoding.UTF8.GetString(body, 2, length);
        int at = 2 + length;
        ushort? id = null;
        // Header bits 1 and 2 hold the QoS. Any value above zero means a two-byte identifier comes
        // after the topic.
        if ((p.Header >> 1 & 3) > 0) { id = (ushort)(body[at] << 8 | body[at + 1]); at += 2; }
        return (topic, Encoding.UTF8.GetString(body, at, body.Length - at), id);
    }

    /// <summary>
    /// CONNACK's body is the ack flags and then the return code. A body shorter than two bytes
    /// gives -1.
    /// </summary>
    public static int ConnAckCode(Received p) => p.Body.Length >= 2 ? p.Body[1] : -1;
}
