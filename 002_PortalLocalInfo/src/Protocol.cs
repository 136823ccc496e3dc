/*
 * Reads and writes length-prefixed JSON frames over a stream and checks one request shape. Read
 * takes a 4-byte little-endian length and then a body of 1 to 4096 bytes. Parse rejects a body
 * unless it is an object with exactly three distinct keys, schema version 1, the readComputerInfo
 * operation and a GUID request id. Write serializes any value with the same camelCase options and
 * prefixes its length.
 */
using System.Buffers.Binary;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PortalLocalInfo;

public static class Protocol
{
    public static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow
    };

    public sealed record Request(int SchemaVersion, string Operation, string RequestId);

    public static Request Parse(byte[] data)
    {
        using var json = JsonDocument.Parse(data, new JsonDocumentOptions { MaxDepth = 8 });
        // The total count and the distinct count are checked separately, so an object with a
        // repeated key, such as two operation entries, fails here.
        if (json.RootElement.ValueKind != JsonValueKind.Object ||
            json.RootElement.EnumerateObject().Count() != 3 ||
            json.RootElement.EnumerateObject().Select(p => p.Name).Distinct().Count() != 3)
            throw new InvalidDataException("invalid-request");
        var request = JsonSerializer.Deserialize<Request>(data, Json)
            ?? throw new InvalidDataException();
        // The "D" format accepts only 32 hex digits in hyphenated 8-4-4-4-12 groups.
        if (request.SchemaVersion != 1 ||
            request.Operation != "readComputerInfo" ||
            !Guid.TryParseExact(request.RequestId, "D", out _))
            throw new InvalidDataException("invalid-request");
        return request;
    }

    public static async Task<byte[]> Read(Stream stream, CancellationToken token)
    {
        var header = new byte[4];
        await stream.ReadExactlyAsync(header, token);
        var length = BinaryPrimitives.ReadUInt32LittleEndian(header);
        // The length is checked before the buffer is allocated, so a header cannot force a large
        // allocation.
        if (length == 0 || length > 4096) throw new InvalidDataException("frame-size");
        var body = new byte[length];
        await stream.ReadExactlyAsync(body, token);
        return body;
    }

    public static async Task Write(Stream stream, object value, CancellationToken token)
    {
        var data = JsonSerializer.SerializeToUtf8Bytes(value, Json);
        // This check runs before the header is written, so an oversized response sends nothing.
        if (data.Length > 65536) throw new InvalidDataException("response-size");
        var header = new byte[4];
        BinaryPrimitives.WriteUInt32LittleEndian(header, (uint)data.Length);
        await stream.WriteAsync(header, token);
        await stream.WriteAsync(data, token);
        await stream.FlushAsync(token);
    }
}

public sealed record Address(int InterfaceIndex, string Name, string Kind, string Ipv4);
public sealed record Route(int InterfaceIndex, string Prefix, uint RouteMetric, uint InterfaceMetric, string NextHop);
