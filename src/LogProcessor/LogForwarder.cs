/*
 * Receives log messages over UDP and newline-delimited TCP on one listen port and forwards each
 * one to a remote server, over UDP or TLS. Windows event JSON is rewritten into a normalized
 * record, and any other payload is prefixed with its source address and tenant. Receivers and the
 * single background write loop share a bounded queue; when it is full, new messages are dropped
 * and not waited for. Main parses arguments and registers shutdown handlers. It then blocks in
 * StartListening, which starts the TCP listener, the write loop and, in TLS mode only, a 15-second
 * health timer before polling UDP on the calling thread.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using WinLogProcessor;

namespace LogProcessor;

public class LogForwarder
{
    /// <summary>
    /// Replaced together by EstablishConnection under connectionLock; forwarding writes to this
    /// stream take streamLock.
    /// </summary>
    private static SslStream? sslStream;
    private static TcpClient? tcpClient;
    private static UdpClient? udpClient;
    /// <summary>
    /// Only the exact strings "True" or "true" select UDP forwarding; null or any other value
    /// selects TLS.
    /// </summary>
    private static string? useUDP;

    // --- Constructor defaults ---
    private static string remoteServerIP = "127.0.0.1";
    private static int remoteServerPort = 6514;
    private static int listenPort = 514;
    /// <summary>
    /// The receive paths send an empty string when this is null; the event transform then writes
    /// "tenant_id".
    /// </summary>
    public static string? TenantID = "tenant-id";

    // --- Concurrency and queue infra ---
    private static volatile bool isConnected = false;
    /// <summary>
    /// Created only in TLS mode, so in UDP mode nothing restarts a stopped write loop.
    /// </summary>
    private static Timer? connectionHealthTimer;
    static readonly TimeSpan healthCheckInterval = TimeSpan.FromSeconds(15);
    private static readonly object streamLock = new object();
    private static readonly int MaxQueueSize = 1000;
    /// <summary>
    /// Bounded to 1000 entries; EnqueueMessage uses TryAdd, so a full queue drops new messages and
    /// never blocks a receiver.
    /// </summary>
    private static BlockingCollection<string> messageQueue = new(MaxQueueSize);
    private static CancellationTokenSource? writeLoopCts;
    private static Task? writeLoopTask;
    private static readonly object connectionLock = new object();
    private static TcpListener? tcpListener;
    private static CancellationTokenSource? mainLoopCts;
    private static int queueFullDropCount = 0;
    private static DateTime lastQueueFullLogTime = DateTime.MinValue;

    // --- Event Log Schema transformation (Syslog format) ---
    private static readonly HashSet<string> WindowsEventMetadataKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "EventTime", "EventReceivedTime", "Hostname", "Keywords", "EventType", "SeverityValue", "Severity",
        "EventID", "SourceName", "ProviderGuid", "Version", "Task", "OpcodeValue", "RecordNumber",
        "ProcessID", "ThreadID", "Channel", "Message", "Category", "Opcode", "SourceModuleName", "SourceModuleType"
    };

    // --- Forwarding diagnostics ---
    private static long totalUdpReceived;
    private static long totalTcpReceived;
    private static long totalForwarded;
    private static DateTime lastStatsLogTime = DateTime.UtcNow;

    public static void Main(string[] args)
    {
        // With fewer than two arguments every default above stays in force, and the remaining
        // arguments are ignored.
        if (args.Length >= 2)
        {
            remoteServerIP = args[0];
            if (!int.TryParse(args[1], out remoteServerPort) || remoteServerPort < 1 || remoteServerPort > 65535)
            {
                Logger.Log("Invalid remote server port.");

                return;
            }
            if (args.Length > 2 && !string.IsNullOrEmpty(args[2]))
                TenantID = args[2];

            if (args.Length > 3)
                useUDP = args[3];
            if (args.Length > 4 && (!int.TryParse(args[4], out listenPort) || listenPort < 1 || listenPort > 65535))
            {
                Logger.Log("Invalid listen port.");

                return;
            }
        }

        // Create main loop CTS here so handlers can signal it properly
        mainLoopCts = new CancellationTokenSource();
        var mainToken = mainLoopCts.Token;

        Console.CancelKeyPress += (sender, e) =>
        {
            Logger.Log("Keyboard interrupt received. Exiting...");
            StopWriteLoop();
            mainLoopCts?.Cancel();
            // Keeps the process alive so the receive loop sees the cancelled token and its finally
            // block closes the sockets.
            e.Cancel = true;
        };

        AppDomain.CurrentDomain.ProcessExit += (sender, e) =>
        {
            Logger.Log("Process exit signal received. Exiting gracefully...");
            StopWriteLoop();
            tcpListener?.Stop();
            mainLoopCts?.Cancel();
        };

        // Blocks the main thread until mainLoopCts is cancelled.
        StartListening(mainToken);
    }

    private static void StartListening(CancellationToken mainToken)
    {
        // In UDP mode the write loop also sends through this client, so forwarded datagrams leave
        // from the listen port.
        udpClient = new UdpClient(listenPort);
        // Receive overwrites this with each sender's address, which becomes the source IP of the
        // message.
        IPEndPoint remoteEndPoint = new IPEndPoint(IPAddress.Any, 0);
        Logger.Log($"LogProcessor - Listening for Logs on UDP port {listenPort}...");

        // Establish TCP listening on same port as UDP (real syslog)
        StartTcpListener(mainToken);

        StartWriteLoop();

        // Only start timer if TLS (not UDP)
        if (!(useUDP == "True" || useUDP == "true"))
            connectionHealthTimer = new Timer(CheckConnectionHealth, null, healthCheckInterval, healthCheckInterval);

        // Counts consecutive failures: the first 10 are logged, the 11th logs one suppression
        // notice, and later ones are silent until a successful iteration resets it to zero.
        int errorCounter = 0;
        try
        {
            while (!mainToken.IsCancellationRequested)
            {
                try
                {
                    // Polling Available instead of blocking in Receive lets the token be checked
                    // about every 10 ms; stats are logged only on idle iterations.
                    if (udpClient.Available > 0)
                    {
                        byte[] receivedBytes = udpClient.Receive(ref remoteEndPoint);
                        // Each datagram is treated as one whole message and is not split on
                        // newlines.
                        string receivedMessage = Encoding.UTF8.GetString(receivedBytes);
                        Interlocked.Increment(ref totalUdpReceived);
                        ProcessAndEnqueueMessage(remoteEndPoint.Address.ToString(), TenantID ?? "", receivedMessage);
                    }
                    else
                    {
                        LogStats();
                        Thread.Sleep(10);
                    }
                    errorCounter = 0; // Reset on success
                }
                catch (SocketException) when (mainToken.IsCancellationRequested)
                {
                    // Expected: listener was stopped for shutdown.
                    break;
                }
                catch (Exception ex)
                {
                    if (errorCounter < 10)
                    {
                        Logger.Log($"LogProcessor - Error receiving UDP packet: {ex}");
                        errorCounter++;
                    }
                    else if (errorCounter == 10)
                    {
                        Logger.Log($"Further UDP receive errors suppressed.");
                        errorCounter++;
                    }
                    Thread.Sleep(500);
                }
            }
        }
        finally
        {
            udpClient.Close();
            udpClient.Dispose();
            tcpListener?.Stop();
            connectionHealthTimer?.Dispose();
            Logger.Log("Listeners stopped.");
        }
    }

    /// <summary>
    /// Runs the accept loop on a pool thread; if the port cannot be bound, TCP input is skipped
    /// with a log line and UDP continues.
    /// </summary>
    private static void StartTcpListener(CancellationToken token)
    {
        tcpListener = new TcpListener(IPAddress.Any, listenPort);
        try
        {
            tcpListener.Start();
            Logger.Log($"LogProcessor - Listening for Logs on TCP port {listenPort}...");
        }
        catch (SocketException ex)
        {
            Logger.Log($"LogProcessor - Failed to start TCP listener on port {listenPort}: {ex.Message}");
            tcpListener = null;
            return;
        }

        _ = Task.Run(() =>
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    // Pending is polled every 50 ms so the loop can observe cancellation instead
                    // of blocking in AcceptTcpClient.
                    if (!tcpListener.Pending())
                    {
                        Thread.Sleep(50);
                        continue;
                    }
                    var client = tcpListener.AcceptTcpClient();
                    // Each connection gets its own task, so one slow sender does not hold up
                    // accepts.
                    _ = Task.Run(() => HandleTcpClient(client, token), token);
                }
                catch (SocketException) when (token.IsCancellationRequested)
                {
                    break;
                }
                catch (Exception ex)
                {
                    Logger.Log("LogProcessor - TCP accept error: " + ex.Message);
                    Thread.Sleep(500);
                }
            }
        }, token);
    }

    /// <summary>
    /// Frames input by newline: each non-blank line is one message, and ReadLine removes the line
    /// terminator.
    /// </summary>
    private static void HandleTcpClient(TcpClient client, CancellationToken token)
    {
        var remoteAddress = ((IPEndPoint)client.Client.RemoteEndPoint!).Address.ToString();
        Logger.Log("LogProcessor - TCP client connected from " + remoteAddress);
        try
        {
            using (client)
            using (var stream = client.GetStream())
            using (var reader = new StreamReader(stream, Encoding.UTF8))
            {
                // A client that sends nothing for 60 seconds makes ReadLine throw an IOException,
                // which is handled like a disconnect.
                stream.ReadTimeout = 60000;
                while (!token.IsCancellationRequested)
                {
                    var line = reader.ReadLine();
                    if (line == null)
                        break;
                    if (string.IsNullOrWhiteSpace(line))
                        continue;
                    Interlocked.Increment(ref totalTcpReceived);
                    ProcessAndEnqueueMessage(remoteAddress, TenantID ?? "", line);
                }
            }
        }
        catch (IOException) { /* client disconnected */ }
        catch (Exception ex)
        {
            Logger.Log("LogProcessor - TCP client error (" + remoteAddress + "): " + ex.Message);
        }
        Logger.Log("LogProcessor - TCP client disconnected: " + remoteAddress);
    }

    /// <summary>True if syslog payload is a Windows event (JSON from im_msvistalog).</summary>
    private static bool IsWindowsEventLog(JsonElement root)
    {
        if (root.TryGetProperty("SourceName", out var sn))
        {
            var v = sn.GetString();
            if (!string.IsNullOrEmpty(v) && v.StartsWith("Microsoft-Windows-", StringComparison.OrdinalIgnoreCase))
                return true;
        }
        if (root.TryGetProperty("SourceModuleType", out var smt) && smt.GetString() == "im_msvistalog")
            return true;
        return false;
    }

    private static string? GetString(JsonElement el, string name)
    {
        // A number, such as "EventID": 4624, keeps its raw JSON text. GetString throws if the
        // property holds an object or bool, and the catch below then turns the whole record into
        // the verbatim fallback line.
        return el.TryGetProperty(name, out var p) ? (p.ValueKind == JsonValueKind.Number ? p.GetRawText() : p.GetString()) : null;
    }

    /// <summary>
    /// Converts Event Log to Syslog format (EventID, Provider, TimeCreated, EventRecordID, Computer, Hostname, Message, tid).
    /// Input is standard im_msvistalog/JSON; output is normalized to Syslog schema for Analyzer.
    /// </summary>
    private static string? TryTransformWindowsEventToWinLogFormat(string sourceIp, string? tenantId, string payload)
    {
        // Any syslog header before the first brace is skipped, so "<14>host {"EventID":4624}" is
        // parsed from the brace onward.
        int braceIdx = payload.IndexOf('{');
        if (braceIdx < 0)
            return null;
        JsonDocument? doc = null;
        try
        {
            // Text after the JSON object makes Parse throw, and the catch then returns null, so
            // the line is forwarded verbatim.
            doc = JsonDocument.Parse(payload.Substring(braceIdx));
            var root = doc.RootElement;
            if (!IsWindowsEventLog(root))
                return null;

            // Hostname supplies both Computer and Hostname; if it is absent or empty, both fall
            // back to the sender's address.
            var entry = new EventLogEntryData
            {
                EventID = GetString(root, "EventID"),
                Provider = GetString(root, "SourceName"),
                TimeCreated = GetString(root, "EventTime") ?? GetString(root, "EventReceivedTime"),
                EventRecordID = GetString(root, "RecordNumber"),
                Computer = GetString(root, "Hostname"),
                Hostname = GetString(root, "Hostname") ?? sourceIp,
                Message = GetString(root, "Message"),
                tid = !string.IsNullOrEmpty(tenantId) ? tenantId! : "tenant_id",
            };
            if (string.IsNullOrEmpty(entry.Computer))
                entry.Computer = sourceIp;
            if (string.IsNullOrEmpty(entry.Hostname))
                entry.Hostname = sourceIp;

            var data = new Dictionary<string, string>();
            // Every property not in the metadata set goes into Data. Strings are stored unquoted
            // and other kinds as raw JSON, so "LogonType": 2 becomes "2".
            foreach (var prop in root.EnumerateObject())
            {
                if (WindowsEventMetadataKeys.Contains(prop.Name))
                    continue;
                var val = prop.Value.ValueKind == JsonValueKind.String ? prop.Value.GetString() : prop.Value.GetRawText();
                if (val != null)
                    data[prop.Name] = val;
            }
            // Data stays unset when no extra properties exist, so the serialized record carries no
            // empty object.
            if (data.Count > 0)
                entry.Data = data;

            // The trailing newline makes EnqueueMessage add nothing more, so each record is one
            // line on the wire.
            return JsonSerializer.Serialize(entry, WinLogJsonContext.Default.EventLogEntryData) + "\n";
        }
        catch
        {
            // Not JSON or invalid – return null for verbatim forwarding
        }
        finally
        {
            // Runs on every exit path, including the early null returns, so the parsed document is
            // always disposed.
            doc?.Dispose();
        }
        return null;
    }

    /// <summary>
    /// Non-blocking enqueue. Prefers Event Log schema (Syslog format) for Windows event logs; else a plain text line.
    /// </summary>
    private static void ProcessAndEnqueueMessage(string sourceIp, string tenantId, string payload)
    {
        // Event Log Schema: transform to Syslog format for Analyzer
        string toSend = TryTransformWindowsEventToWinLogFormat(sourceIp, tenantId, payload)
            ?? $"{sourceIp} -- {tenantId} -- {payload.TrimEnd()}";

        EnqueueMessage(toSend);
    }

    private static void EnqueueMessage(string message)
    {
        // Adds a newline only when missing, so the receiver can split messages by line.
        if (!messageQueue.TryAdd(message.EndsWith("\n") ? message : message + "\n"))
        {
            // The receive loops enqueue from several threads, so the count is kept atomically.
            int drops = Interlocked.Increment(ref queueFullDropCount);
            // Rate-limited report of drops: at most every 10s or every 1000 drops.
            if ((DateTime.UtcNow - lastQueueFullLogTime).TotalSeconds > 10 || drops % 1000 == 0)
            {
                lastQueueFullLogTime = DateTime.UtcNow;
                Logger.Log($"LogProcessor - Queue full, messages dropped so far: {drops}");
            }
        }
    }

    /// <summary>
    /// Called from the idle branch of the UDP loop; it logs at most once per minute.
    /// </summary>
    private static void LogStats()
    {
        if ((DateTime.UtcNow - lastStatsLogTime).TotalSeconds >= 60)
        {
            Logger.Log($"LogProcessor - Stats: UDP received={totalUdpReceived}, TCP received={totalTcpReceived}, forwarded={totalForwarded}, queue depth={messageQueue.Count}");
            lastStatsLogTime = DateTime.UtcNow;
        }
    }

    /// <summary>
    /// Cancels and waits for any previous loop before starting another, so only one loop takes from
    /// the queue and writes to the connection.
    /// </summary>
    private static void StartWriteLoop()
    {
        writeLoopCts?.Cancel();
        writeLoopTask?.Wait(); // Wait for previous loop to end
        writeLoopTask?.Dispose();
        writeLoopCts?.Dispose();
        writeLoopCts = new CancellationTokenSource();
        var token = writeLoopCts.Token;

        writeLoopTask = Task.Run(() =>
        {
            int retryCount = 0;
            const int maxRetries = 10;

            while (!token.IsCancellationRequested)
            {
                try
                {
                    if (useUDP == "True" || useUDP == "true")
                    {
                        // TryTake waits at most 10 ms; a cancelled token makes it throw
                        // OperationCanceledException, which ends the loop.
                        if (messageQueue.TryTake(out var msg, 10, token))
                        {
                            byte[] encoded = Encoding.UTF8.GetBytes(msg);
                            // In UDP mode remoteServerIP must be a literal address, because
                            // IPAddress.Parse does not resolve host names.
                            var target = new IPEndPoint(IPAddress.Parse(remoteServerIP), remoteServerPort);
                            udpClient!.Send(encoded, encoded.Length, target);
                            Interlocked.Increment(ref totalForwarded);
                        }
                        else
                        {
                            Thread.Sleep(10);
                        }
                    }
                    // TLS/TCP path starts here!
                    else
                    {
                        // While disconnected nothing is taken, so messages build up in the queue
                        // (and are dropped beyond 1000) until a connection attempt succeeds;
                        // attempts are spaced one second apart.
                        if (!isConnected || sslStream == null || tcpClient == null || !tcpClient.Connected)
                        {
                            try { EstablishConnection(remoteServerIP, remoteServerPort); }
                            catch { /* Best Effort */ }
                            Thread.Sleep(1000);
                            continue;
                        }
                        if (messageQueue.TryTake(out var msg, 10, token))
                        {
                            byte[] encoded = Encoding.UTF8.GetBytes(msg);
                            // Write and Flush happen under streamLock so two whole messages are
                            // never interleaved on the TLS stream.
                            lock (streamLock)
                            {
                                sslStream.Write(encoded, 0, encoded.Length);
                                sslStream.Flush();
                            }
                            Interlocked.Increment(ref totalForwarded);
                        }
                        else Thread.Sleep(10);
                    }
                    // Any iteration that does not throw resets the retry count, including one that
                    // found the queue empty.
                    retryCount = 0;
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    Logger.Log("LogsProcessor Write loop error: " + ex.Message);
                    isConnected = false;

                    retryCount++;

                    // After an error the loop sleeps 3 seconds for up to 10 consecutive failures;
                    // the 11th waits 10 seconds and starts the count again.
                    if (retryCount <= maxRetries)
                    {

                        Logger.Log($"Attempting to reconnect Logs Processor... (try {retryCount}/{maxRetries})");
                        Thread.Sleep(3000);  // Try every 3 second by default.


                    }
                    else
                    {
                        Logger.Log("Max retries reached. Waiting before next attempt...");
                        Thread.Sleep(10000);  // Wait 10s before trying again
                        retryCount = 0;       // Reset counter
                    }
                }
            }
            Logger.Log("LogProcessor - Write loop exited.");
        }, token);
    }

    /// <summary>
    /// Cancels and joins the write loop, then always clears its fields and disposes the TLS
    /// connection and health timer, even if stopping failed.
    /// </summary>
    private static void StopWriteLoop()
    {
        try
        {
            writeLoopCts?.Cancel();

            try
            {
                writeLoopTask?.Wait(); // Completer loop
            }
            catch (AggregateException aggregateException)
            {
                foreach (var innerException in aggregateException.InnerExceptions)
                {
                    // Cancellation of the task is expected during shutdown, so only other inner
                    // exceptions are logged.
                    if (innerException is not TaskCanceledException)
                    {
                        Logger.Log("LogProcessor - Error stopping write loop: " + innerException.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log("LogProcessor - Error stopping write loop: " + ex.Message);
            }

            writeLoopTask?.Dispose();
            writeLoopCts?.Dispose();
        }
        catch (Exception ex)
        {
            Logger.Log("LogProcessor - Error in StopWriteLoop: " + ex.Message);
        }
        finally
        {
            // Nulling these makes IsWriteLoopRunning report false and lets a later StartWriteLoop
            // skip waiting on a disposed task.
            writeLoopCts = null;
            writeLoopTask = null;

            try
            {
                sslStream?.Dispose();
                tcpClient?.Close();
                tcpClient?.Dispose();
                connectionHealthTimer?.Dispose();
            }
            catch (Exception ex)
            {
                Logger.Log("LogProcessor - Error disposing resources: " + ex.Message);
            }
        }
    }

    private static void EstablishConnection(string serverIP, int serverPort)
    {
        // The write loop and the health timer can both call this; the lock keeps one connection
        // attempt at a time.
        lock (connectionLock)
        {
            isConnected = false;
            try
            {
                sslStream?.Dispose();
                tcpClient?.Close();
                tcpClient?.Dispose();
                // Connects synchronously. The old stream and client are disposed first, so a
                // failed attempt leaves no usable connection.
                tcpClient = new TcpClient(serverIP, serverPort);
                sslStream = new SslStream(tcpClient.GetStream(), false, ValidateServerCertificate, null);
                // The server IP is used as the TLS target host, so the certificate must be valid
                // for that name or address.
                sslStream.AuthenticateAsClient(serverIP);
                // Set only after the handshake succeeds, so the write loop never writes to an
                // unauthenticated stream.
                isConnected = true;
                Logger.Log("LogProcessor - Connection to remote TLS server established.");
            }
            catch (Exception ex)
            {
                isConnected = false;
                Logger.Log("LogProcessor - Failed to establish connection: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Also false when the fields are null, which is their state after StopWriteLoop.
    /// </summary>
    private static bool IsWriteLoopRunning() => writeLoopTask != null
        && !writeLoopTask.IsCompleted && !writeLoopTask.IsCanceled && !writeLoopTask.IsFaulted;

    /// <summary>
    /// Called only when !useUDP (TCP path). Checks that our write loop is still running and that the TLS
    /// connection to the analyzer is alive; re-establishes if needed so background forwarding does not stall.
    /// </summary>
    private static void CheckConnectionHealth(object? state)
    {
        try
        {
            if (!IsWriteLoopRunning())
            {
                Logger.Log("LogProcessor - Write loop not running, restarting...");
                StartWriteLoop();
            }

            if (!isConnected || sslStream == null || tcpClient == null || !tcpClient.Connected)
            {
                // Attempt reconnection
                Logger.Log("LogProcessor - Health check: Not connected, attempting to reconnect...");
                EstablishConnection(remoteServerIP, remoteServerPort);
            }
            else
            {
                try
                {
                    // The literal already ends with a newline, so EnqueueMessage sends it
                    // unchanged; like any message, it is dropped if the queue is full.
                    EnqueueMessage($"{{\"type\": \"heartbeat\", \"ts\": \"{DateTime.UtcNow:o}\"}}\n");
                }
                catch (Exception ex)
                {
                    Logger.Log("LogProcessor - Connection health check failed: " + ex.Message);

                    isConnected = false;
                    EstablishConnection(remoteServerIP, remoteServerPort);
                }
            }
        }
        catch (Exception ex)
        {
            Logger.Log("LogProcessor - Exception in CheckConnectionHealth timer: " + ex.Message);
        }
    }

    /// <summary>
    /// Accepts the certificate only when there are no policy errors. A name mismatch, an untrusted
    /// chain or a missing certificate makes AuthenticateAsClient throw, and the connection attempt
    /// fails.
    /// </summary>
    private static bool ValidateServerCertificate(
    object? sender,
    X509Certificate? cert,
    X509Chain? chain,
    SslPolicyErrors sslPolicyErrors)
    {
        return sslPolicyErrors == SslPolicyErrors.None;
    }

}
