/*
 * Sends a reply through ElevationRelay.Send over a named pipe. It then checks that ValidateReply
 * accepts the reply only for the nonce, SID and process id it was sent for, and only for the
 * current protocol.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using PortalSetup;
using Xunit;

public class RelayTests
{
    [Fact]
    public void SentReplyPassesValidationAndOnlyForItsOwnLaunch()
    {
        // The nonce is 32 hex digits, and Send rejects other forms before connecting.
        string nonce = Guid.NewGuid().ToString("N"), sid = "S-1-5-21-1-2-3-1001";
        int pid = Process.GetCurrentProcess().Id;
        RelayReply got = null;
        // A plain pipe stands in for Server, whose ACL and client-PID check need Windows.
        using (var server = new NamedPipeServerStream("SelravanLocalInfo-" + nonce))
        {
            // Reads a four-byte length, then that many bytes of UTF-8 JSON. It validates the reply
            // and answers with one Int32.
            var receive = Task.Run(() =>
            {
                server.WaitForConnection();
                var reader = new BinaryReader(server);
                got = new JavaScriptSerializer().Deserialize<RelayReply>(Encoding.UTF8.GetString(reader.ReadBytes(reader.ReadInt32())));
                ElevationRelay.ValidateReply(got, nonce, sid, pid);
                new BinaryWriter(server).Write(0x4C49);
            });
            // Only Title, Summary and MsiStarted are set here. Validation passing shows that Send
            // fills in the nonce, SID and process id itself.
            ElevationRelay.Send(nonce, sid, new RelayReply { Title = "安裝完成", Summary = "完成", MsiStarted = true });
            receive.Wait();
        }
        Assert.Equal(("安裝完成", true), (got.Title, got.MsiStarted));
        Assert.Throws<InvalidDataException>(() => ElevationRelay.ValidateReply(got, Guid.NewGuid().ToString("N"), sid, pid));
        Assert.Throws<InvalidDataException>(() => ElevationRelay.ValidateReply(got, nonce, "S-1-5-21-1-2-3-1002", pid));
        Assert.Throws<InvalidDataException>(() => ElevationRelay.ValidateReply(got, nonce, sid, pid + 1));
        // Protocol 2 is rejected even when everything else matches.
        got.Protocol = 2;
        Assert.Throws<InvalidDataException>(() => ElevationRelay.ValidateReply(got, nonce, sid, pid));
        Assert.Throws<ArgumentException>(() => ElevationRelay.Send("not-a-nonce", sid, new RelayReply()));
    }
}
