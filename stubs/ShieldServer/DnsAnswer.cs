// Builds DNS answers from the seed's hosts map: an A record for a known name, no records for
// another type of a known name, NXDOMAIN otherwise, always with the query's ID and question.
using System.Buffers.Binary;
using System.Net;
using System.Text;

namespace ShieldServer;

public static class DnsAnswer
{
    private const ushort TypeA = 1;

    /// <summary>The answer to a wire-format query, or null when it is not one.</summary>
    public static byte[]? For(byte[] query, IReadOnlyDictionary<string, string> hosts)
    {
        if (query.Length < 12 || BinaryPrimitives.ReadUInt16BigEndian(query.AsSpan(4)) < 1) return null;
        var labels = new List<string>();
        var pos = 12;
        while (pos < query.Length && query[pos] != 0)
        {
            int len = query[pos++];
            if (len > 63 || pos + len > query.Length) return null;
            labels.Add(Encoding.ASCII.GetString(query, pos, len));
            pos += len;
        }
        // The terminator, then QTYPE and QCLASS.
        if (pos + 5 > query.Length) return null;
        var questionEnd = pos + 5;
        var type = BinaryPrimitives.ReadUInt16BigEndian(query.AsSpan(pos + 1));
        var name = string.Join('.', labels);
        var address = hosts.FirstOrDefault(h => string.Equals(h.Key, name, StringComparison.OrdinalIgnoreCase)).Value;
        var known = address is not null;
        var withRecord = known && type == TypeA && IPAddress.TryParse(address, out var ip) && ip.GetAddressBytes().Length == 4;

        var answer = new List<byte>(query.AsSpan(0, questionEnd).ToArray());
        // QR, the query's RD, RA; RCODE 3 (NXDOMAIN) for an unknown name.
        answer[2] = (byte)(0x80 | (query[2] & 0x01));
        answer[3] = (byte)(0x80 | (known ? 0 : 3));
        answer[4] = 0; answer[5] = 1;
        answer[6] = 0; answer[7] = (byte)(withRecord ? 1 : 0);
        for (var i = 8; i < 12; i++) answer[i] = 0;
        if (withRecord)
        {
            // Name as a pointer to the question, type A, class IN, TTL 60, four bytes of address.
            answer.AddRange([0xC0, 0x0C, 0, 1, 0, 1, 0, 0, 0, 60, 0, 4]);
            answer.AddRange(IPAddress.Parse(address!).GetAddressBytes());
        }
        return [.. answer];
    }
}
