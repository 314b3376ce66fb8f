/*
 * Receives NetFlow v5 and v9 export datagrams on a UDP port and decodes each flow record into a
 * name-to-value dictionary. It forwards the records as single-line JSON arrays of up to 100
 * records to a remote collector, over either TLS on TCP or plain UDP. Main parses the arguments,
 * loads the persisted v9 templates and starts a background write loop, then receives datagrams
 * until cancelled. Parsing and sending are joined only by a bounded in-memory queue that the write
 * loop drains. Learned v9 templates live in a shared concurrent dictionary, are written to disk
 * whenever one is added, changed or evicted, and expire after ten minutes. Only in TLS mode, a
 * timer restarts a stopped write loop, reconnects and queues heartbeats every 15 seconds.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Runtime.Versioning;

namespace NetFlowProcessor
{
    /// <summary>
    /// Marked Windows-only; the template store path below is built from the %ProgramW6432%
    /// environment variable.
    /// </summary>
    [SupportedOSPlatform("windows")]
    class NetflowProcessor
    {
        /// <summary>
        /// Default listen port, replaced by the fifth argument when that argument is given and
        /// valid.
        /// </summary>
        public static int ListenPort = 9995;

        /// <summary>
        /// Copied into every emitted record under the "tid" key; replaced by the third argument
        /// when it is non-empty.
        /// </summary>
        public static string TenantID = "tenant-id";
        /// <summary>
        /// Kept as a string and compared only against "True" and "true"; any other value, such as
        /// "TRUE" or "1", selects TLS over TCP.
        /// </summary>
        public static string useUDP = "false";

        // Template IDs are only unique per exporter and source ID, so the key is "exporterIP/sourceID/templateID".
        private static ConcurrentDictionary<string, (List<FieldDefinition> Fields, DateTime LearnedAt)> Templates = new ConcurrentDictionary<string, (List<FieldDefinition> Fields, DateTime LearnedAt)>();
        /// <summary>
        /// Keyed by template ID alone. It holds when LogNoTemplate last logged a missing template,
        /// so that message repeats at most once a minute per ID.
        /// </summary>
        private static ConcurrentDictionary<int, DateTime> lastTemplateLogTime = new ConcurrentDictionary<int, DateTime>();
        /// <summary>
        /// Checked only in EvictExpiredTemplates, which runs once every 1000 received datagrams, so
        /// under light traffic an expired template can stay in use well past ten minutes.
        /// </summary>
        private static readonly TimeSpan TemplateTTL = TimeSpan.FromMinutes(10);
        /// <summary>
        /// Each entry is one complete, newline-terminated message: flow batches from OutputJson and
        /// heartbeats from the health timer. The write loop is the only consumer.
        /// </summary>
        private static ConcurrentQueue<string> messageQueue = new ConcurrentQueue<string>();
        /// <summary>
        /// Replaced by StartWriteLoop and set to null by StopWriteLoop.
        /// </summary>
        private static CancellationTokenSource? writeLoopCts;
        private static Task? writeLoopTask;

        /// <summary>
        /// Volatile because EstablishConnection, the write loop and the health timer write and read
        /// it from different threads.
        /// </summary>
        private static volatile bool isConnected = false;
        /// <summary>
        /// Created only in TLS mode and disposed by StopConnectionHealthTimer after the receive
        /// loop ends.
        /// </summary>
        private static System.Threading.Timer? connectionHealthTimer;
        private static readonly TimeSpan healthCheckInterval = TimeSpan.FromSeconds(15);

        /// <summary>
        /// Both are replaced by EstablishConnection under connectionLock and nulled by
        /// StopWriteLoop; writes to the stream are made under streamLock.
        /// </summary>
        private static SslStream? sslStream;
        private static TcpClient? tcpClient;
        /// <summary>
        /// Default destination, replaced by the first two arguments when at least two are given.
        /// </summary>
        private static string remoteServerIP = "192.168.9.40";
        private static int remoteServerPort = 9996;
        /// <summary>
        /// streamLock serializes writes to sslStream; connectionLock keeps concurrent callers from
        /// building two connections at the same time.
        /// </summary>
        private static readonly object streamLock = new object();
        private static readonly object connectionLock = new object();
        /// <summary>
        /// The file stores only each template's field list, keyed the same way as Templates;
        /// LearnedAt is not persisted.
        /// </summary>
        private static readonly string TemplateStorePath = Path.Combine(
            Environment.ExpandEnvironmentVariables("%ProgramW6432%"),
            "SCollector", "netflow_templates.json");

        /// <summary>
        /// Cancelled by the Ctrl+C and process-exit handlers; the receive loop checks it only
        /// between receives.
        /// </summary>
        static CancellationTokenSource? mainLoopCts;



        /// <summary>
        /// Positional arguments are remote IP, remote port, tenant ID, transport flag and listen
        /// port. None of them is read unless at least two are given, and an invalid port logs and
        /// returns before any socket is opened.
        /// </summary>
        static void Main(string[] args)
        {
            mainLoopCts = new CancellationTokenSource();
            var token = mainLoopCts.Token;

            if (args.Length >= 2)
            {
                remoteServerIP = args[0];
                // Accepts only 1 to 65535; a non-numeric value fails TryParse and also ends the
                // program.
                if (!int.TryParse(args[1], out remoteServerPort) || remoteServerPort < 1 || remoteServerPort > 65535)
                {
                    Logger.Log("Invalid remote server port.");
                    return;
                }
                // An empty third argument keeps the default tenant ID.
                if (args.Length > 2 && !String.IsNullOrEmpty(args[2]))
                {
                    TenantID = args[2];
                }

                if (args.Length > 3)
                {
                    useUDP = args[3];
                }

                // The listen port is validated only when a fifth argument is present; otherwise
                // 9995 stays.
                if (args.Length > 4 && (!int.TryParse(args[4], out ListenPort) || ListenPort < 1 || ListenPort > 65535))
                {
                    Logger.Log("Invalid listen port.");
                    return;
                }
            }




            // NetFlow collector listens on UDP port
            // Handle keyboard interrupt (Ctrl+C)
            Console.CancelKeyPress += (sender, e) =>
            {
                Logger.Log("Keyboard interrupt received. Exiting...");
                // Environment.Exit(0) ends the process even though e.Cancel is set. Exit also
                // raises ProcessExit, so StopWriteLoop may run twice; the second call finds its
                // fields nulled and does nothing.
                StopWriteLoop();
                mainLoopCts?.Cancel();
                e.Cancel = true;
                Environment.Exit(0);
            };

            // Handle process exit (SIGTERM/SIGINT on Windows)
            AppDomain.CurrentDomain.ProcessExit += (sender, e) =>
            {
                // Stops the sender before the process ends; messages still in the queue at this
                // point are not sent.
                Logger.Log("Process exit signal received. Exiting gracefully...");
                StopWriteLoop();
                mainLoopCts?.Cancel();
            };

            // Binds the listen port on all local addresses; if the port is already in use the
            // constructor throws and Main ends.
            UdpClient udpClient = new UdpClient(ListenPort);
            // 65535 bytes holds any UDP datagram in one receive. The buffer is reused on every
            // iteration, which is why each datagram is copied out before parsing.
            byte[] buffer = new byte[65535];
            // ReceiveMessageFrom overwrites this with the sender's address on every call.
            EndPoint remoteEp = new IPEndPoint(IPAddress.Any, 0);

            // Get the underlying socket and enable packet information for ReceiveMessageFrom
            var socket = udpClient.Client;
            // ReceiveMessageFrom needs PacketInformation enabled on the socket to return the
            // IPPacketInformation it fills.
            socket.SetSocketOption(SocketOptionLevel.IP,
                                    SocketOptionName.PacketInformation,
                                    true);

            Logger.Log($"Listening for NetFlow datagrams on UDP port {ListenPort}...");

            // In UDP mode no timer is created, so no heartbeats are queued and nothing restarts
            // the write loop.
            if (useUDP != "True" && useUDP != "true")
            {

                // Start health check timer
                connectionHealthTimer = new System.Threading.Timer(
                    CheckConnectionHealth,
                    null,
                    healthCheckInterval,
                    healthCheckInterval);

            }

            // Loading before the loops start lets v9 data from exporters whose templates were
            // learned before a restart decode at once, instead of waiting for the next template
            // announcement.
            LoadTemplatesFromDisk();
            // In TLS mode the write loop opens the connection itself on its first iteration.
            StartWriteLoop();

            int evictionCounter = 0;
            // Counts consecutive receive failures. The first 10 are logged, the 11th logs a
            // suppression notice, and later ones are silent until a successful receive resets the
            // count.
            int receiveErrorCount = 0;

            while (!token.IsCancellationRequested)
            {
                try
                {
                    SocketFlags socketFlags = SocketFlags.None;
                    IPPacketInformation ipInfo;

                    // Blocks until a datagram arrives and returns its length.
                    int bytesReceived = socket.ReceiveMessageFrom(
                        buffer, 0, buffer.Length,
                        ref socketFlags, ref remoteEp, out ipInfo);

                    // The sender's address becomes part of each v9 template key and the prefix of
                    // each outgoing message.
                    string clientIP = ((IPEndPoint)remoteEp).Address.ToString();

                    // The exact-size copy makes the parser's stream Length equal the datagram
                    // length; the v9 FlowSet loop stops on that length.
                    byte[] data = new byte[bytesReceived];
                    Array.Copy(buffer, data, bytesReceived);

                    ProcessNetFlowPacket(data, clientIP);
                    // Pauses about a millisecond after each datagram, which limits how many
                    // datagrams per second this loop can take.
                    Thread.Sleep(1); // Prevent CPU pegging

                    // Periodically evict expired templates (every 1000 packets)
                    evictionCounter++;
                    // With the counter reset here, eviction runs on every 1000th datagram: 1000,
                    // 2000 and so on.
                    if (evictionCounter % 1000 == 0)
                    {
                        EvictExpiredTemplates();
                        evictionCounter = 0;
                    }

                    receiveErrorCount = 0;
                }
                catch (Exception ex)
                {
                    if (receiveErrorCount < 10)
                    {
                        Logger.Log("Error receiving packet: " + ex);
                        receiveErrorCount++;
                    }
                    else if (receiveErrorCount == 10)
                    {
                        Logger.Log("Further receive errors suppressed.");
                        receiveErrorCount++;
                    }
                }
            }

            // Runs after cancellation ends the loop: the timer is stopped first, then the
            // listening socket is released.
            StopConnectionHealthTimer();
            udpClient.Dispose();
            Logger.Log("NetflowProcessor - UDP listener stopped.");
        }


        /// <summary>
        /// Maps v9 field type IDs to the names used as JSON keys and in template logs. A type
        /// missing here becomes "Field N" in records and "Unknown Field (Type N)" in logs. v5
        /// records use their own literal keys, some of which differ from these names.
        /// </summary>
        private static readonly Dictionary<ushort, string> FieldTypeNames = new Dictionary<ushort, string>
{
    { 0, "UNKNOWN_FIELD_TYPE" },
    { 1, "in_bytes" },
    { 2, "in_pkts" },
    { 3, "flows" },
    { 4, "protocol" },
    { 5, "src_tos" },
    { 6, "tcp_flags" },
    { 7, "l4_src_port" },
    { 8, "ipv4_src_addr" },
    { 9, "src_mask" },
    { 10, "input_snmp" },
    { 11, "l4_dst_port" },
    { 12, "ipv4_dst_addr" },
    { 13, "dst_mask" },
    { 14, "output_snmp" },
    { 15, "ipv4_next_hop" },
    { 16, "src_as" },
    { 17, "dst_as" },
    { 18, "bgp_ipv4_next_hop" },
    { 19, "mul_dst_pkts" },
    { 20, "mul_dst_bytes" },
    { 21, "last_switched" },
    { 22, "first_switched" },
    { 23, "out_bytes" },
    { 24, "out_pkts" },
    { 25, "min_pkt_lngth" },
    { 26, "max_pkt_lngth" },
    { 27, "ipv6_src_addr" },
    { 28, "ipv6_dst_addr" },
    { 29, "ipv6_src_mask" },
    { 30, "ipv6_dst_mask" },
    { 31, "ipv6_flow_label" },
    { 32, "icmp_type" },
    { 33, "mul_igmp_type" },
    { 34, "sampling_interval" },
    { 35, "sampling_algorithm" },
    { 36, "flow_active_timeout" },
    { 37, "flow_inactive_timeout" },
    { 38, "engine_type" },
    { 39, "engine_id" },
    { 40, "total_bytes_exp" },
    { 41, "total_pkts_exp" },
    { 42, "total_flows_exp" },
    { 44, "ipv4_src_prefix" },
    { 45, "ipv4_dst_prefix" },
    { 46, "mpls_top_label_type" },
    { 47, "mpls_top_label_ip_addr" },
    { 48, "flow_sampler_id" },
    { 49, "flow_sampler_mode" },
    { 50, "flow_sampler_random_interval" },
    { 51, "flow_class" },
    { 52, "min_ttl" },
    { 53, "max_ttl" },
    { 54, "ipv4_ident" },
    { 55, "dst_tos" },
    { 56, "in_src_mac" },
    { 57, "out_dst_mac" },
    { 58, "src_vlan" },
    { 59, "dst_vlan" },
    { 60, "ip_protocol_version" },
    { 61, "direction" },
    { 62, "ipv6_next_hop" },
    { 63, "bpg_ipv6_next_hop" },
    { 64, "ipv6_option_headers" },
    { 70, "mpls_label_1" },
    { 71, "mpls_label_2" },
    { 72, "mpls_label_3" },
    { 73, "mpls_label_4" },
    { 74, "mpls_label_5" },
    { 75, "mpls_label_6" },
    { 76, "mpls_label_7" },
    { 77, "mpls_label_8" },
    { 78, "mpls_label_9" },
    { 79, "mpls_label_10" },
    { 80, "in_dst_mac" },
    { 81, "out_src_mac" },
    { 82, "if_name" },
    { 83, "if_desc" },
    { 84, "sampler_name" },
    { 85, "in_permanent_bytes" },
    { 86, "in_permanent_pkts" },
    { 88, "fragment_offset" },
    { 89, "forwarding_status" },
    { 90, "mpls_pal_rd" },
    { 91, "mpls_prefix_len" },
    { 92, "src_traffic_index" },
    { 93, "dst_traffic_index" },
    { 94, "application_description" },
    { 95, "application_tag" },
    { 96, "application_name" },
    { 98, "postipDiffServCodePoint" },
    { 99, "replication_factor" },
    { 100, "deprecated" },
    { 102, "layer2packetSectionOffset" },
    { 103, "layer2packetSectionSize" },
    { 104, "layer2packetSectionData" },
    { 148, "nf_f_conn_id" },
    { 176, "nf_f_icmp_type" },
    { 177, "nf_f_icmp_code" },
    { 178, "nf_f_icmp_type_ipv6" },
    { 179, "nf_f_icmp_code_ipv6" },
    { 225, "nf_f_xlate_src_addr_ipv4" },
    { 226, "nf_f_xlate_dst_addr_ipv4" },
    { 227, "nf_f_xlate_src_port" },
    { 228, "nf_f_xlate_dst_port" },
    { 231, "nf_f_fwd_flow_delta_bytes" },
    { 232, "nf_f_rev_flow_delta_bytes" },
    { 233, "nf_f_fw_event" },
    { 281, "nf_f_xlate_src_addr_ipv6" },
    { 282, "nf_f_xlate_dst_addr_ipv6" },
    { 323, "nf_f_event_time_msec" },
    { 33000, "nf_f_ingress_acl_id" },
    { 33001, "nf_f_egress_acl_id" },
    { 33002, "nf_f_fw_ext_event" },
    { 346, "panos_privateenterprisenumber" },
    { 56701, "panos_appid" },
    { 56702, "panos_userid" },
    { 152, "nf_f_flow_create_time_msec" },
    { 40000, "nf_f_username" }
};

        /// <summary>
        /// Stores or replaces a template under "exporter/templateId", where exporter is already
        /// "clientIP/sourceID". Only a new or changed template is written to disk and logged field
        /// by field.
        /// </summary>
        private static void AddTemplate(string exporter, ushort templateId, List<FieldDefinition> template)
        {
            string key = $"{exporter}/{templateId}";
            // Matches only when both lists have the same count and every position has the same
            // type and length. For example, an existing [(8,4),(12,4)] against a new
            // [(8,4),(12,16)] differs at index 1, so the new one replaces it.
            if (Templates.TryGetValue(key, out var existingTemplate) &&
                existingTemplate.Fields.Count == template.Count &&
                !existingTemplate.Fields.Where((t, i) => t.Type != template[i].Type || t.Length != template[i].Length).Any())
            {
                // An identical re-announcement returns here without updating LearnedAt, so the
                // ten-minute TTL counts from when the entry was last written or loaded.
                return;
            }

            // Update with optional template key logging
            Templates[key] = (template, DateTime.UtcNow);
            // Rewrites the whole file on each change, so a template FlowSet carrying several new
            // templates causes one write per template.
            SaveTemplatesToDisk();
            Logger.Log($"Stored Template: ID {templateId}, Field Count {template.Count}");
            for (int i = 0; i < template.Count; i++)
            {
                ushort typeId = template[i].Type;
                ushort length = template[i].Length;
                string fieldName = FieldTypeNames.TryGetValue(typeId, out var name) ? name : $"Unknown Field (Type {typeId})";
                Logger.Log($"  Field {i + 1}: {fieldName} (Type {typeId}, Length {length})");
            }
        }

        /// <summary>
        /// Removes every template older than TemplateTTL and persists the table once if anything
        /// was removed. ConcurrentDictionary allows removing entries while it is being enumerated.
        /// </summary>
        private static void EvictExpiredTemplates()
        {
            var now = DateTime.UtcNow;
            int evicted = 0;
            foreach (var kvp in Templates)
            {
                // TryRemove must succeed for an entry to be counted. For example, an entry learned
                // 601 seconds ago exceeds the 600-second TTL and is removed.
                if (now - kvp.Value.LearnedAt > TemplateTTL && Templates.TryRemove(kvp.Key, out _))
                {
                    evicted++;
                    Logger.Log($"Evicted expired Template: ID {kvp.Key}");
                }
            }
            // Skips the disk write when nothing expired.
            if (evicted > 0)
            {
                SaveTemplatesToDisk();
            }
        }

        /// <summary>
        /// Every loaded template gets LearnedAt set to now, so it lives another ten minutes from
        /// startup. Any failure is logged and startup continues with whatever entries were already
        /// added.
        /// </summary>
        private static void LoadTemplatesFromDisk()
        {
            try
            {
                if (File.Exists(TemplateStorePath))
                {
                    string json = File.ReadAllText(TemplateStorePath);
                    var dict = JsonSerializer.Deserialize<Dictionary<string, List<FieldDefinition>>>(
                        json, NetFlowJsonContext.Default.DictionaryStringListFieldDefinition);
                    // Deserialize returns null when the file contains the JSON literal null.
                    if (dict != null)
                    {
                        foreach (var kvp in dict)
                        {
                            Templates[kvp.Key] = (kvp.Value, DateTime.UtcNow);
                        }
                        Logger.Log($"Loaded {dict.Count} NetFlow templates from disk.");
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log("Failed to load templates from disk: " + ex.Message);
            }
        }

        /// <summary>
        /// Snapshots the templates into a plain dictionary of field lists, without timestamps, and
        /// overwrites the whole file. A failure, such as a missing directory or denied write, is
        /// logged, and the in-memory templates keep working.
        /// </summary>
        private static void SaveTemplatesToDisk()
        {
            try
            {
                var dict = Templates.ToDictionary(kvp => kvp.Key, kvp => kvp.Value.Fields);
                string json = JsonSerializer.Serialize(dict, NetFlowJsonContext.Default.DictionaryStringListFieldDefinition);
                File.WriteAllText(TemplateStorePath, json);
            }
            catch (Exception ex)
            {
                Logger.Log("Failed to save templates to disk: " + ex.Message);
            }
        }

        /// <summary>
        /// Same suppression scheme as the receive errors in Main: 10 logged, one notice, then
        /// silence until a packet parses without error.
        /// </summary>
        private static int packetErrorCount = 0;

        /// <summary>
        /// Reads the big-endian version word and dispatches on it. A truncated or malformed packet
        /// surfaces as an exception from a short read. In v5 that loses every record of the packet;
        /// in v9, FlowSets sent before the failure stay sent.
        /// </summary>
        private static void ProcessNetFlowPacket(byte[] packet, string clientIP)
        {
            try
            {
                using MemoryStream stream = new MemoryStream(packet);
                using BinaryReader reader = new BinaryReader(stream);

                // Read version number
                ushort version = ReadUInt16(reader);

                // Only versions 5 and 9 are decoded; any other version, including 10, is logged
                // and its datagram dropped.
                switch (version)
                {
                    case 5:
                        ProcessNetFlowV5(reader, clientIP);
                        break;
                    case 9:
                        ProcessNetFlowV9(reader, clientIP);
                        break;
                    default:
                        Logger.Log("Unsupported NetFlow version: " + version.ToString());
                        break;
                }

                // An unsupported version still counts as success here and resets the error count.
                packetErrorCount = 0; // Reset on success
            }
            catch (Exception ex)
            {
                if (packetErrorCount < 10)
                {
                    Logger.Log("Error processing NetFlow packet: " + ex);
                    packetErrorCount++;
                }
                else if (packetErrorCount == 10)
                {
                    Logger.Log("Further NetFlow packet errors suppressed.");
                    packetErrorCount++;
                }
            }
        }

        /// <summary>
        /// NetFlow words are big-endian, so the bytes are reversed on little-endian hosts: bytes 00
        /// 09 become 9. When fewer than 2 bytes remain, ReadBytes returns a shorter array and
        /// BitConverter throws.
        /// </summary>
        private static ushort ReadUInt16(BinaryReader reader)
        {
            byte[] value = reader.ReadBytes(2);
            if (BitConverter.IsLittleEndian)
                Array.Reverse(value);
            return BitConverter.ToUInt16(value, 0);
        }

        /// <summary>
        /// Same conversion for 4 bytes: 00 00 01 00 becomes 256. A short read throws the same way.
        /// </summary>
        private static uint ReadUInt32(BinaryReader reader)
        {
            byte[] value = reader.ReadBytes(4);
            if (BitConverter.IsLittleEndian)
                Array.Reverse(value);
            return BitConverter.ToUInt32(value, 0);
        }

        /// <summary>
        /// Fields of 1, 2, 4 or 8 bytes become decimal strings of the unsigned big-endian value: 01
        /// BB gives "443". Any other length becomes uppercase hex without separators: a 6-byte MAC
        /// 00 1A 2B 3C 4D 5E gives "001A2B3C4D5E", and length 0 gives an empty string.
        /// </summary>
        private static string ReadFieldValue(BinaryReader reader, int length)
        {
            byte[] bytes = reader.ReadBytes(length);
            if (length == 1) return bytes[0].ToString();
            // Reverses unconditionally, which matches the big-endian reading of ReadUInt16 on
            // little-endian hosts.
            if (length == 2) return BitConverter.ToUInt16(bytes.Reverse().ToArray()).ToString();
            if (length == 4) return BitConverter.ToUInt32(bytes.Reverse().ToArray()).ToString();
            if (length == 8) return BitConverter.ToUInt64(bytes.Reverse().ToArray()).ToString();
            return BitConverter.ToString(bytes).Replace("-", ""); // fallback hex string
        }


        /// <summary>
        /// The v5 header is 24 bytes including the version, and each record is a fixed 48 bytes.
        /// Every field is read, even the ones never emitted, to keep the offset aligned. The loop
        /// trusts count: if fewer records are present, a short read throws and none of the packet's
        /// records are sent.
        /// </summary>
        private static void ProcessNetFlowV5(BinaryReader reader, string clientIP)
        {
            ushort count = ReadUInt16(reader); // Number of flow records.
            uint sysUptime = ReadUInt32(reader);
            uint unixSecs = ReadUInt32(reader);
            uint unixNsecs = ReadUInt32(reader); // often zero
            uint sequence = ReadUInt32(reader);
            byte engineType = reader.ReadByte();
            byte engineId = reader.ReadByte();
            ushort sampling = ReadUInt16(reader);

            // Capture base time from export packet header
            DateTime baseTime = DateTimeOffset.FromUnixTimeSeconds(unixSecs).UtcDateTime;

            List<Dictionary<string, object>> records = new List<Dictionary<string, object>>();

            for (int i = 0; i < count; i++)
            {
                uint srcAddr = ReadUInt32(reader);
                uint dstAddr = ReadUInt32(reader);
                uint nextHop = ReadUInt32(reader);
                ushort input = ReadUInt16(reader);
                ushort output = ReadUInt16(reader);
                uint packets = ReadUInt32(reader);
                uint bytes = ReadUInt32(reader);
                uint first = ReadUInt32(reader);
                uint last = ReadUInt32(reader);
                ushort srcPort = ReadUInt16(reader);
                ushort dstPort = ReadUInt16(reader);
                byte pad1 = reader.ReadByte();
                byte tcpFlags = reader.ReadByte();
                byte proto = reader.ReadByte();
                byte tos = reader.ReadByte();
                ushort srcAS = ReadUInt16(reader);
                ushort dstAS = ReadUInt16(reader);
                byte srcMask = reader.ReadByte();
                byte dstMask = reader.ReadByte();
                ushort pad2 = ReadUInt16(reader);

                // Compute actual event timestamps because First and Last
                // are SysUpTime-relative fields
                DateTime firstTime = baseTime - TimeSpan.FromMilliseconds(sysUptime - first);
                DateTime lastTime = baseTime - TimeSpan.FromMilliseconds(sysUptime - last);

                // Format IPs in correct byte order for human readability
                byte[] srcBytes = BitConverter.GetBytes(srcAddr);
                if (BitConverter.IsLittleEndian) Array.Reverse(srcBytes);
                byte[] dstBytes = BitConverter.GetBytes(dstAddr);
                if (BitConverter.IsLittleEndian) Array.Reverse(dstBytes);
                byte[] nextHopBytes = BitConverter.GetBytes(nextHop);
                if (BitConverter.IsLittleEndian) Array.Reverse(nextHopBytes);

                // Numeric fields are stored as their boxed integer types, while addresses and
                // times are strings.
                Dictionary<string, object> recordDict = new Dictionary<string, object>
        {
            { "ipv4_src_addr", new IPAddress(srcBytes).ToString() },
            { "ipv4_dst_addr", new IPAddress(dstBytes).ToString() },
            { "ipv4_next_hop", new IPAddress(nextHopBytes).ToString() },
            { "input", input },
            { "output", output },
            { "in_pkts", packets },
            { "in_bytes", bytes },

            {"first_switched", firstTime.ToString("O")},
            {"last_switched",  lastTime.ToString("O")},

            { "l4_src_port", srcPort },
            { "l4_dst_port", dstPort },
            { "tcp_flags", tcpFlags },
            { "proto", proto },
            { "tos", tos },

            { "src_as", srcAS },
            { "dst_as", dstAS },
            { "src_mask", srcMask },
            { "dst_mask", dstMask },

            {"tid", TenantID}
        };

                records.Add(recordDict);
            }

            // Records are sent only after the whole packet has parsed; a count of 0 sends nothing.
            SendInBatches(records, clientIP);
        }





        /// <summary>
        /// After the 20-byte header, the packet is walked FlowSet by FlowSet until the stream ends;
        /// the header's count is not used to bound the walk. Templates are looked up per exporter,
        /// meaning sender address plus source ID, so equal template IDs from different devices do
        /// not collide.
        /// </summary>
        private static void ProcessNetFlowV9(BinaryReader reader, string clientIP)
        {
            // Parse NetFlow V9 Header (version already read)
            ushort flowCount = ReadUInt16(reader); // packetCount — may be 0 for relayed/CARP packets; use remaining byte count
            uint sysUptime = ReadUInt32(reader);
            uint unixSeconds = ReadUInt32(reader);
            uint sequenceNumber = ReadUInt32(reader);
            uint sourceID = ReadUInt32(reader);

            // Export time in whole seconds, the base for converting uptime-relative
            // FIRST/LAST_SWITCHED values in data records.
            DateTime exportTime = DateTimeOffset.FromUnixTimeSeconds(unixSeconds).UtcDateTime;
            // Combined below with a FlowSet ID to form the same "clientIP/sourceID/templateID" key
            // that AddTemplate stores under.
            string exporter = $"{clientIP}/{sourceID}";

            List<Dictionary<string, object>> v9records = new List<Dictionary<string,object>>();

            // Parse FlowSets
            while (reader.BaseStream.Position < reader.BaseStream.Length)
            {
                // ID 0 carries templates and IDs above 255 carry data. Everything else, including
                // 1 (options templates), goes to the skip branch at the end.
                ushort flowSetID = ReadUInt16(reader);
                // The wire length includes the 4-byte FlowSet header: a length of 44 leaves a
                // 40-byte body.
                int flowSetLength = ReadUInt16(reader) - 4; // Exclude FlowSet header
                // A length below the header's own 4 bytes would make the seeks below go backwards.
                if (flowSetLength < 0)
                    throw new InvalidDataException($"FlowSet {flowSetID} has length {flowSetLength + 4}, below its 4-byte header.");
                // When the length field overstates the datagram, this end lies past the stream,
                // and the reads inside the FlowSet then run out of bytes.
                long flowSetEndPos = reader.BaseStream.Position + flowSetLength; // Stop exactly at the boundary

                // A template FlowSet may hold several templates, each a 4-byte ID/count header
                // followed by 4 bytes per field: a template with 2 fields takes 12 bytes.
                if (flowSetID == 0) // Template FlowSet
                {
                    while (reader.BaseStream.Position+4 <= flowSetEndPos)
                    {
                        ushort templateId = ReadUInt16(reader);
                        ushort fieldCount = ReadUInt16(reader);
                        var template = new List<FieldDefinition>();

                        for (int i = 0; i < fieldCount; i++)
                        {
                            ushort fieldType = ReadUInt16(reader);
                            ushort fieldLength = ReadUInt16(reader);

                            template.Add(new FieldDefinition { Type = fieldType, Length = fieldLength });
                        }

                        // Stored immediately, so data FlowSets later in the same packet can
                        // already decode against it.
                        AddTemplate(exporter, templateId, template);
                    }
                    // Seek past any padding bytes, but don't go if we're there
                    if (reader.BaseStream.Position < flowSetEndPos)
                    {
                        // Seeks by the remaining distance relative to the current position,
                        // landing exactly on the next FlowSet header.
                        reader.BaseStream.Seek(flowSetEndPos - reader.BaseStream.Position, SeekOrigin.Current);
                    }
                }
                else if (flowSetID > 255) // Data FlowSet
                {
                    // Data arriving before its template is not kept: the whole FlowSet is skipped
                    // and its records are lost.
                    if (!Templates.TryGetValue($"{exporter}/{flowSetID}", out var templateData))
                    {

                        LogNoTemplate(flowSetID);
                        // The reader sits just after the FlowSet header here, so skipping
                        // flowSetLength lands on the next FlowSet.
                        reader.BaseStream.Seek(flowSetLength, SeekOrigin.Current);
                        continue; // Skip if no template is available
                    }
                    // A template whose fields add up to no bytes gives no records, as it would never advance.
                    int recordLength = templateData.Fields.Sum(fld => fld.Length);
                    // Reads only whole records. With 45-byte records and a 96-byte body, two
                    // records (90 bytes) are decoded and the 6 remaining bytes are treated as
                    // padding.
                    while (recordLength > 0 && reader.BaseStream.Position + recordLength <= flowSetEndPos)
                    {
                        Dictionary<string, object> recordDict = new Dictionary<string, object>();

                        foreach (var field in templateData.Fields)
                        {
                            string fieldName;

                            // Records are keyed by name, so when a template lists the same type
                            // twice, the later value overwrites the earlier one.
                            if (!FieldTypeNames.TryGetValue(field.Type, out string value))
                            {
                                fieldName = $"Field {field.Type}"; // fallback
                            }
                            else
                            {
                                fieldName = value;
                            }
                            // IPv4 address fields (src, dst, next hop, BGP next hop)
                            if ((field.Type == 8 || field.Type == 12 || field.Type == 15 || field.Type == 18) && field.Length == 4)
                            {
                                // Address fields arrive in network order, which is the byte order
                                // IPAddress(byte[]) takes, so no reversal is done. A 4-byte field
                                // of these types falls through to ReadFieldValue only when its
                                // length is not 4.
                                byte[] bytes = reader.ReadBytes(field.Length);
                                recordDict[fieldName] = new IPAddress(bytes).ToString();
                            }
                            else if ((field.Type == 21 || field.Type == 22) && field.Length == 4) // FIRST_SWITCHED or LAST_SWITCHED
                            {
                                // Converted like in v5: export time minus (sysUptime minus offset)
                                // milliseconds, in uint arithmetic, so an offset above sysUptime
                                // wraps.
                                uint switchedOffset = ReadUInt32(reader);
                                DateTime switchedTime = exportTime - TimeSpan.FromMilliseconds(sysUptime - switchedOffset);
                                recordDict[fieldName] = switchedTime.ToString("O");
                            }
                            else if ((field.Type == 27 || field.Type == 28) && field.Length == 16)
                            {
                                // 16-byte IPv6 source or destination address, taken in network
                                // order.
                                byte[] bytes = reader.ReadBytes(field.Length);
                                recordDict[fieldName] = new IPAddress(bytes).ToString();
                            }
                            else
                            {
                                // All other v9 values are stored as strings, unlike v5, which
                                // stores numeric types.
                                recordDict[fieldName] = ReadFieldValue(reader, field.Length);
                            }

                        }


                        // Added after all template fields so that every record carries the tenant
                        // ID.
                        recordDict["tid"] = TenantID;

                        v9records.Add(recordDict);

                    }

                    // Seek past any padding bytes, but don't go if we're there
                    if (reader.BaseStream.Position < flowSetEndPos)
                    {
                        reader.BaseStream.Seek(flowSetEndPos - reader.BaseStream.Position, SeekOrigin.Current);
                    }

                    // Each data FlowSet is sent and cleared on its own, so a later error in the
                    // same packet does not take back FlowSets already queued.
                    if (v9records.Count > 0)
                    {
                        SendInBatches(v9records, clientIP);
                        v9records.Clear();
                    }

                }
                else
                {
                    // Unrecognized FlowSet ID, skip it
                    Logger.Log($"Unhandled FlowSet ID: {flowSetID}, skipping {flowSetLength} bytes.");
                    // Skips the body using the length from the header, which keeps the walk
                    // aligned to the next FlowSet.
                    reader.BaseStream.Seek(flowSetLength, SeekOrigin.Current);
                }
            }
        }





        /// <summary>
        /// The rate limit is per template ID across all exporters. A missing template 256 from two
        /// devices within one minute logs once.
        /// </summary>
        private static void LogNoTemplate(ushort templateId)
        {
            var now = DateTime.UtcNow;

            if (lastTemplateLogTime.TryGetValue(templateId, out var lastLog))
            {
                if ((now - lastLog).TotalMinutes < 1)
                    return;
            }

            Logger.Log($"No template found for NetFlow templateId {templateId}");
            // Only the time of an actual log line is stored, so suppressed calls do not extend the
            // one-minute window.
            lastTemplateLogTime[templateId] = now;
        }




        /// <summary>
        /// Disposing stops further callbacks; setting the field to null makes a repeated call
        /// harmless.
        /// </summary>
        private static void StopConnectionHealthTimer()
        {
            connectionHealthTimer?.Dispose();
            connectionHealthTimer = null;
        }

        /// <summary>
        /// Writes the records as one compact JSON array and queues it as "&lt;clientIP&gt; --
        /// &lt;array&gt;" followed by a single newline, so each message is exactly one line.
        /// </summary>
        private static void OutputJson(List<Dictionary<string, object>> records, string clientIP)
        {

            // Serialize the dictionary to JSON
            using var jsonStream = new MemoryStream();
            // The inner using disposes the writer, which flushes it, before jsonStream.ToArray
            // reads the bytes; reading earlier could miss buffered output.
            using (var writer = new Utf8JsonWriter(jsonStream, new JsonWriterOptions
            {
                Indented = false
            }))
            {
                writer.WriteStartArray();
                foreach (var dict in records)
                {
                    JsonSerializer.Serialize(writer, dict, NetFlowJsonContext.Default.DictionaryStringObject);
                }
                writer.WriteEndArray();
            }

            string jsonString = System.Text.Encoding.UTF8.GetString(jsonStream.ToArray());

            // Clean the JSON string
            jsonString = jsonString.Replace("\r", "").Replace("\n", "") + "\n";

            // When the queue is full this drops the oldest queued message, not this one.
            EnqueueMessage(clientIP + " -- " + jsonString);
        }

        /// <summary>
        /// Splits records into messages of at most 100: 250 records give messages of 100, 100 and
        /// 50, and an empty list gives none.
        /// </summary>
        private static void SendInBatches(List<Dictionary<string, object>> records, string clientIP) {
            for (int i = 0; i < records.Count; i += 100)
            {
                OutputJson(records.Skip(i).Take(100).ToList(), clientIP);
            }
        }

        /// <summary>
        /// Replaces the TLS connection under connectionLock, so the timer and the write loop cannot
        /// connect at the same time. isConnected is set to false first and becomes true only after
        /// the handshake succeeds; any failure is logged and not rethrown.
        /// </summary>
        private static void EstablishConnection(string serverIP, int serverPort)
        {
            lock (connectionLock)
            {
                isConnected = false;

                try
                {
                    // Closes the previous client before the new connection is opened.
                    tcpClient?.Close();

                    tcpClient = new TcpClient(serverIP, serverPort);
                    sslStream = new SslStream(
                        tcpClient.GetStream(),
                        false,
                        new RemoteCertificateValidationCallback(ValidateServerCertificate),
                        null);

                    // The server address string is the TLS target name, and
                    // ValidateServerCertificate rejects any certificate that produces a policy
                    // error, including a name mismatch. A rejection throws here and is caught
                    // below.
                    sslStream.AuthenticateAsClient(serverIP);
                    isConnected = true;
                    Logger.Log("NetflowProcessor - Connection to remote TLS server established.");
                }
                catch (Exception ex)
                {
                    isConnected = false;
                    Logger.Log("NetflowProcessor - Failed to establish connection: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Runs on the timer every 15 seconds in TLS mode. It first restarts a write loop that has
        /// ended. It then reconnects and returns if the link looks down, or otherwise queues a
        /// heartbeat. The outer catch keeps an exception from escaping the callback.
        /// </summary>
        private static void CheckConnectionHealth(object? state)
        {
            try
            {

                // Check if write loop is running
                if (!IsWriteLoopRunning())
                {
                    Logger.Log("NetFlowProcessor - Write loop not running, restarting...");
                    // StartWriteLoop cancels and waits for any previous task, so this call can
                    // block the timer thread until the old loop finishes its current sleep.
                    StartWriteLoop();
                }

                if (!isConnected || sslStream == null || tcpClient == null ||
                    !tcpClient.Connected)
                {
                    Logger.Log("NetflowProcessor - Health check: Not connected, attempting to reconnect...");
                    EstablishConnection(remoteServerIP, remoteServerPort);
                    return;
                }

                // Send heartbeat
                try
                {
                    // The heartbeat goes through the queue like flow data, so it reaches the
                    // server only when the write loop dequeues it. Unlike flow messages, it
                    // carries no client IP prefix.
                    EnqueueMessage($"{{\"type\": \"heartbeat\", \"ts\": \"{DateTime.UtcNow:o}\"}}\n");
                }
                catch (Exception ex)
                {
                    Logger.Log("NetflowProcessor - Connection health check failed: " + ex.Message);
                    isConnected = false;
                    EstablishConnection(remoteServerIP, remoteServerPort);
                }
            }
            catch (Exception ex)
            {
                // Catch any exception to prevent timer from dying
                Logger.Log("NetflowProcessor - Exception in CheckConnectionHealth timer: " + ex.Message);
            }
        }


        /// <summary>
        /// Keeps the queue near 1000 entries by dropping the oldest one before adding: at 1000
        /// queued, one is removed and the count stays 1000. The receive thread and the timer both
        /// call this, and the check and the enqueue are separate steps, so the bound is
        /// approximate.
        /// </summary>
        private static void EnqueueMessage(string message)
        {
            // Optional: limit queue size to prevent memory leak
            if (messageQueue.Count >= 1000)
            {
                messageQueue.TryDequeue(out _); // Drop oldest
            }
            messageQueue.Enqueue(message);
        }

        /// <summary>
        /// False when no task exists or the task has ended in any way, whether completed, cancelled
        /// or faulted.
        /// </summary>
        private static bool IsWriteLoopRunning()
        {
            return writeLoopTask != null &&
                   !writeLoopTask.IsCompleted &&
                   !writeLoopTask.IsCanceled &&
                   !writeLoopTask.IsFaulted;
        }

        /// <summary>
        /// Any existing loop is cancelled and waited for before a new one starts. The token is
        /// checked only between iterations, so the wait can last through a sleep of up to 10
        /// seconds.
        /// </summary>
        private static void StartWriteLoop()
        {
            // Stop existing loop if running
            writeLoopCts?.Cancel();
            writeLoopTask?.Wait();
            writeLoopTask?.Dispose();
            writeLoopCts?.Dispose();

            // A fresh unbound UDP sender for this loop, used only in UDP mode.
            UdpClient udpClient = new UdpClient();
            writeLoopCts = new CancellationTokenSource();
            var token = writeLoopCts.Token;

            // The transport is chosen on every iteration from useUDP.
            writeLoopTask = Task.Run(() =>
            {
                int retryCount = 0;

                while (!token.IsCancellationRequested)
                {
                    try
                    {
                        if (useUDP == "True" || useUDP == "true")
                        {
                            // UDP logic
                            if (messageQueue.TryDequeue(out var data))
                            {
                                var bytes = Encoding.UTF8.GetBytes(data);
                                // Parse needs a literal IP address, so in UDP mode a host name
                                // throws here. The message has already been dequeued, so it is
                                // dropped and the retry back-off applies.
                                var ep = new IPEndPoint(IPAddress.Parse(remoteServerIP), remoteServerPort);
                                // Each message is sent as one datagram; a message larger than a
                                // datagram can carry makes Send throw, and that message is
                                // dropped.
                                udpClient.Send(bytes, bytes.Length, ep);
                            }
                            else
                            {
                                Thread.Sleep(10);
                            }
                        }
                        else
                        {
                            // TLS TCP logic
                            if (!isConnected || sslStream == null || tcpClient == null || !tcpClient.Connected)
                            {
                                // Try to reconnect
                                EstablishConnection(remoteServerIP, remoteServerPort);
                                // Failed connection attempts are caught inside
                                // EstablishConnection, so they retry on this one-second cadence
                                // instead of the back-off below.
                                Thread.Sleep(1000); // Wait before retrying
                                continue;
                            }

                            // A message is removed before it is written, so a write that throws
                            // loses it. isConnected is then false and the next iteration
                            // reconnects.
                            if (messageQueue.TryDequeue(out var message))
                            {
                                var bytes = Encoding.UTF8.GetBytes(message);

                                lock (streamLock)
                                {
                                    sslStream.Write(bytes, 0, bytes.Length);
                                    sslStream.Flush();
                                }
                            }
                            else
                            {
                                Thread.Sleep(10);
                            }
                        }



                        // Only a failure-free iteration, idle ones included, resets the back-off.
                        retryCount = 0; // Reset on success
                    }
                    catch (Exception ex)
                    {
                        Logger.Log("Netflow Write loop error: " + ex.Message);
                        isConnected = false;
                        // Back-off: after 10 consecutive failures spaced 3 seconds apart, the 11th
                        // waits 10 seconds and resets the count, so the cycle repeats.
                        retryCount++;

                        if (retryCount <= 10)
                        {
                            Logger.Log($"Attempting to reconnect Netflow Processor... (try {retryCount}/10)");
                            Thread.Sleep(3000); // Brief pause before next attempt
                        }
                        else
                        {
                            Logger.Log("Max retries reached. Waiting before next attempt...");
                            Thread.Sleep(10000); // Longer pause
                            retryCount = 0; // Reset counter
                        }
                    }
                }

                Logger.Log("NetflowProcessor - Write loop exited.");
            }, token);
        }

        /// <summary>
        /// Cancels and waits for the write loop, then disposes the task and the TLS connection. The
        /// finally block nulls the fields, so a second call does nothing and IsWriteLoopRunning
        /// reports false. Queued messages are not flushed.
        /// </summary>
        private static void StopWriteLoop()
        {
            try
            {
                writeLoopCts?.Cancel();

                try
                {
                    // The loop exits on its own token check, so this returns after its current
                    // sleep or write finishes.
                    writeLoopTask?.Wait(); // Wait for write loop to finish processing
                }
                catch (AggregateException ex)
                {
                    // Log but ignore task exceptions during shutdown
                    foreach (var innerEx in ex.InnerExceptions)
                    {
                        // Cancellation is the expected way for the task to end, so only other
                        // exceptions are logged.
                        if (innerEx is not TaskCanceledException)
                        {
                            Logger.Log("WinProcessor - Error stopping write loop: " + innerEx.Message);
                        }
                        // TaskCanceledException is expected and can be ignored
                    }
                }
                catch (Exception ex)
                {
                    Logger.Log("WinProcessor - Error stopping write loop: " + ex.Message);
                }

                // Disposes the stream before closing the client that owns the underlying socket.
                writeLoopTask?.Dispose();
                sslStream?.Dispose();
                tcpClient?.Close();
                tcpClient?.Dispose();
            }
            catch (Exception ex)
            {
                // Catch-all to prevent crash during shutdown
                Logger.Log("NetflowProcessor - Error in StopWriteLoop: " + ex.Message);
            }
            finally
            {
                // Runs even when disposal throws, so the next StartWriteLoop or
                // EstablishConnection always begins from null fields.
                writeLoopCts = null;
                writeLoopTask = null;
                sslStream = null;
                tcpClient = null;
            }
        }

        /// <summary>
        /// Accepts the server only when the platform reports no policy errors. A name mismatch, an
        /// untrusted chain or a missing certificate is logged and fails the handshake.
        /// </summary>
        private static bool ValidateServerCertificate(
            object sender,
            X509Certificate? cert,
            X509Chain? chain,
            SslPolicyErrors sslPolicyErrors)
        {
            if (sslPolicyErrors == SslPolicyErrors.None)
            {
                return true;
            }

            Logger.Log("NetflowProcessor - Server certificate rejected: " + sslPolicyErrors);
            return false;
        }

    }
}
