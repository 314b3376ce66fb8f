/*
 * Holds one event log record as string fields plus a string dictionary, and registers the type
 * with a source-generated System.Text.Json context so it serializes without runtime reflection.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WinLogProcessor;

public class EventLogEntryData
{
    public string? EventID { get; set; }
    public string? Provider { get; set; }
    public string? TimeCreated { get; set; }
    public string? EventRecordID { get; set; }
    public string? Computer { get; set; }
    public string? Hostname { get; set; }
    public string? Message { get; set; }
    /// <summary>
    /// Stays null until assigned, since it has no initializer.
    /// </summary>
    public Dictionary<string, string>? Data { get; set; }
    /// <summary>
    /// Unlike the others it is non-nullable, yet it also has no initializer.
    /// </summary>
    public string tid { get; set; }
}

// Source-generated JSON context for AOT compatibility
[JsonSerializable(typeof(EventLogEntryData))]
public partial class WinLogJsonContext : JsonSerializerContext
{
}
