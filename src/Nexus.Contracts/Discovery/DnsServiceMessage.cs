using System.Buffers.Binary;
using System.Net;
using System.Text;

namespace Nexus.Contracts.Discovery;

/// <summary>
/// The mDNS (DNS-SD) messages of coordinator discovery: a PTR query for the service, and the
/// coordinator's answer with PTR, SRV (worker port), TXT (admin port) and A records.
/// </summary>
public static class DnsServiceMessage
{
    public const string ServiceName = "_nexus-coordinator._tcp.local";
    private const ushort TypeA = 1, TypePtr = 12, TypeTxt = 16, TypeSrv = 33, TypeAny = 255;
    private const ushort ClassInternet = 1, CacheFlush = 0x8000;
    private const uint TimeToLive = 120;

    public static byte[] CreateQuery()
    {
        var message = new List<byte>();
        WriteHeader(message, 0, questions: 1, answers: 0);
        WriteName(message, ServiceName);
        WriteUInt16(message, TypePtr);
        WriteUInt16(message, ClassInternet);
        return message.ToArray();
    }

    public static byte[] CreateResponse(string instanceName, string hostName, ushort workerPort, ushort adminPort, IPAddress address)
    {
        var message = new List<byte>();
        WriteHeader(message, 0x8400, questions: 0, answers: 4);
        WriteRecord(message, ServiceName, TypePtr, ClassInternet, data => WriteName(data, instanceName));
        WriteRecord(message, instanceName, TypeSrv, ClassInternet | CacheFlush, data =>
        {
            WriteUInt16(data, 0);
            WriteUInt16(data, 0);
            WriteUInt16(data, workerPort);
            WriteName(data, hostName);
        });
        WriteRecord(message, instanceName, TypeTxt, ClassInternet | CacheFlush, data =>
        {
            foreach (var entry in new[] { "product=Nexus", $"adminport={adminPort}" })
            {
                data.Add((byte)entry.Length);
                data.AddRange(Encoding.ASCII.GetBytes(entry));
            }
        });
        WriteRecord(message, hostName, TypeA, ClassInternet | CacheFlush, data => data.AddRange(address.MapToIPv4().GetAddressBytes()));
        return message.ToArray();
    }

    /// <summary>
    /// True for a query (not a response) asking for the coordinator service by PTR or ANY.
    /// </summary>
    public static bool IsCoordinatorQuery(ReadOnlySpan<byte> message)
    {
        try
        {
            if (message.Length < 12 || (message[2] & 0x80) != 0)
                return false;
            var offset = 12;
            for (var index = BinaryPrimitives.ReadUInt16BigEndian(message[4..]); index > 0; index--)
            {
                var name = ReadName(message, ref offset);
                var type = BinaryPrimitives.ReadUInt16BigEndian(message[offset..]);
                offset += 4;
                if (string.Equals(name, ServiceName, StringComparison.OrdinalIgnoreCase) && type is TypePtr or TypeAny)
                    return true;
            }
        }
        catch (Exception exception) when (exception is ArgumentOutOfRangeException or IndexOutOfRangeException or FormatException)
        {
        }
        return false;
    }

    /// <summary>
    /// Reads a coordinator answer: the instance from its PTR record, the worker port and host from
    /// the instance's SRV record, and the IPv4 address from the host's A record.
    /// </summary>
    public static bool TryReadResponse(ReadOnlySpan<byte> message, out string instanceName, out IPAddress address, out int workerPort)
    {
        instanceName = string.Empty;
        address = IPAddress.None;
        workerPort = 0;
        try
        {
            if (message.Length < 12 || (message[2] & 0x80) == 0)
                return false;
            var offset = 12;
            for (var index = BinaryPrimitives.ReadUInt16BigEndian(message[4..]); index > 0; index--)
            {
                ReadName(message, ref offset);
                offset += 4;
            }
            var count = BinaryPrimitives.ReadUInt16BigEndian(message[6..]) + BinaryPrimitives.ReadUInt16BigEndian(message[8..]) +
                BinaryPrimitives.ReadUInt16BigEndian(message[10..]);
            string? instance = null;
            var hosts = new Dictionary<string, IPAddress>(StringComparer.OrdinalIgnoreCase);
            var services = new Dictionary<string, (string Host, int Port)>(StringComparer.OrdinalIgnoreCase);
            for (; count > 0; count--)
            {
                var name = ReadName(message, ref offset);
                var type = BinaryPrimitives.ReadUInt16BigEndian(message[offset..]);
                var length = BinaryPrimitives.ReadUInt16BigEndian(message[(offset + 8)..]);
                var start = offset + 10;
                var data = message.Slice(start, length);
                if (type == TypePtr && string.Equals(name, ServiceName, StringComparison.OrdinalIgnoreCase))
                {
                    var target = start;
                    instance ??= ReadName(message, ref target);
                }
                else if (type == TypeSrv && length >= 7)
                {
                    var target = start + 6;
                    services[name] = (ReadName(message, ref target), BinaryPrimitives.ReadUInt16BigEndian(data[4..]));
                }
                else if (type == TypeA && length == 4)
                    hosts[name] = new IPAddress(data);
                offset = start + length;
            }
            if (instance is null || !services.TryGetValue(instance, out var service))
                return false;
            if (!hosts.TryGetValue(service.Host, out var found) || service.Port is < 1 or > 65535)
                return false;
            instanceName = instance;
            address = found;
            workerPort = service.Port;
            return true;
        }
        catch (Exception exception) when (exception is ArgumentOutOfRangeException or IndexOutOfRangeException or FormatException)
        {
            return false;
        }
    }

    private static void WriteHeader(List<byte> message, ushort flags, ushort questions, ushort answers)
    {
        WriteUInt16(message, 0);
        WriteUInt16(message, flags);
        WriteUInt16(message, questions);
        WriteUInt16(message, answers);
        WriteUInt16(message, 0);
        WriteUInt16(message, 0);
    }

    private static void WriteRecord(List<byte> message, string name, ushort type, ushort recordClass, Action<List<byte>> writeData)
    {
        WriteName(message, name);
        WriteUInt16(message, type);
        WriteUInt16(message, recordClass);
        WriteUInt16(message, (ushort)(TimeToLive >> 16));
        WriteUInt16(message, (ushort)TimeToLive);
        var data = new List<byte>();
        writeData(data);
        WriteUInt16(message, (ushort)data.Count);
        message.AddRange(data);
    }

    private static void WriteName(List<byte> message, string name)
    {
        foreach (var label in name.TrimEnd('.').Split('.'))
        {
            // A label holds at most 63 bytes; a longer (non-ASCII) machine name is cut there.
            var bytes = Encoding.UTF8.GetBytes(label).Take(63).ToArray();
            if (bytes.Length == 0)
                throw new ArgumentException($"'{name}' is not a valid DNS name.", nameof(name));
            message.Add((byte)bytes.Length);
            message.AddRange(bytes);
        }
        message.Add(0);
    }

    private static void WriteUInt16(List<byte> message, ushort value)
    {
        message.Add((byte)(value >> 8));
        message.Add((byte)value);
    }

    /// <summary>
    /// Reads a possibly compressed name and moves offset past it in the message.
    /// </summary>
    private static string ReadName(ReadOnlySpan<byte> message, ref int offset)
    {
        var labels = new List<string>();
        var position = offset;
        var jumped = false;
        for (var jumps = 0; ; )
        {
            var length = message[position];
            if (length == 0)
            {
                position++;
                break;
            }
            if ((length & 0xC0) == 0xC0)
            {
                if (++jumps > 16)
                    throw new FormatException("DNS name pointers loop.");
                if (!jumped)
                    offset = position + 2;
                jumped = true;
                position = ((length & 0x3F) << 8) | message[position + 1];
                continue;
            }
            labels.Add(Encoding.UTF8.GetString(message.Slice(position + 1, length)));
            position += length + 1;
        }
        if (!jumped)
            offset = position;
        return string.Join('.', labels);
    }
}
