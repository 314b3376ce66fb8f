// Stand-in for the Windows Event Log (System.Diagnostics.EventLog), compiled into WinLogProcessor
// when it is not built on Windows. Only the members WinProcessor calls. Each log is a file in the
// folder EVENTLOG_DIR names (default: EventLogs in the working folder), named after the log with
// "/" written "%4" plus ".xml", holding <Event> elements one after another as
// `wevtutil qe LOG /f:RenderedXml` prints them. Queries are XPath filters evaluated on each event
// with the event namespace left out.
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;

namespace System.Diagnostics
{
    public enum EventLogEntryType
    {
        Error = 1,
        Warning = 2,
        Information = 4,
    }

    public static class EventLog
    {
        public static void WriteEntry(string source, string message, EventLogEntryType type, int eventID)
        {
            Console.Error.WriteLine($"EventLog {source} {type} {eventID}: {message}");
        }
    }
}

namespace System.Diagnostics.Eventing.Reader
{
    public enum PathType
    {
        LogName = 1,
    }

    public class EventLogException : Exception
    {
        public EventLogException(string message) : base(message) { }
    }

    public class EventLogQuery
    {
        public EventLogQuery(string path, PathType pathType) : this(path, pathType, null) { }

        public EventLogQuery(string path, PathType pathType, string? query)
        {
            Path = path;
            Query = query;
        }

        internal string Path { get; }
        internal string? Query { get; }
        public bool ReverseDirection { get; set; }
    }

    public class EventRecord : IDisposable
    {
        private readonly XElement stored;

        internal EventRecord(XElement stored) => this.stored = stored;

        public long? RecordId =>
            long.TryParse(Plain(stored).Element("System")?.Element("EventRecordID")?.Value, out long id) ? id : null;

        public string ToXml() => stored.ToString(SaveOptions.DisableFormatting);

        public string? FormatDescription() => Plain(stored).Element("RenderingInfo")?.Element("Message")?.Value;

        // The event with every name taken out of its namespace, as the queries are written.
        internal static XElement Plain(XElement e) =>
            new XElement(e.Name.LocalName,
                e.Attributes().Where(a => !a.IsNamespaceDeclaration).Select(a => new XAttribute(a.Name.LocalName, a.Value)),
                e.Nodes().Select(n => n is XElement child ? Plain(child) : n));

        public void Dispose() { }
    }

    public class EventLogReader : IDisposable
    {
        private readonly Queue<EventRecord> matches = new();

        public EventLogReader(EventLogQuery query)
        {
            string folder = Environment.GetEnvironmentVariable("EVENTLOG_DIR") ?? "EventLogs";
            string file = System.IO.Path.Combine(folder, query.Path.Replace("/", "%4") + ".xml");
            if (!File.Exists(file))
                throw new EventLogException($"The specified channel could not be found: {query.Path}");

            var events = new List<EventRecord>();
            using (var reader = XmlReader.Create(file, new XmlReaderSettings { ConformanceLevel = ConformanceLevel.Fragment }))
            {
                reader.MoveToContent();
                while (!reader.EOF)
                {
                    if (reader.NodeType == XmlNodeType.Element && reader.LocalName == "Event")
                    {
                        var stored = (XElement)XNode.ReadFrom(reader);
                        if (query.Query == null || new XDocument(EventRecord.Plain(stored)).XPathSelectElements(query.Query).Any())
                            events.Add(new EventRecord(stored));
                    }
                    else
                    {
                        reader.Read();
                    }
                }
            }
            if (query.ReverseDirection)
                events.Reverse();
            events.ForEach(matches.Enqueue);
        }

        public EventRecord? ReadEvent() => matches.TryDequeue(out var record) ? record : null;

        public void Dispose() { }
    }
}
