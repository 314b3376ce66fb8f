/*
 * Reads five Windows event logs on their own threads, turns each new record's XML into a JSON
 * object and sends it to one remote endpoint over TLS or UDP. Each log has a LogData that holds
 * the highest record ID seen and the path of a text file that keeps this ID across restarts. A
 * timer per log runs a pass every 60 s that reads records past that ID, parses them in
 * ProcessEventData and puts the JSON into one bounded queue shared by all logs. A single
 * write-loop task drains that queue to the socket and reconnects when a write fails, while Main
 * restarts reader threads that exit and drains the queue at shutdown. The connection fields are
 * shared by the write loop, the health-check timer and shutdown, and two locks guard them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using System.Text.Json;
using System.Xml;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Collections.Concurrent;

namespace WinLogProcessor
{
    /// <summary>
    /// Windows Event Log processor that exclusively uses XML data from Windows Event Viewer.
    /// XML data provides structured, consistent event information for reliable processing.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    internal class WinProcessor
    {
        // Unified output stream and lock
        public static string TenantID = "tenant_id";
        /// <summary>
        /// Replaced by EstablishConnection under connectionLock, written by the TLS branch of the
        /// write loop under sslStreamLock, and closed at shutdown under sslStreamLock.
        /// </summary>
        private static SslStream? sslStream = null;
        private static TcpClient? tcpClient = null;
        /// <summary>
        /// Set to true only after a completed TLS handshake. It is cleared by a failed handshake or
        /// by any exception in the write loop, and the write loop and the health check read it
        /// without a lock.
        /// </summary>
        private static bool isConnected = false;
        /// <summary>
        /// Serialises writes to sslStream with its close at shutdown, so the stream is not closed
        /// while a write is in progress.
        /// </summary>
        private static readonly object sslStreamLock = new object();
        /// <summary>
        /// Only one write loop runs at a time, because StartWriteLoop cancels and waits for the
        /// previous loop before it starts a new one.
        /// </summary>
        private static CancellationTokenSource? writeLoopCts = null;
        private static Task? writeLoopTask = null;
        private static readonly object connectionLock = new object();
        /// <summary>
        /// Caps the number of queued messages. When the queue is full, EnqueueMessage's TryAdd
        /// fails and the message is not queued.
        /// </summary>
        private static readonly int MaxQueueSize = 1000; // adjust as needed
        /// <summary>
        /// All five readers and the health check add to this queue, and only the write-loop task
        /// takes from it.
        /// </summary>
        private static BlockingCollection<string> messageQueue = new BlockingCollection<string>(MaxQueueSize);

        /// <summary>
        /// Per-log state. The instance also serves as the monitor lock in ReadEventLogs, so passes
        /// over one log never overlap.
        /// </summary>
        public class LogData
        {
            /// <summary>
            /// A value of 0 means no position is known. The next pass then only records the newest
            /// record's ID and sends nothing.
            /// </summary>
            public long LastRecordId { get; set; }
            /// <summary>
            /// Path of the text file that holds LastRecordId as a decimal number.
            /// </summary>
            public string FileName { get; set; }
        }

        /// <summary>
        /// Runs on a log's own thread. It loads the saved position, starts the 60 s timer that does
        /// the actual reading, and then only waits for the token. Returning ends the thread, which
        /// Main's watchdog treats as an exit when cancellation has not been requested.
        /// </summary>
        public static void ReadEventLogs(string logName, LogData logData, CancellationToken token, string eventid)
        {
            // LastRecordId changes only if the file exists and parses. Otherwise it keeps the
            // value the caller set, which is 0 from Main.
            LoadLastRecordId(logName, logData, logData.FileName);

            // Timer to process logic every 60 seconds
            Timer? processingTimer = null;
            try
            {
                // A due time of 0 runs the first pass at once, then every 60 s.
                // System.Threading.Timer does not wait for a running callback, so a tick that
                // comes while a pass on the same logData still runs is skipped.
                processingTimer = new Timer(_ =>
                {
                    if (!Monitor.TryEnter(logData))
                        return;
                    try
                    {
                        // Exceptions are logged here rather than left to escape from the timer
                        // callback, so later ticks still run.
                        ProcessEventLogs(logName, logData, eventid);
                    }
                    catch (Exception ex)
                    {
                        Logger.Log($"Exception in timer callback for {logName}: {ex}");
                        EventLog.WriteEntry("SCollector", $"Exception in timer callback for {logName}: {ex}", EventLogEntryType.Error, 10);
                    }
                    finally
                    {
                        // Reached only after a successful TryEnter, because the early return above
                        // skips the whole try block.
                        Monitor.Exit(logData);
                    }
                }, null, 0, 60000);

                // Main thread can sleep or do other periodic maintenance
                while (!token.IsCancellationRequested)
                {
                    try
                    {
                        // The sleep only paces the polling of the token, so cancellation is
                        // noticed within about 500 ms. An exception from the sleep, such as an
                        // interrupt, is logged and the loop goes on.
                        Thread.Sleep(500); // Keep thread alive, can be increased
                    }
                    catch (Exception ex)
                    {
                        Logger.Log($"Exception in log handler thread ({logName}): {ex}");
                        EventLog.WriteEntry("SCollector", $"Exception in log handler thread ({logName}): {ex}", EventLogEntryType.Error, 10);
                    }
                }
            }
            finally
            {
                // Stops further ticks once the token is cancelled. A callback already running is
                // not waited for.
                processingTimer?.Dispose();
            }
        }

        /// <summary>
        /// One pass over one log. Security, System and Application are queried once per chunk of up
        /// to 20 event IDs, and any other log is queried by record ID alone. Each record's
        /// description and XML go to ProcessEventData, the position advances, and it is written to
        /// the file. A stale position found through the "array bounds" error resets the position to
        /// 0, so the next pass starts again from the newest record.
        /// </summary>
        private static void ProcessEventLogs(string logName, LogData logData, string eventid)
        {
            // Used as is only by the fallback path. For example, LastRecordId 5000 gives
            // "*[System[EventRecordID > 5000]]".
            string xpathFilter = $"*[System[EventRecordID > {logData.LastRecordId}]]";
            try
            {
                // An exact, case-sensitive match. Any other log name takes the fallback path
                // below.
                if (logName == "Security" || logName == "System" || logName == "Application")
                {
                    // Split eventId by comma and process in chunks of 20
                    var eventIdArray = eventid.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    // The IDs are split on commas and spaces, with empty entries dropped, and
                    // grouped by 20. With 45 IDs, i takes 0, 20 and 40, which gives chunks of 20,
                    // 20 and 5. An empty list gives no chunks, so the pass reads nothing and the
                    // position stays as it is.
                    var eventIdChunks = new List<List<string>>();
                    for (int i = 0; i < eventIdArray.Length; i += 20)
                    {
                        eventIdChunks.Add(eventIdArray.Skip(i).Take(20).ToList());
                    }

                    // Every chunk of one pass reads from the position the pass started at.
                    long passStart = logData.LastRecordId;
                    // Each chunk opens its own query and reader, so a failure in one chunk leaves
                    // the other chunks to run.
                    foreach (var chunk in eventIdChunks)
                    {
                        try
                        {
                            var chunkCsv = string.Join(",", chunk);
                            // For example, passStart 500 and "4624,4625" give
                            // "*[System[EventRecordID > 500 and (EventID=4624 or EventID=4625)]]".
                            xpathFilter = BuildEventQuery(passStart, chunkCsv);
                            var eventLogQuery = new EventLogQuery(logName, PathType.LogName, xpathFilter);


                            // With no saved position the query is unfiltered and reversed, so the
                            // first record read is the newest one. Its ID becomes the position,
                            // and nothing at or below it is ever sent.
                            if (passStart == 0)
                            {
                                eventLogQuery = new EventLogQuery(logName, PathType.LogName)
                                {
                                    ReverseDirection = true
                                };
                            }

                            // Disposed at the end of each chunk's iteration.
                            using var eventLogReader = new EventLogReader(eventLogQuery);
                            EventRecord? eventRecord;
                            // While passStart stays 0 for the whole pass, every chunk repeats the
                            // same step: it reads the newest record and saves its ID. The filtered
                            // read starts only on the next pass.
                            if (passStart == 0)
                            {
                                eventRecord = eventLogReader.ReadEvent();
                                if (eventRecord != null && eventRecord.RecordId.HasValue)
                                {
                                    logData.LastRecordId = eventRecord.RecordId.Value;
                                    SaveLastRecordId(logData.LastRecordId, logData.FileName);
                                }
                                // Only the newest record is read, so every older record is left
                                // unsent.
                                eventRecord?.Dispose();
                            }
                            else
                            {
                                // Records come in ascending order within one chunk, but a later
                                // chunk starts again at passStart. Math.Max keeps the highest ID
                                // across chunks. For example, with passStart 100, chunk A returns
                                // 105 and 130, and chunk B returns 110 and 120. The position stays
                                // at 130 instead of dropping to 120.
                                while ((eventRecord = eventLogReader.ReadEvent()) != null)
                                {
                                    // Each record holds a native handle, released at the end of this iteration.
                                    using var readRecord = eventRecord;
                                    string description = "";
                                    try
                                    {
                                        // A thrown error or a null result leaves the description
                                        // empty, and the record is still forwarded.
                                        description = eventRecord.FormatDescription() ?? "";
                                    }
                                    catch
                                    {
                                        description = "";
                                    }
                                    description = description.Replace("\n", "").Replace("\r", "");
                                    // Makes the spacing after each colon one space. For example,
                                    // "Logon Type:\t\t3" becomes "Logon Type: 3".
                                    string singleLineDescription = Regex.Replace(description, @":\s*", ": ");
                                    string xmlData = "";
                                    try
                                    {
                                        xmlData = eventRecord.ToXml() ?? "";
                                    }
                                    catch
                                    {
                                        xmlData = "";
                                    }
                                    // A record whose XML can't be read is not sent, but its ID
                                    // still advances the position below.
                                    if (!string.IsNullOrEmpty(xmlData))
                                    {
                                        ProcessEventData(xmlData, singleLineDescription, logData.FileName);
                                    }
                                    if (eventRecord.RecordId.HasValue)
                                    {
                                        logData.LastRecordId = Math.Max(logData.LastRecordId, eventRecord.RecordId.Value);
                                    }
                                }
                            }
                            // Runs once per chunk. Because SaveLastRecordId writes only a higher
                            // value or 0, repeated saves of the same position leave the file
                            // unchanged.
                            SaveLastRecordId(logData.LastRecordId, logData.FileName);
                        }
                        catch (EventLogException ex) when (ex.Message.Contains("array bounds", StringComparison.OrdinalIgnoreCase))
                        {
                            // Matched by the text of the exception message. The position is reset
                            // in memory and on disk, so the next pass takes the first-run path and
                            // jumps to the newest record.
                            Logger.Log($"EventLog chunk query failed with stale RecordID (log may have been cleared/rolled over). Resetting lastRecordId from {logData.LastRecordId} to 0. File: {logData.FileName}. Error: {ex.Message}");
                            EventLog.WriteEntry("SCollector", $"EventLog chunk query failed with stale RecordID for {logName}. Resetting lastRecordId from {logData.LastRecordId} to 0. File: {logData.FileName}", EventLogEntryType.Warning, 10);
                            logData.LastRecordId = 0;
                            SaveLastRecordId(0, logData.FileName);
                            // Skips the remaining chunks, since they would use the same stale
                            // passStart.
                            break;
                        }
                        catch (Exception ex)
                        {
                            // Any other error skips only this chunk. The position stays where
                            // earlier chunks left it.
                            Logger.Log($"Error processing eventid chunk: {ex}");
                            EventLog.WriteEntry("SCollector", $"Error processing eventid chunk: {ex}", EventLogEntryType.Error, 10);
                        }
                    }
                    // Keeps the listed logs out of the fallback code below.
                    return;
                }

                // Fallback for other logs
                EventLogQuery eventLogQueryDefault = new EventLogQuery(logName, PathType.LogName, xpathFilter);
                if (logData.LastRecordId == 0)
                {
                    eventLogQueryDefault = new EventLogQuery(logName, PathType.LogName)
                    {
                        ReverseDirection = true
                    };
                }

                // Disposed when the method returns, after the final save.
                using var reader = new EventLogReader(eventLogQueryDefault);
                EventRecord? record = null;
                if (logData.LastRecordId == 0)
                {
                    record = reader.ReadEvent();
                    if (record != null && record.RecordId.HasValue)
                    {
                        logData.LastRecordId = record.RecordId.Value;
                        SaveLastRecordId(logData.LastRecordId, logData.FileName);
                    }
                    record?.Dispose();
                }
                else
                {
                    // One ascending query, so the last record read has the highest ID and is
                    // assigned directly.
                    while ((record = reader.ReadEvent()) != null)
                    {
                        // Each record holds a native handle, released at the end of this iteration.
                        using var readRecord = record;
                        string description = "";
                        try
                        {
                            description = record.FormatDescription() ?? "";
                        }
                        catch
                        {
                            description = "";
                        }
                        description = description.Replace("\n", "").Replace("\r", "");
                        string singleLineDescription = Regex.Replace(description, @":\s*", ": ");
                        string xmlData = "";
                        try
                        {
                            xmlData = record.ToXml() ?? "";
                        }
                        catch
                        {
                            xmlData = "";
                        }
                        if (!string.IsNullOrEmpty(xmlData))
                        {
                            ProcessEventData(xmlData, singleLineDescription, logData.FileName);
                        }
                        if (record.RecordId.HasValue)
                        {
                            logData.LastRecordId = record.RecordId.Value;
                        }
                    }
                }
                // Also runs on the first-run path, where it writes the same value again.
                SaveLastRecordId(logData.LastRecordId, logData.FileName);
            }
            catch (EventLogException ex) when (ex.Message.Contains("array bounds", StringComparison.OrdinalIgnoreCase))
            {
                // The same reset as in the chunk path, for the fallback logs or for an error
                // raised outside a chunk.
                Logger.Log($"EventLog query failed with stale RecordID (log may have been cleared/rolled over). Resetting lastRecordId from {logData.LastRecordId} to 0. File: {logData.FileName}. Error: {ex.Message}");
                EventLog.WriteEntry("SCollector", $"EventLog query failed with stale RecordID for {logName}. Resetting lastRecordId from {logData.LastRecordId} to 0. File: {logData.FileName}", EventLogEntryType.Warning, 10);
                logData.LastRecordId = 0;
                SaveLastRecordId(0, logData.FileName);
            }
            catch (Exception ex)
            {
                // Any other error keeps the position, so the next pass retries from the same
                // record ID.
                Logger.Log($"Error building eventid,eventLogQuery: {ex}, lastRecordID: {logData.LastRecordId}, lastRecordIdFile: {logData.FileName}");
                EventLog.WriteEntry("SCollector", $"Error building eventid,eventLogQuery: {ex}, lastRecordID: {logData.LastRecordId}, lastRecordIdFile: {logData.FileName}", EventLogEntryType.Error, 10);
            }
        }

        /// <summary>
        /// Turns one record's event XML into an EventLogEntryData. Selected System fields become
        /// properties, named EventData/Data elements become the Data dictionary, and the result is
        /// serialised to JSON and queued.
        /// </summary>
        private static void ProcessEventData(string xmlData, string description, string FileName)
        {
            XmlDocument doc = new XmlDocument();
            try
            {
                // A parse error is swallowed and leaves the document empty. Every lookup below
                // then finds nothing, and an entry with only EventLogEntryData's defaults is still
                // serialised and queued.
                doc.LoadXml(xmlData);
            }
            catch { }
            XmlNamespaceManager ns = new XmlNamespaceManager(doc.NameTable);
            // Event XML elements sit in this default namespace. The XPath queries therefore need a
            // prefix bound to it, or they would match nothing.
            ns.AddNamespace("ns", "http://schemas.microsoft.com/win/2004/08/events/event");

            EventLogEntryData logEntry = new EventLogEntryData();
            Dictionary<string, string> dataFields = new Dictionary<string, string>();

            XmlNode? systemNode = doc.SelectSingleNode("/ns:Event/ns:System", ns);
            if (systemNode != null)
            {
                var eventIdNode = systemNode.SelectSingleNode("ns:EventID", ns);
                string? eventID = eventIdNode != null ? eventIdNode.InnerText : null;
                var providerNode = systemNode.SelectSingleNode("ns:Provider", ns);
                // The provider name is taken from the Name attribute, not from the element's text.
                string? provider = (providerNode != null && providerNode.Attributes != null && providerNode.Attributes["Name"] != null)
                    ? providerNode.Attributes["Name"].Value : null;
                var recordIdNode = systemNode.SelectSingleNode("ns:EventRecordID", ns);
                string? eventRecordId = recordIdNode != null ? recordIdNode.InnerText : null;
                var timeCreatedNode = systemNode.SelectSingleNode("ns:TimeCreated", ns);
                // The SystemTime attribute is passed on as the raw string from the XML, without
                // conversion.
                string? createdTime = (timeCreatedNode != null && timeCreatedNode.Attributes != null && timeCreatedNode.Attributes["SystemTime"] != null)
                    ? timeCreatedNode.Attributes["SystemTime"].Value : null;
                var computerNode = systemNode.SelectSingleNode("ns:Computer", ns);
                string? computer = computerNode != null ? computerNode.InnerText : null;
                var messageNode = systemNode.SelectSingleNode("ns:Message", ns);
                // When there is no Message element, the formatted single-line description is sent
                // instead.
                string? message = messageNode != null ? messageNode.InnerText : null;

                // For these two event IDs, the position file is deleted, while the in-memory
                // position stays the same. The next SaveLastRecordId then finds no file and writes
                // its value whatever the file held before, which bypasses the only-higher rule
                // once.
                if (eventID == "1102" || eventID == "104")
                {
                    RemoveLastRecordIdFile(FileName);
                }

                // Missing fields become empty strings, so every header property is set whenever
                // the System element exists.
                logEntry.EventID = eventID ?? string.Empty;
                logEntry.Provider = provider ?? string.Empty;
                logEntry.EventRecordID = eventRecordId ?? string.Empty;
                logEntry.TimeCreated = createdTime ?? string.Empty;
                logEntry.Computer = computer ?? string.Empty;
                // Hostname carries the same value as Computer.
                logEntry.Hostname = computer ?? string.Empty;
                // TenantID is set in Main from args[2], or keeps its initial value.
                logEntry.tid = TenantID ?? "tenant_id";
                logEntry.Message = message ?? description;
            }

            // Data elements without a Name attribute are skipped, and names that clash with the
            // header fields above are dropped. When a name appears twice, the later value replaces
            // the earlier one.
            foreach (XmlNode dataNode in doc.SelectNodes("/ns:Event/ns:EventData/ns:Data", ns))
            {
                string? nameAttr = dataNode.Attributes?["Name"]?.Value;
                string nodeValue = dataNode.InnerText;
                if (nameAttr != null && nameAttr != "EventID" && nameAttr != "Provider" &&
                    nameAttr != "TimeCreated" && nameAttr != "EventRecordID" &&
                    nameAttr != "Computer" && nameAttr != "Message")
                {
                    dataFields[nameAttr] = nodeValue;
                }
            }
            // Data is assigned only when at least one named field was found. Otherwise the
            // property keeps its default.
            if (dataFields.Count > 0)
            {
                logEntry.Data = dataFields;
            }
            // Serialises through the source-generated WinLogJsonContext metadata for
            // EventLogEntryData.
            string jsonData = JsonSerializer.Serialize(logEntry, WinLogJsonContext.Default.EventLogEntryData);
            // The entry is dropped if the queue already holds MaxQueueSize messages.
            EnqueueMessage(jsonData);
        }

        /// <summary>
        /// Builds an XPath filter for records newer than lastRecordId whose event ID is any of the
        /// comma-separated IDs. The two closing brackets close System[...] and the outer *[...].
        /// </summary>
        private static string BuildEventQuery(long lastRecordId, string inputEventIds)
        {
            string baseQuery = $"*[System[EventRecordID > {lastRecordId}";

            // Each ID is trimmed before "EventID=" is prefixed. The chunk strings are built from
            // non-empty entries, so every term has a value.
            var eventIdFilters = inputEventIds
                .Split(',')
                .Select(id => "EventID=" + id.Trim())
                .ToArray();

            string combinedFilters = string.Join(" or ", eventIdFilters);

            return baseQuery + " and (" + combinedFilters + ")]]";
        }

        /// <summary>
        /// Loads a saved position into logData. A missing or unparseable file leaves LastRecordId
        /// untouched and only logs the fact.
        /// </summary>
        private static void LoadLastRecordId(string logname, LogData logData, string lastRecordIdFile)
        {
            if (File.Exists(lastRecordIdFile))
            {
                // long.TryParse with the default style accepts leading and trailing whitespace,
                // such as a trailing newline.
                if (long.TryParse(File.ReadAllText(lastRecordIdFile), out long v))
                { logData.LastRecordId = v; return; }
                Logger.Log("Invalid RecordId in file " + lastRecordIdFile + ", starting fresh.");
                EventLog.WriteEntry("SCollector", "Invalid RecordId in file " + lastRecordIdFile + ", starting fresh.", EventLogEntryType.Error, 10);
            }
            else
            {
                Logger.Log("No previous RecordId found for " + lastRecordIdFile + ", starting fresh.");
                EventLog.WriteEntry("SCollector", "No previous RecordId found for " + lastRecordIdFile + ", starting fresh.", EventLogEntryType.Error, 10);
            }
        }

        /// <summary>
        /// Persists the position and lets it only increase, except for an explicit reset to 0. For
        /// example, a file holding 700 ignores a save of 650, while a save of 720 writes "720".
        /// Content that can't be parsed counts as 0, so any positive value replaces it.
        /// </summary>
        private static void SaveLastRecordId(long lastRecordId, string lastRecordIdFile)
        {
            try
            {
                if (lastRecordId == 0)
                {
                    // Reset requested - always write the 0
                    File.WriteAllText(lastRecordIdFile, "0");
                    return;
                }

                // Check if file exists and read current value
                if (File.Exists(lastRecordIdFile))
                {
                    // Read back on every call, so the comparison uses the value on disk, which may
                    // differ from what another LogData for the same file last wrote.
                    string currentContent = File.ReadAllText(lastRecordIdFile).Trim();
                    long currentRecordId = 0;
                    if (!string.IsNullOrEmpty(currentContent) && long.TryParse(currentContent, out long parsed))
                    {
                        currentRecordId = parsed;
                    }

                    // Only write if new recordId is greater than current
                    if (currentRecordId < lastRecordId)
                    {
                        File.WriteAllText(lastRecordIdFile, lastRecordId.ToString());
                    }
                }
                else
                {
                    // File doesn't exist, create it with initial value
                    File.WriteAllText(lastRecordIdFile, lastRecordId.ToString());
                }
            }
            catch (Exception ex)
            {
                // After any I/O error, it waits one second and repeats the same steps once. A
                // second failure is ignored, leaving the file behind the in-memory position until
                // a later save succeeds.
                Logger.Log($"Failed to save RecordId to {lastRecordIdFile}, lastRecordId: {lastRecordId}. Error: {ex.Message}. Retrying...");
                EventLog.WriteEntry("SCollector", $"Failed to save RecordId to {lastRecordIdFile}, lastRecordId: {lastRecordId}, Error: {ex.Message}. Retrying...", EventLogEntryType.Error, 10);
                Thread.Sleep(1000);
                try
                {
                    if (lastRecordId == 0)
                    {
                        File.WriteAllText(lastRecordIdFile, "0");
                        return;
                    }

                    if (File.Exists(lastRecordIdFile))
                    {
                        string currentContent = File.ReadAllText(lastRecordIdFile).Trim();
                        long currentRecordId = 0;
                        if (!string.IsNullOrEmpty(currentContent) && long.TryParse(currentContent, out long parsed))
                        {
                            currentRecordId = parsed;
                        }

                        if (currentRecordId < lastRecordId)
                        {
                            File.WriteAllText(lastRecordIdFile, lastRecordId.ToString());
                        }
                    }
                    else
                    {
                        File.WriteAllText(lastRecordIdFile, lastRecordId.ToString());
                    }
                }
                catch
                {
                    // Ignore retry failures
                }
            }
        }

        /// <summary>
        /// Deletes the position file if it exists. A failure to delete is logged and does not stop
        /// the pass.
        /// </summary>
        private static void RemoveLastRecordIdFile(string lastRecordIdFile)
        {
            try
            {
                if(File.Exists(lastRecordIdFile))
                    File.Delete(lastRecordIdFile);
            }
            catch (Exception ex)
            {
                Logger.Log("Failed to delete " + lastRecordIdFile + ". Error: " + ex.Message);
                EventLog.WriteEntry("SCollector", "Failed to delete " + lastRecordIdFile + ". Error: " + ex.Message, EventLogEntryType.Error, 10);
            }
        }

        /// <summary>
        /// Accepts the server certificate only when the platform reports no chain, name or
        /// availability errors.
        /// </summary>
        private static bool ValidateServerCertificate(object sender, X509Certificate? certificate, X509Chain? chain, SslPolicyErrors sslPolicyErrors)
        {
            return sslPolicyErrors == SslPolicyErrors.None;
        }
        /// <summary>
        /// Replaces the TCP client and TLS stream under connectionLock, so the write loop and
        /// health-check ticks never build two connections at once. It connects and completes the
        /// handshake synchronously.
        /// </summary>
        private static void EstablishConnection(string RemoteServerIP, int RemoteServerPort)
        {
            lock (connectionLock)
            {
                try
                {
                    tcpClient?.Close();
                    tcpClient = new TcpClient(RemoteServerIP, RemoteServerPort);
                    sslStream = new SslStream(tcpClient.GetStream(), false, ValidateServerCertificate, null);
                    // The certificate must match this fixed target host name, not RemoteServerIP,
                    // because a name mismatch counts as a policy error in
                    // ValidateServerCertificate.
                    sslStream.AuthenticateAsClient("collector.example");
                    // Set only once the handshake has succeeded, so the write loop won't write to
                    // a stream that is half set up.
                    isConnected = true;
                    Logger.Log("WinProcessor - SSL/TLS connection established.");
                }
                catch (Exception ex)
                {
                    // A failed attempt only clears the flag. The write loop or the next
                    // health-check tick tries again.
                    isConnected = false;
                    Logger.Log("WinProcessor - Error while establishing SSL/TLS connection: " + ex.Message);
                }
            }
        }
        /// <summary>
        /// Runs every 10 s on the health timer when TCP is in use. It reconnects when the state
        /// shows no usable connection; otherwise it queues a heartbeat message.
        /// </summary>
        private static void CheckConnectionHealth(string RemoteServerIP, int RemoteServerPort)
        {
            // TcpClient.Connected reflects the last socket operation. A dead peer is therefore
            // often detected only after a write fails.
            if (!isConnected || sslStream == null || tcpClient == null || !tcpClient.Connected)
            {
                Logger.Log("WinProcessor - Health check: Not connected, attempting to reconnect...");
                EstablishConnection(RemoteServerIP, RemoteServerPort);
                return;
            }
            try
            {
                // Send a lightweight heartbeat message
                EnqueueMessage($"{{\"type\": \"heartbeat\", \"ts\": \"{DateTime.UtcNow:o}\"}}\n");
            }
            catch (Exception ex)
            {
                Logger.Log("Connection health check failed: " + ex.Message);
                isConnected = false;
                EstablishConnection(RemoteServerIP, RemoteServerPort);
            }
        }

        /// <summary>
        /// Starts the single background task that drains messageQueue. Only the strings "True" and
        /// "true" select UDP, and every other value sends over TLS.
        /// </summary>
        private static void StartWriteLoop(string RemoteServerIP, int RemoteServerPort, string useUDP)
        {
            // Cancels and waits for any previous loop before it starts a new one, so two loops
            // never take from the queue at once.
            writeLoopCts?.Cancel();
            writeLoopTask?.Wait();
            writeLoopTask?.Dispose();
            writeLoopCts?.Dispose();

            // Created on every call and used only by the UDP branch.
            UdpClient udpClient = new UdpClient();
            writeLoopCts = new CancellationTokenSource();
            var token = writeLoopCts.Token;
            writeLoopTask = Task.Run(() =>
            {
                int failureCount = 0; // Track consecutive failures
                while (!token.IsCancellationRequested)
                {
                    try
                    {
                        // The transport is chosen again on every iteration from the same captured
                        // string.
                        if (useUDP == "True" || useUDP == "true")
                        {
                            string? msg;
                            // Waits up to 10 ms for a message. Cancellation during the wait throws
                            // OperationCanceledException, which the catch below handles before the
                            // loop condition ends the task.
                            if (messageQueue.TryTake(out msg, millisecondsTimeout: 10, cancellationToken: token))
                            {
                                byte[] dataBytes = System.Text.Encoding.UTF8.GetBytes(msg);
                                IPEndPoint remoteEndPoint = new IPEndPoint(IPAddress.Parse(RemoteServerIP), RemoteServerPort);
                                // Each message goes out as one datagram, with no newline added.
                                udpClient.Send(dataBytes, dataBytes.Length, remoteEndPoint);
                            }
                            else
                            {
                                Thread.Sleep(10);
                            }
                        }
                        else
                        {
                            if (!isConnected)
                            {
                                // After a reconnect attempt, it waits 1 s and re-checks
                                // isConnected before taking messages, so nothing is dequeued while
                                // disconnected.
                                EstablishConnection(RemoteServerIP, RemoteServerPort);
                                Thread.Sleep(1000);
                                continue;
                            }
                            string? msg;
                            // This wait takes no token, so a cancel is noticed at the loop
                            // condition within about 10 ms.
                            if (messageQueue.TryTake(out msg, millisecondsTimeout: 10))
                            {
                                // A newline ends each message, so the receiver can split the TLS
                                // stream into lines.
                                byte[] dataBytes = System.Text.Encoding.UTF8.GetBytes(msg + "\n");
                                lock (sslStreamLock)
                                {
                                    sslStream?.Write(dataBytes, 0, dataBytes.Length);
                                    sslStream?.Flush();
                                }
                            }
                            else
                            {
                                Thread.Sleep(10);
                            }
                        }
                        // Reset after any iteration that did not throw, including idle iterations.
                        failureCount = 0; // Reset failure count on success
                    }
                    catch (Exception ex)
                    {
                        // The message taken in the failing iteration is not put back in the queue.
                        Logger.Log("Windows Log Write loop error: " + ex.Message);
                        // Makes the TLS branch reconnect on the next iteration. The UDP branch
                        // does not read this flag.
                        isConnected = false;
                        failureCount++;

                        // Back off on consecutive failures
                        if (failureCount <= 10)
                        {
                            Thread.Sleep(3000); // Normal retry delay for first 10 failures
                        }
                        else
                        {
                            Thread.Sleep(10000); // Longer delay after 10 failures
                            failureCount = 0; // Reset count after long delay
                        }
                    }
                }
            }, token);
        }

        /// <summary>
        /// Cancels the write loop, waits for it, logs any inner exception other than task
        /// cancellation, and clears both fields. A second call finds null fields and does nothing.
        /// </summary>
        private static void StopWriteLoop()
        {
            try
            {
                writeLoopCts?.Cancel();
                try { writeLoopTask?.Wait(); } catch (AggregateException ae) {
                    foreach (var ex in ae.InnerExceptions)
                        if (ex is not TaskCanceledException)
                            Logger.Log("WinProcessor - Error stopping write loop: " + ex.Message);
                }
                catch (Exception ex) { Logger.Log("WinProcessor - Error stopping write loop: " + ex.Message); }
                writeLoopTask?.Dispose();
                writeLoopCts?.Dispose();
            }
            catch (Exception ex)
            {
                Logger.Log("WinProcessor - Error in StopWriteLoop: " + ex.Message);
            }
            finally
            {
                // Cleared even after an error, so a later StartWriteLoop or StopWriteLoop does not
                // reuse a disposed task or source.
                writeLoopCts = null;
                writeLoopTask = null;
            }
        }

        /// <summary>
        /// TryAdd without a timeout returns at once. The result is ignored, so a message that
        /// doesn't fit in the full queue is dropped.
        /// </summary>
        private static void EnqueueMessage(string json)
        {
            messageQueue.TryAdd(json);
        }

        /// <summary>
        /// Entry point. It reads the settings, prepares the position files, starts the write loop,
        /// the TCP health timer and one reader thread per log, and then watches the threads until
        /// cancellation, after which it shuts down in order.
        /// </summary>
        public static void Main(string[] args)
        {
            var cts = new CancellationTokenSource();
            var token = cts.Token;

            // The default list of event IDs, separated by commas and spaces. args[4] replaces it.
            string eventid = "1, 3, 4, 5, 6, 7, 8, 9, 10, 12, 13, 14, 15, 17, 18,19, 20, 21, 104, 258, 259, 260, 261, 262, 500, 517, 520, 528, 529, 530, 531, 532, 533, 534, 535, 536, 537, 538, 539, 540, 551, 552, 565, 600, 608, 609, 621, 622, 626, 627, 628, 629, 630, 636, 642, 644, 645, 647, 632, 663, 664, 671, 673, 675, 676, 677, 679, 680, 681, 682, 683, 684, 689, 690, 692, 1001, 1006, 1007, 1008, 1015, 1102, 1116, 1117, 1118, 1119, 2003, 2100, 7034, 4624, 4625, 4634, 4647, 4649, 4656, 4657, 4659, 4661, 4663, 4670, 4688, 4697, 4704, 4705, 4717, 4718, 4720, 4722, 4723, 4724, 4725, 4726, 4727, 4728, 4729, 4730, 4731, 4732, 4733, 4734, 4735, 4737, 4738, 4739, 4740, 4741, 4742, 4743, 4744, 4745, 4746, 4747, 4748, 4749, 4750, 4751, 4752, 4753, 4754, 4755, 4756, 4757, 4758, 4759, 4760, 4761, 4762, 4763, 4764, 4767, 4769, 4771, 4772, 4773, 4775, 4776, 4777, 4778, 4779, 4780, 4782, 4783, 4784, 4785, 4786, 4787, 4788, 4789, 4790, 4791, 4793, 4794, 4797, 4798, 4800, 4801, 4802, 4803, 5001, 5004, 5007, 5010, 5012, 5136, 5137, 5140, 5141, 5142, 5143, 5144, 5145, 5376, 5377, 7045, 8003, 8004, 8007, 64004";
            var remoteServerIP = "192.168.9.40";
            var useUDP = "False";
            var remotePort = 6554;
            // Arguments are applied only when there are at least four: server, port, tenant, UDP
            // flag and an optional event list. With fewer, every default stays.
            if (args.Length >= 4)
            {
                remoteServerIP = args[0];
                // An invalid or out-of-range port ends the program before any thread or connection
                // starts.
                if (!int.TryParse(args[1], out remotePort) || remotePort < 1 || remotePort > 65535)
                {
                    Logger.Log("Invalid remote server port.");
                    return;
                }
                // An empty tenant argument keeps the current TenantID.
                if (!string.IsNullOrEmpty(args[2]))
                {
                    TenantID = args[2];
                }
                useUDP = args[3]; // Default to TCP if not specified
                if (args.Length > 4)
                {
                    eventid = args[4];
                }
            }

            List<Thread> threads = new List<Thread>();
            Logger.Log("Started Windows Event Collector");

            // The position files live in a folder under Program Files, so the process needs write
            // access there.
            string programFilesPath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            var lastRecordIdFileSecurity = Path.Combine(programFilesPath, "SCollector", "lastRecordIdSecurity.txt");
            var lastRecordIdFileApplication = Path.Combine(programFilesPath, "SCollector", "lastRecordIdApplication.txt");
            var lastRecordIdFileSystem = Path.Combine(programFilesPath, "SCollector", "lastRecordIdSystem.txt");
            var lastRecordIdFileDefender = Path.Combine(programFilesPath, "SCollector", "lastRecordIdDefender.txt");
            var lastRecordIdFilePowershell = Path.Combine(programFilesPath, "SCollector", "lastRecordIdPowerShell.txt");
            var folderPath = Path.Combine(programFilesPath, "SCollector");
            if (!Directory.Exists(folderPath))
            {
                Directory.CreateDirectory(folderPath);
            }
            // Each missing file is seeded with "0", so the first pass for its log takes the
            // first-run path.
            if (!File.Exists(lastRecordIdFileSecurity))
            {
                File.WriteAllText(lastRecordIdFileSecurity, "0");
            }
            if (!File.Exists(lastRecordIdFileApplication))
            {
                File.WriteAllText(lastRecordIdFileApplication, "0");
            }
            if (!File.Exists(lastRecordIdFileSystem))
            {
                File.WriteAllText(lastRecordIdFileSystem, "0");
            }
            if (!File.Exists(lastRecordIdFileDefender))
            {
                File.WriteAllText(lastRecordIdFileDefender, "0");
            }
            if (!File.Exists(lastRecordIdFilePowershell))
            {
                File.WriteAllText(lastRecordIdFilePowershell, "0");
            }
            // These start at 0, and ReadEventLogs loads the real value from the file.
            LogData securityData = new() { LastRecordId = 0, FileName = lastRecordIdFileSecurity };
            LogData applicationData = new() { LastRecordId = 0, FileName = lastRecordIdFileApplication };
            LogData systemData = new() { LastRecordId = 0, FileName = lastRecordIdFileSystem };
            LogData defenderData = new() { LastRecordId = 0, FileName = lastRecordIdFileDefender };
            LogData powershellData = new() { LastRecordId = 0, FileName = lastRecordIdFilePowershell };
            // The thread name is the key the watchdog uses to rebuild a reader for the same log.
            Thread securityThread = new Thread(() => ReadEventLogs("Security", securityData, token, eventid)) { Name = "security" };
            Thread applicationThread = new Thread(() => ReadEventLogs("Application", applicationData, token, eventid)) { Name = "application" };
            Thread systemThread = new Thread(() => ReadEventLogs("System", systemData, token, eventid)) { Name = "system" };
            // The Defender and PowerShell logs are not in the listed names, so they take the
            // fallback path and forward every event ID.
            Thread defenderThread = new Thread(() => ReadEventLogs("Microsoft-Windows-Windows Defender/Operational", defenderData, token, eventid)) { Name = "defender" };
            Thread powershellThread = new Thread(() => ReadEventLogs("Microsoft-Windows-PowerShell/Operational", powershellData, token, eventid)) { Name = "powershell" };

            threads.Add(securityThread);
            threads.Add(applicationThread);
            threads.Add(systemThread);
            threads.Add(defenderThread);
            threads.Add(powershellThread);

            // Health check timer
            Timer? healthCheckTimer = null;

            // Add Ctrl+C handler
            Console.CancelKeyPress += (sender, e) =>
            {
                Logger.Log("Keyboard interrupt received. Exiting...");
                EventLog.WriteEntry("SCollector", "Keyboard interrupt received. Exiting...", EventLogEntryType.Information, 10);
                cts.Cancel();
                // Keeps the process alive, so the main loop sees the cancellation and shuts down
                // in order.
                e.Cancel = true; // prevent immediate process termination
            };

            // Add process exit handler
            AppDomain.CurrentDomain.ProcessExit += (sender, e) =>
            {
                // This handler stops the write loop at once and does not wait for the queue to
                // drain.
                Logger.Log("Process exit signal received. Exiting gracefully...");
                cts.Cancel();
                StopWriteLoop();
                healthCheckTimer?.Dispose();
            };

            // Start unified write loop with original queues
            StartWriteLoop(remoteServerIP, remotePort, useUDP);

            // Start health check timer (every 10 seconds) only for TCP
            if (useUDP != "True" && useUDP != "true")
            {
                // The first tick runs immediately, then every 10 s. Ticks can overlap, but
                // EstablishConnection serialises them through connectionLock.
                healthCheckTimer = new Timer(_ =>
                {
                    CheckConnectionHealth(remoteServerIP, remotePort);
                }, null, 0, 10000);
            }

            // Start log reading threads
            threads.ForEach(t => t.Start());

            // Main loop for watchdog and thread monitoring
            while (true)
            {
                // The watchdog wakes once per second, so a dead reader is replaced within about a
                // second.
                try
                {
                    Thread.Sleep(1000);
                    // Check for cancellation
                    if (token.IsCancellationRequested)
                    {
                        Logger.Log("Cancellation requested. Exiting main loop.");
                        EventLog.WriteEntry("SCollector", "Cancellation requested. Exiting main loop.", EventLogEntryType.Information, 10);
                        break;
                    }
                    // Watchdog: check for exited threads and restart if needed
                    foreach (var t in threads.ToList())
                    {
                        if (!t.IsAlive)
                        {
                            Logger.Log($"Thread {t.ManagedThreadId} has exited. Restarting...");
                            EventLog.WriteEntry("SCollector", $"Thread {t.ManagedThreadId} has exited. Restarting...", EventLogEntryType.Warning, 10);
                            // After cancellation, dead threads are left as they are and are not
                            // restarted.
                            if (token.IsCancellationRequested) continue; // Do not restart if cancellation was requested

                            Thread? newThread = null;
                            if (t.Name == "security")
                            {
                                // The new reader starts from the position last written to the
                                // file, not from the dead thread's in-memory LastRecordId.
                                LogData data = new LogData { LastRecordId = 0, FileName = lastRecordIdFileSecurity };
                                LoadLastRecordId("Security", data, lastRecordIdFileSecurity);
                                newThread = new Thread(() => ReadEventLogs("Security", data, token, eventid)) { Name = "security" };
                            }
                            else if (t.Name == "application")
                            {
                                LogData data = new LogData { LastRecordId = 0, FileName = lastRecordIdFileApplication };
                                LoadLastRecordId("Application", data, lastRecordIdFileApplication);
                                newThread = new Thread(() => ReadEventLogs("Application", data, token, eventid)) { Name = "application" };
                            }
                            else if (t.Name == "system")
                            {
                                LogData data = new LogData { LastRecordId = 0, FileName = lastRecordIdFileSystem };
                                LoadLastRecordId("System", data, lastRecordIdFileSystem);
                                newThread = new Thread(() => ReadEventLogs("System", data, token, eventid)) { Name = "system" };
                            }
                            else if (t.Name == "defender")
                            {
                                LogData data = new LogData { LastRecordId = 0, FileName = lastRecordIdFileDefender };
                                LoadLastRecordId("Microsoft-Windows-Windows Defender/Operational", data, lastRecordIdFileDefender);
                                newThread = new Thread(() => ReadEventLogs("Microsoft-Windows-Windows Defender/Operational", data, token, eventid)) { Name = "defender" };
                            }
                            else if (t.Name == "powershell")
                            {
                                LogData data = new LogData { LastRecordId = 0, FileName = lastRecordIdFilePowershell };
                                LoadLastRecordId("Microsoft-Windows-PowerShell/Operational", data, lastRecordIdFilePowershell);
                                newThread = new Thread(() => ReadEventLogs("Microsoft-Windows-PowerShell/Operational", data, token, eventid)) { Name = "powershell" };
                            }
                            // The replacement takes the dead thread's place, so the list always
                            // holds one thread per log name.
                            if (newThread != null)
                            {
                                threads.Remove(t);
                                threads.Add(newThread);
                                newThread.Start();
                            }
                            else
                            {
                                // Reached only if a thread's name matches none of the five names
                                // above.
                                Logger.Log("Unknown thread name: " + t.Name + ", cannot restart.");
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Errors are logged and the loop goes on, so the watchdog keeps running.
                    Logger.Log("Error in main loop: " + ex.Message);
                    EventLog.WriteEntry("SCollector", "Error in main loop: " + ex.Message, EventLogEntryType.Error, 10);
                }
            }

            // Wait for all log reading threads to finish
            foreach (var t in threads)
            {
                // Each reader ends within about 500 ms of cancellation, when its wait loop sees
                // the token.
                if (t.IsAlive)
                {
                    t.Join();
                }
            }

            // Shutdown: give the write loop up to 5 s to send what is still queued, stop it, then
            // close the stream and the client.
            SpinWait.SpinUntil(() => messageQueue.Count == 0, 5000);
            // The readers have stopped by now, so no new messages arrive while the loop is
            // stopped.
            StopWriteLoop();
            // Taking the write lock ensures that no write is in progress while the stream and
            // client are closed.
            lock (sslStreamLock)
            {
                try
                {
                    sslStream?.Close();
                    sslStream?.Dispose();
                }
                catch { }
                try
                {
                    tcpClient?.Close();
                    tcpClient?.Dispose();
                }
                catch { }
            }
            // Printed after the stream and client have been closed.
            Logger.Log("Shutdown complete.");
            EventLog.WriteEntry("SCollector", "Shutdown complete.", EventLogEntryType.Information, 10);
        }
    }
}
