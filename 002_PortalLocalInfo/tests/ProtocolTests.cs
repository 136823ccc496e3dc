/*
 * Checks Protocol's framing, where each message is a four-byte little-endian length followed by
 * that many UTF-8 JSON bytes. The tests build frames by hand and round-trip a request and a reply
 * through Read, Parse and Write. They also probe the frame length limits, the strict request
 * schema and the reply size cap.
 */
using System.Buffers.Binary;
using System.Text;
using System.Text.Json;
using PortalLocalInfo;
using Xunit;

public class ProtocolTests
{
    /// <summary>
    /// The optional length lets a header claim a size that differs from the body, such as 3 over
    /// two bytes, to test short and out-of-range frames. The stream is rewound so Read starts at
    /// the header.
    /// </summary>
    static MemoryStream Frame(byte[] body, uint? length = null)
    {
        var s = new MemoryStream();
        var header = new byte[4];
        BinaryPrimitives.WriteUInt32LittleEndian(header, length ?? (uint)body.Length);
        s.Write(header); s.Write(body); s.Position = 0;
        return s;
    }

    static byte[] Utf8(string s) => Encoding.UTF8.GetBytes(s);

    [Fact]
    public async Task OneFramedRequestGetsOneFramedReply()
    {
        var id = Guid.NewGuid().ToString("D");
        var request = Protocol.Parse(await Protocol.Read(Frame(Utf8($"{{\"schemaVersion\":1,\"operation\":\"readComputerInfo\",\"requestId\":\"{id}\"}}")), default));
        var reply = new MemoryStream();
        await Protocol.Write(reply, new { schemaVersion = 1, requestId = request.RequestId, state = "ready" }, default);
        reply.Position = 0;
        var json = JsonDocument.Parse(await Protocol.Read(reply, default)).RootElement;
        Assert.Equal(id, json.GetProperty("requestId").GetString());
        // Read leaving the position at the end shows that Write produced exactly one frame with no
        // trailing bytes.
        Assert.Equal(reply.Length, reply.Position);
    }

    [Fact]
    public async Task FrameLengthMustBeOneTo4096()
    {
        // Zero and 4097 are refused and 4096 is the largest accepted body. A header promising 3
        // bytes over a 2-byte body ends in EndOfStreamException rather than InvalidDataException.
        await Assert.ThrowsAsync<InvalidDataException>(() => Protocol.Read(Frame([], 0), default));
        await Assert.ThrowsAsync<InvalidDataException>(() => Protocol.Read(Frame(new byte[4097]), default));
        Assert.Equal(4096, (await Protocol.Read(Frame(new byte[4096]), default)).Length);
        await Assert.ThrowsAsync<EndOfStreamException>(() => Protocol.Read(Frame([1, 2], 3), default));
    }

    /// <summary>
    /// Each case breaks one rule: a repeated key with no requestId, an unknown property, a missing
    /// requestId, another operation, schemaVersion 2, a braced GUID, and a null requestId.
    /// </summary>
    [Theory]
    [InlineData("{\"schemaVersion\":1,\"operation\":\"readComputerInfo\",\"operation\":\"readComputerInfo\"}")]
    [InlineData("{\"schemaVersion\":1,\"operation\":\"readComputerInfo\",\"requestId\":\"8d7c2f9e-5a41-4d0b-9b0e-3f1a2c4d5e6f\",\"extra\":1}")]
    [InlineData("{\"schemaVersion\":1,\"operation\":\"readComputerInfo\",\"extra\":\"8d7c2f9e-5a41-4d0b-9b0e-3f1a2c4d5e6f\"}")]
    [InlineData("{\"schemaVersion\":1,\"operation\":\"writeComputerInfo\",\"requestId\":\"8d7c2f9e-5a41-4d0b-9b0e-3f1a2c4d5e6f\"}")]
    [InlineData("{\"schemaVersion\":2,\"operation\":\"readComputerInfo\",\"requestId\":\"8d7c2f9e-5a41-4d0b-9b0e-3f1a2c4d5e6f\"}")]
    [InlineData("{\"schemaVersion\":1,\"operation\":\"readComputerInfo\",\"requestId\":\"{8d7c2f9e-5a41-4d0b-9b0e-3f1a2c4d5e6f}\"}")]
    [InlineData("{\"schemaVersion\":1,\"operation\":\"readComputerInfo\",\"requestId\":null}")]
    public void BadRequestsAreRefused(string json)
    {
        Assert.ThrowsAny<Exception>(() => Protocol.Parse(Utf8(json)));
    }

    [Fact]
    public async Task ReplyOver64KiBWritesNothing()
    {
        var s = new MemoryStream();
        // 65536 characters already pass 64 KiB once serialized. The still-empty stream shows the
        // size is checked before anything is written.
        await Assert.ThrowsAsync<InvalidDataException>(() => Protocol.Write(s, new { data = new string('x', 65536) }, default));
        Assert.Equal(0, s.Length);
    }
}
