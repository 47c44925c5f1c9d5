/*
 * Builds one SNMPv2c GetRequest by nesting BER TLVs, sends it over UDP and waits for the
 * GetResponse that carries the same request id, skipping other datagrams. ReadResponse takes the
 * answer apart with Read, which returns one TLV's content and moves a shared position past it. The
 * integer and OID encoders have matching decoders for the response. A socket error, including a
 * receive that times out, makes Get return null.
 */
using System.Net.Sockets;
using System.Text;

namespace Lorlara.PowerAssist.SnmpProcessor
{
    /// <summary>
    /// One SNMP v2c GetRequest over UDP: the request is BER encoded, and the response's values come
    /// back by OID (without a leading dot). INTEGER, Counter32, Gauge32 and TimeTicks are ints,
    /// OCTET STRING is text; an OID the agent does not have is left out.
    /// </summary>
    internal static class SnmpGetRequest
    {
        /// <summary>
        /// BER tag bytes; 0xA0 and 0xA2 are the context-specific constructed tags of the GetRequest
        /// and GetResponse PDUs.
        /// </summary>
        private const byte Integer = 0x02, OctetString = 0x04, Null = 0x05, ObjectIdentifier = 0x06, Sequence = 0x30, GetRequestPdu = 0xA0, GetResponsePdu = 0xA2;

        /// <summary>
        /// Returns null when the agent does not answer within the timeout or answers with an error.
        /// </summary>
        public static Dictionary<string, object> Get(string host, int port, string community, IEnumerable<string> oids, int timeoutMilliseconds)
        {
            // A positive random id lets ReadResponse tell this request's answer from a late answer
            // to an earlier one.
            var requestId = Random.Shared.Next(1, int.MaxValue);
            // Each variable binding pairs an OID with a NULL value, as a Get request requires.
            var varBinds = oids.Select(o => Tlv(Sequence, Tlv(ObjectIdentifier, EncodeOid(o)), Tlv(Null))).ToArray();
            // Version 1 on the wire means v2c; the PDU's error status and error index are sent as
            // 0.
            var message = Tlv(Sequence, Tlv(Integer, EncodeInteger(1)), Tlv(OctetString, Encoding.UTF8.GetBytes(community ?? string.Empty)),
                Tlv(GetRequestPdu, Tlv(Integer, EncodeInteger(requestId)), Tlv(Integer, EncodeInteger(0)), Tlv(Integer, EncodeInteger(0)), Tlv(Sequence, varBinds)));
            try
            {
                using var udp = new UdpClient();
                // A Receive with no datagram inside the timeout throws SocketException, which the
                // catch turns into null; the deadline ends the loop when datagrams keep arriving
                // but none matches.
                udp.Client.ReceiveTimeout = timeoutMilliseconds;
                // On a connected UDP socket, Receive only takes datagrams from this host and port.
                udp.Connect(host, port);
                udp.Send(message, message.Length);
                var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMilliseconds);
                while (DateTime.UtcNow < deadline)
                {
                    System.Net.IPEndPoint from = null;
                    if (ReadResponse(udp.Receive(ref from), requestId, out var values)) return values;
                }
            }
            catch (SocketException)
            {
            }
            return null;
        }

        private static bool ReadResponse(byte[] data, int requestId, out Dictionary<string, object> values)
        {
            values = null;
            var pos = 0;
            var message = Read(data, ref pos, out _);
            pos = 0;
            Read(message, ref pos, out _); // version
            Read(message, ref pos, out _); // community
            var pdu = Read(message, ref pos, out var pduTag);
            pos = 0;
            var id = DecodeInteger(Read(pdu, ref pos, out _));
            var errorStatus = DecodeInteger(Read(pdu, ref pos, out _));
            Read(pdu, ref pos, out _); // error index
            // An answer to another request returns false, so Get keeps waiting for its own.
            if (pduTag != GetResponsePdu || id != requestId) return false;
            // An error status returns true with values still null, so Get returns null.
            if (errorStatus != 0) return true;
            var varBinds = Read(pdu, ref pos, out _);
            values = new Dictionary<string, object>();
            pos = 0;
            while (pos < varBinds.Length)
            {
                var varBind = Read(varBinds, ref pos, out _);
                var inner = 0;
                var oid = DecodeOid(Read(varBind, ref inner, out _));
                var value = Read(varBind, ref inner, out var tag);
                // Tags 0x41 to 0x43 are Counter32, Gauge32 and TimeTicks; other tags, such as the
                // exception values an agent gives for an unknown OID, add no entry.
                if (tag == OctetString) values[oid] = Encoding.UTF8.GetString(value);
                else if (tag == Integer || tag is >= 0x41 and <= 0x43) values[oid] = (int)DecodeInteger(value);
            }
            return true;
        }

        private static byte[] Read(byte[] data, ref int pos, out byte tag)
        {
            tag = data[pos++];
            // Below 0x80 the byte is the length itself; in the long form its low bits count the
            // bytes that follow, so 0x82 0x01 0x2C reads as 300.
            int length = data[pos++];
            if (length > 0x80)
            {
                var count = length & 0x7F;
                length = 0;
                for (var i = 0; i < count; i++) length = (length << 8) | data[pos++];
            }
            var content = data[pos..(pos + length)];
            pos += length;
            return content;
        }

        private static byte[] Tlv(byte tag, params byte[][] contents)
        {
            var content = contents.SelectMany(c => c).ToArray();
            // Short form for under 128 bytes, otherwise 0x82 plus two bytes, so 300 bytes of
            // content get the length 82 01 2C.
            var length = content.Length < 0x80 ? new[] { (byte)content.Length } : new byte[] { 0x82, (byte)(content.Length >> 8), (byte)content.Length };
            return new[] { tag }.Concat(length).Concat(content).ToArray();
        }

        private static byte[] EncodeInteger(long value)
        {
            // On a little-endian machine, reversing BitConverter's bytes puts the most significant
            // first; leading zeros are dropped, and a zero goes back in when nothing is left or
            // the top bit is set, so 0 becomes 00 and 200 becomes 00 C8.
            var bytes = BitConverter.GetBytes(value).Reverse().SkipWhile(b => b == 0).ToList();
            if (bytes.Count == 0 || bytes[0] >= 0x80) bytes.Insert(0, 0);
            return bytes.ToArray();
        }

        private static long DecodeInteger(byte[] value)
        {
            // Starting from -1 when the top bit is set gives the sign extension: FF decodes to -1,
            // 00 FF to 255, and no bytes at all to 0.
            long result = value.Length > 0 && value[0] >= 0x80 ? -1 : 0;
            foreach (var b in value) result = (result << 8) | b;
            return result;
        }

        private static byte[] EncodeOid(string oid)
        {
            var arcs = oid.TrimStart('.').Split('.').Select(uint.Parse).ToArray();
            // The first two arcs share one byte as 40 times the first plus the second, so 1.3
            // becomes 43.
            var bytes = new List<byte> { (byte)(arcs[0] * 40 + arcs[1]) };
            foreach (var arc in arcs.Skip(2))
            {
                var chunk = new Stack<byte>();
                chunk.Push((byte)(arc & 0x7F));
                // Base 128, with the high bit set on every byte but the last; the stack puts the
                // most significant group first, so 300 becomes 0x82 0x2C.
                for (var rest = arc >> 7; rest > 0; rest >>= 7) chunk.Push((byte)(0x80 | (rest & 0x7F)));
                bytes.AddRange(chunk);
            }
            return bytes.ToArray();
        }

        private static string DecodeOid(byte[] value)
        {
            // Reverses the first-byte packing, so 43 gives back 1 and 3.
            var arcs = new List<uint> { (uint)value[0] / 40, (uint)value[0] % 40 };
            uint arc = 0;
            foreach (var b in value.Skip(1))
            {
                // Seven bits at a time build up an arc until a byte without the high bit ends it;
                // the arcs are joined with no leading dot, which is why callers look values up by
                // trimmed OIDs.
                arc = (arc << 7) | (uint)(b & 0x7F);
                if (b < 0x80)
                {
                    arcs.Add(arc);
                    arc = 0;
                }
            }
            return string.Join(".", arcs);
        }
    }
}
