using System.Text.Json;

namespace Processors.Tests;

public class WinLogProcessorTests
{
    // 4720 comes after twenty other IDs, so it is queried in a later chunk than 4624 and 4625.
    private static readonly string EventIds = "4624, 4625, " + string.Join(", ", Enumerable.Range(1, 20)) + ", 4720";

    /// <summary>
    /// Builds one event in the event namespace. The record id also fills the seven-digit fraction
    /// of TimeCreated (5 gives .0000005), the user name and the message, and one Data element has
    /// no Name.
    /// </summary>
    private static string Event(int recordId, int eventId) =>
        $"<Event xmlns='http://schemas.microsoft.com/win/2004/08/events/event'><System><Provider Name='Microsoft-Windows-Security-Auditing'/>" +
        $"<EventID>{eventId}</EventID><TimeCreated SystemTime='2026-12-01T10:00:00.{recordId:D7}Z'/><EventRecordID>{recordId}</EventRecordID>" +
        $"<Computer>host1</Computer></System><EventData><Data Name='TargetUserName'>user{recordId}</Data><Data>unnamed</Data></EventData>" +
        $"<RenderingInfo Culture='en-US'><Message>Account Name:\t\tuser{recordId}</Message></RenderingInfo></Event>\n";

    /// <summary>
    /// Returns the position file so tests can wait for the id saved after sending.
    /// </summary>
    private static string Security(Harness h, int position, params (int RecordId, int EventId)[] events)
    {
        Directory.CreateDirectory(Path.Combine(h.Dir, "EventLogs"));
        File.WriteAllText(Path.Combine(h.Dir, "EventLogs", "Security.xml"), string.Concat(events.Select(e => Event(e.RecordId, e.EventId))));
        var positionFile = Path.Combine(h.Dir, "SCollector", "lastRecordIdSecurity.txt");
        File.WriteAllText(positionFile, position.ToString());
        return positionFile;
    }

    [Fact]
    public void ListedNewSecurityEventsArriveOverUdpFromEveryChunk()
    {
        using var h = new Harness().WithCollector();
        // Starting from position 4, record 3 is older and record 8 has an unlisted id, so records
        // 5, 6 and 7 are sent and 7 is saved.
        var position = Security(h, 4, (3, 4624), (5, 4624), (6, 4720), (7, 4625), (8, 4634));
        h.Start("WinLogProcessor", "127.0.0.1", h.CollectorPort.ToString(), "ten", "true", EventIds);

        // Events from different chunks may arrive in any order. The ids are single digits, so
        // sorting them as strings works.
        var sent = new[] { h.Next(_ => true), h.Next(_ => true), h.Next(_ => true) }
            .Select(l => JsonDocument.Parse(l).RootElement).OrderBy(e => e.GetProperty("EventRecordID").GetString()).ToList();
        Assert.Equal(new[] { "4624", "4720", "4625" }, sent.Select(e => e.GetProperty("EventID").GetString()));
        var first = sent[0];
        Assert.Equal("5", first.GetProperty("EventRecordID").GetString());
        Assert.Equal("Microsoft-Windows-Security-Auditing", first.GetProperty("Provider").GetString());
        Assert.Equal("2026-12-01T10:00:00.0000005Z", first.GetProperty("TimeCreated").GetString());
        Assert.Equal("host1", first.GetProperty("Computer").GetString());
        Assert.Equal("host1", first.GetProperty("Hostname").GetString());
        // The two tabs are collapsed into one space.
        Assert.Equal("Account Name: user5", first.GetProperty("Message").GetString());
        // Only the named Data element is kept.
        Assert.Equal("""{"TargetUserName":"user5"}""", first.GetProperty("Data").GetRawText());
        Assert.Equal("ten", first.GetProperty("tid").GetString());
        Harness.WaitFor(() => File.ReadAllText(position) == "7");
        Assert.Empty(h.Lines(TimeSpan.FromSeconds(1)));
    }

    [Fact]
    public void FirstRunOnlyRecordsTheNewestRecordId()
    {
        using var h = new Harness().WithCollector();
        // Position 0 means a first run: nothing is sent, and only the newest listed id, 6, is
        // saved.
        var position = Security(h, 0, (3, 4624), (5, 4624), (6, 4720));
        h.Start("WinLogProcessor", "127.0.0.1", h.CollectorPort.ToString(), "ten", "true", EventIds);

        Harness.WaitFor(() => File.ReadAllText(position) == "6");
        Assert.Empty(h.Lines(TimeSpan.FromSeconds(1)));
    }

    [Fact]
    public void NewEventArrivesOverTlsToCollectorExample()
    {
        using var h = new Harness().WithCollector();
        Security(h, 4, (5, 4624));
        h.Start("WinLogProcessor", "127.0.0.1", h.CollectorPort.ToString(), "ten", "false", EventIds);

        // Filters on the event's first key so that any other line reaching the collector is
        // skipped.
        var line = h.Next(l => l.StartsWith("{\"EventID\""));
        Assert.Equal("5", JsonDocument.Parse(line).RootElement.GetProperty("EventRecordID").GetString());
    }
}
