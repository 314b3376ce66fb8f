/*
 * Builds NetFlow v5 and v9 packets byte by byte, sends them over UDP to NetFlowProcessor and
 * checks the JSON arrays the collector receives, each behind the exporter's address. The v9 tests
 * cover storing a template and decoding later data with it, keeping templates on disk across a
 * restart, keeping templates apart per exporter, and surviving malformed flowsets. The last test
 * calls the private eviction code in-process through reflection.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.Json;
using NetFlowProcessor;

namespace Processors.Tests;

public class NetFlowProcessorTests
{
    /// <summary>
    /// Writes each value big-endian in exactly Size bytes, keeping only its low bytes: (9, 2) gives
    /// 00 09 and (300, 4) gives 00 00 01 2C.
    /// </summary>
    private static byte[] Be(params (long Value, int Size)[] fields)
    {
        var bytes = new List<byte>();
        foreach (var (value, size) in fields)
            for (int i = size - 1; i >= 0; i--) bytes.Add((byte)(value >> (8 * i)));
        return bytes.ToArray();
    }

    private static long Ip(string a) => BinaryPrimitives.ReadUInt32BigEndian(IPAddress.Parse(a).GetAddressBytes());

    private static readonly long Now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    /// <summary>
    /// Builds one 48-byte v5 record: 10 packets, 1000 bytes, first and last seen at uptime 5000 ms
    /// and 9000 ms, TCP flags 0x18 and protocol 6.
    /// </summary>
    private static byte[] V5Record(string src, string dst, int srcPort, int dstPort) => Be(
        (Ip(src), 4), (Ip(dst), 4), (Ip("10.0.0.254"), 4), (1, 2), (2, 2), (10, 4), (1000, 4), (5000, 4), (9000, 4),
        (srcPort, 2), (dstPort, 2), (0, 1), (0x18, 1), (6, 1), (0, 1), (65000, 2), (65001, 2), (24, 1), (16, 1), (0, 2));

    /// <summary>
    /// Builds a 20-byte v9 header with uptime 10000 ms, export time Now, sequence 1 and source id
    /// 7. The count is the number of records across all flowsets in the packet.
    /// </summary>
    private static byte[] V9Header(int count) => Be((9, 2), (count, 2), (10000, 4), (Now, 4), (1, 4), (7, 4));

    // Template 256: ipv4_src_addr, ipv4_dst_addr, l4_src_port, l4_dst_port, in_bytes.
    private static readonly byte[] TemplateFlowSet = Be((0, 2), (28, 2), (256, 2), (5, 2), (8, 2), (4, 2), (12, 2), (4, 2), (7, 2), (2, 2), (11, 2), (2, 2), (1, 2), (4, 2));

    /// <summary>
    /// Length 36 is the 4-byte flowset header plus two 16-byte records laid out as template 256
    /// describes.
    /// </summary>
    private static byte[] DataFlowSet(int templateId) => Be((templateId, 2), (36, 2),
        (Ip("192.0.2.1"), 4), (Ip("192.0.2.2"), 4), (1111, 2), (53, 2), (300, 4),
        (Ip("192.0.2.3"), 4), (Ip("192.0.2.4"), 4), (2222, 2), (22, 2), (400, 4));

    /// <summary>
    /// v9 values arrive as strings, unlike the numbers the v5 test reads.
    /// </summary>
    private const string V9Records = """[{"ipv4_src_addr":"192.0.2.1","ipv4_dst_addr":"192.0.2.2","l4_src_port":"1111","l4_dst_port":"53","in_bytes":"300","tid":"ten"},{"ipv4_src_addr":"192.0.2.3","ipv4_dst_addr":"192.0.2.4","l4_src_port":"2222","l4_dst_port":"22","in_bytes":"400","tid":"ten"}]""";

    private static (System.Diagnostics.Process Process, int Port) StartNetFlow(Harness h, string useUDP)
    {
        int listen = Harness.FreePort();
        var run = h.Start("NetFlowProcessor", "127.0.0.1", h.CollectorPort.ToString(), "ten", useUDP, listen.ToString());
        Harness.WaitFor(() => h.Log().Contains($"Listening for NetFlow datagrams on UDP port {listen}"));
        return (run.Process, listen);
    }

    private static void Send(int port, params byte[][] parts) => SendFrom("127.0.0.1", port, parts);

    private static void SendFrom(string exporter, int port, params byte[][] parts)
    {
        using var udp = new UdpClient(new IPEndPoint(IPAddress.Parse(exporter), 0));
        udp.Send(parts.SelectMany(p => p).ToArray(), "127.0.0.1", port);
    }

    [Fact]
    public void V5RecordsArriveDecodedOverUdp()
    {
        using var h = new Harness().WithCollector();
        int listen = StartNetFlow(h, "true").Port;
        Send(listen, Be((5, 2), (2, 2), (10000, 4), (Now, 4), (0, 4), (1, 4), (0, 1), (0, 1), (0, 2)),
            V5Record("10.0.0.1", "10.0.0.2", 1234, 80), V5Record("10.0.0.3", "10.0.0.4", 5555, 443));

        var line = h.Next(_ => true);
        Assert.StartsWith("127.0.0.1 -- [", line);
        var records = JsonDocument.Parse(line["127.0.0.1 -- ".Length..]).RootElement;
        Assert.Equal(2, records.GetArrayLength());
        var first = records[0];
        Assert.Equal("10.0.0.1", first.GetProperty("ipv4_src_addr").GetString());
        Assert.Equal("10.0.0.2", first.GetProperty("ipv4_dst_addr").GetString());
        Assert.Equal(1234, first.GetProperty("l4_src_port").GetInt32());
        Assert.Equal(1000, first.GetProperty("in_bytes").GetInt32());
        Assert.Equal(6, first.GetProperty("proto").GetInt32());
        var exported = DateTimeOffset.FromUnixTimeSeconds(Now).UtcDateTime;
        // Switch times are the export time minus the gap between the header uptime and the
        // record's time: (10000 - 5000) ms gives 5 s earlier, and (10000 - 9000) ms gives 1 s
        // earlier.
        Assert.Equal(exported.AddSeconds(-5), first.GetProperty("first_switched").GetDateTime());
        Assert.Equal(exported.AddSeconds(-1), first.GetProperty("last_switched").GetDateTime());
        Assert.Equal("ten", first.GetProperty("tid").GetString());
        Assert.Equal(443, records[1].GetProperty("l4_dst_port").GetInt32());
    }

    [Fact]
    public void V9TemplateAndDataArriveDecodedOverTls()
    {
        using var h = new Harness().WithCollector();
        int listen = StartNetFlow(h, "false").Port;
        Harness.WaitFor(() => h.Log().Contains("Connection to remote TLS server established."));
        // Count 3 is the template record plus the two data records.
        Send(listen, V9Header(3), TemplateFlowSet, DataFlowSet(256));

        Assert.Equal("127.0.0.1 -- " + V9Records, h.Next(l => l.StartsWith("127.0.0.1 -- ")));
        Assert.Contains("Stored Template: ID 256, Field Count 5", h.Log());
    }

    [Fact]
    public void StoredTemplateDecodesDataAfterRestartAndUnknownTemplateIsDropped()
    {
        using var h = new Harness().WithCollector();
        var (first, listen) = StartNetFlow(h, "true");
        Send(listen, V9Header(1), TemplateFlowSet);
        // The file's existence shows the template was saved before the process is killed.
        Harness.WaitFor(() => File.Exists(Path.Combine(h.Dir, "SCollector", "netflow_templates.json")));
        first.Kill();
        first.WaitForExit();

        listen = StartNetFlow(h, "true").Port;
        Harness.WaitFor(() => h.Log().Contains("Loaded 1 NetFlow templates from disk."));
        // Data under template 300 has no matching template and is dropped, so the next line the
        // collector gets must be the decoded data for 256.
        Send(listen, V9Header(2), DataFlowSet(300));
        Harness.WaitFor(() => h.Log().Contains("No template found for NetFlow templateId 300"));
        Send(listen, V9Header(2), DataFlowSet(256));
        Assert.Equal("127.0.0.1 -- " + V9Records, h.Next(_ => true));
    }

    [Fact]
    public void EachExporterKeepsItsOwnTemplateUnderTheSameId()
    {
        using var h = new Harness().WithCollector();
        int listen = StartNetFlow(h, "true").Port;
        Send(listen, V9Header(1), TemplateFlowSet);
        // The second exporter's template 256 holds in_bytes and in_pkts.
        SendFrom("127.0.0.2", listen, V9Header(2), Be((0, 2), (16, 2), (256, 2), (2, 2), (1, 2), (4, 2), (2, 2), (4, 2)), Be((256, 2), (12, 2), (500, 4), (5, 4)));
        Assert.Equal("127.0.0.2 -- [{\"in_bytes\":\"500\",\"in_pkts\":\"5\",\"tid\":\"ten\"}]", h.Next(_ => true));
        Send(listen, V9Header(2), DataFlowSet(256));
        Assert.Equal("127.0.0.1 -- " + V9Records, h.Next(_ => true));
    }

    [Fact]
    public void FlowSetShorterThanItsHeaderAndTemplateWithNoFieldsDoNotStopTheCollector()
    {
        using var h = new Harness().WithCollector();
        int listen = StartNetFlow(h, "true").Port;
        // Sends a flowset whose length of 0 is smaller than its own header.
        Send(listen, V9Header(1), Be((300, 2), (0, 2)));
        // Sends template 257 with no fields, then eight bytes of data for it.
        Send(listen, V9Header(2), Be((0, 2), (8, 2), (257, 2), (0, 2)), Be((257, 2), (12, 2), (0, 8)));
        Send(listen, V9Header(3), TemplateFlowSet, DataFlowSet(256));
        Assert.Equal("127.0.0.1 -- " + V9Records, h.Next(_ => true));
    }

    [Fact]
    public void ExpiredTemplatesAreEvictedFromMemoryAndDisk()
    {
        using var h = new Harness();
        // The eviction code runs inside this test process, so ProgramW6432 is set here to make the
        // templates file go to the harness folder.
        Environment.SetEnvironmentVariable("ProgramW6432", h.Dir);
        var type = typeof(FieldDefinition).Assembly.GetType("NetFlowProcessor.NetflowProcessor")!;
        var templates = (ConcurrentDictionary<string, (List<FieldDefinition> Fields, DateTime LearnedAt)>)
            type.GetField("Templates", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
        var fields = new List<FieldDefinition> { new() { Type = 8, Length = 4 } };
        // Keys take the form exporter/source id/template id. One entry is 11 minutes old and the
        // other is fresh, and only the old one is expected to be removed.
        templates["127.0.0.1/7/300"] = (fields, DateTime.UtcNow - TimeSpan.FromMinutes(11));
        templates["127.0.0.1/7/301"] = (fields, DateTime.UtcNow);

        type.GetMethod("EvictExpiredTemplates", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, null);

        Assert.Equal(new[] { "127.0.0.1/7/301" }, templates.Keys);
        // The file is rewritten with the remaining templates only, without their learned times.
        Assert.Equal("""{"127.0.0.1/7/301":[{"Type":8,"Length":4}]}""", File.ReadAllText(Path.Combine(h.Dir, "SCollector", "netflow_templates.json")));
    }
}
