/*
 * Runs LogProcessor with the collector's address and port, a tenant id, a UDP flag and its own
 * listen port, feeds it syslog over UDP and TCP, and checks what the collector receives. With the
 * flag set to false, forwarding goes over TLS instead.
 */
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace Processors.Tests;

public class LogProcessorTests
{
    [Fact]
    public void PlainSyslogOverUdpAndTcpIsRelayedOverUdp()
    {
        using var h = new Harness().WithCollector();
        int listen = Harness.FreePort();
        h.Start("LogProcessor", "127.0.0.1", h.CollectorPort.ToString(), "ten1", "true", listen.ToString());
        // A datagram sent before the program logs that it is listening would be lost.
        Harness.WaitFor(() => h.Log().Contains($"Listening for Logs on TCP port {listen}"));

        using (var udp = new UdpClient())
            udp.Send(Encoding.UTF8.GetBytes("<13>plain datagram"), "127.0.0.1", listen);
        // Plain messages are forwarded unchanged behind the sender's address and the tenant,
        // joined by " -- ".
        Assert.Equal("127.0.0.1 -- ten1 -- <13>plain datagram", h.Next(_ => true));

        using (var tcp = new TcpClient("127.0.0.1", listen))
            tcp.GetStream().Write(Encoding.UTF8.GetBytes("line one\n\nline two\n"));
        // The stream is split at newlines, and the empty line between the two messages yields
        // nothing, so the next two lines are the two messages.
        Assert.Equal("127.0.0.1 -- ten1 -- line one", h.Next(_ => true));
        Assert.Equal("127.0.0.1 -- ten1 -- line two", h.Next(_ => true));
    }

    [Fact]
    public void WindowsEventBehindSyslogHeaderIsNormalizedOverTls()
    {
        using var h = new Harness().WithCollector();
        int listen = Harness.FreePort();
        h.Start("LogProcessor", "127.0.0.1", h.CollectorPort.ToString(), "ten2", "false", listen.ToString());
        Harness.WaitFor(() => h.Log().Contains("Connection to remote TLS server established."));

        // Expected mapping: SourceName becomes Provider, EventTime becomes TimeCreated,
        // RecordNumber becomes EventRecordID and Hostname becomes Computer. Other fields go into
        // Data as strings, so LogonType 3 becomes "3".
        var evt = """<14>Dec 13 10:00:00 pc1 {"SourceName":"Microsoft-Windows-Security-Auditing","EventID":"4624","Hostname":"pc1","RecordNumber":"77","EventTime":"2026-12-13 10:00:00","Message":"An account logged on.","Severity":"INFO","TargetUserName":"bob","LogonType":3}""";
        using (var udp = new UdpClient())
            udp.Send(Encoding.UTF8.GetBytes(evt), "127.0.0.1", listen);

        // Filters on the event's first key so that any other lines reaching the collector are
        // skipped.
        var root = JsonDocument.Parse(h.Next(l => l.StartsWith("{\"EventID\""))).RootElement;
        Assert.Equal("4624", root.GetProperty("EventID").GetString());
        Assert.Equal("Microsoft-Windows-Security-Auditing", root.GetProperty("Provider").GetString());
        Assert.Equal("2026-12-13 10:00:00", root.GetProperty("TimeCreated").GetString());
        Assert.Equal("77", root.GetProperty("EventRecordID").GetString());
        Assert.Equal("pc1", root.GetProperty("Computer").GetString());
        Assert.Equal("An account logged on.", root.GetProperty("Message").GetString());
        Assert.Equal("""{"TargetUserName":"bob","LogonType":"3"}""", root.GetProperty("Data").GetRawText());
        Assert.Equal("ten2", root.GetProperty("tid").GetString());

        // Event collectors usually write EventID and RecordNumber as JSON numbers.
        using (var udp = new UdpClient())
            udp.Send(Encoding.UTF8.GetBytes("""{"SourceModuleType":"im_msvistalog","EventID":4625,"RecordNumber":78}"""), "127.0.0.1", listen);
        // This datagram has no syslog header, yet its numeric EventID and RecordNumber still come
        // out as strings.
        root = JsonDocument.Parse(h.Next(l => l.StartsWith("{\"EventID\""))).RootElement;
        Assert.Equal("4625", root.GetProperty("EventID").GetString());
        Assert.Equal("78", root.GetProperty("EventRecordID").GetString());
    }

    [Fact]
    public void InvalidListenPortEndsTheProgram()
    {
        using var h = new Harness();
        // 70000 is above the largest port number, 65535. No collector is started because the
        // program is expected to end first.
        var run = h.Start("LogProcessor", "127.0.0.1", "6514", "ten", "true", "70000");
        Assert.True(run.Process.WaitForExit(Harness.Wait));
        Assert.Contains("Invalid listen port.", h.Log());
    }
}
