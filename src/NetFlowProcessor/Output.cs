/*
 * Holds the data shapes for processed NetFlow output: a flow record with text addresses and
 * timestamps, integer counters and nullable optional fields, and a type-and-length pair for
 * template fields. The serializer context registers these shapes, keyed by string, for
 * System.Text.Json source generation.
 */
using System;
using System.Text.Json.Serialization;
using System.Text.Json;

namespace NetFlowProcessor
{
    /// <summary>
    /// Nullable members let a missing field stay null rather than 0, so a record without a Protocol
    /// differs from one with Protocol 0.
    /// </summary>
    public class NetFlowRecord
    {
        public string SourceAddress { get; set; }
        public int SourcePort { get; set; }
        public string DestinationAddress { get; set; }
        public int DestinationPort { get; set; }
        public uint Packets { get; set; }
        public uint Bytes { get; set; }
        /// <summary>
        /// Timestamps are plain text, so their format is set by whatever code fills them.
        /// </summary>
        public string FirstSwitched { get; set; }
        public string LastSwitched { get; set; }
        public byte? PostIpTos { get; set; }
        public byte? SamplerID { get; set; }
        public byte? Direction { get; set; }
        public uint? FlowClass { get; set; }
        public byte? SrcTos { get; set; }
        public ushort? InputSnmp { get; set; }
        public ushort? OutputSnmp { get; set; }
        public byte? Protocol { get; set; }
        public string IPv4NextHop { get; set; }
        public byte? TcpFlags { get; set; }
        public byte? SrcMask { get; set; }
        public byte? DstMask { get; set; }
        public string TenantID { get; set; }
    }

    /// <summary>
    /// Type and Length are both ushort, so each ranges from 0 to 65535.
    /// </summary>
    public class FieldDefinition
    {
        public ushort Type { get; set; }
        public ushort Length { get; set; }
    }

    // Source-generated JSON context for the template store and the flow records, whose values are
    // boxed ushort, uint, byte and string.
    [JsonSerializable(typeof(Dictionary<string, List<FieldDefinition>>))]
    [JsonSerializable(typeof(Dictionary<string, object>))]
    [JsonSerializable(typeof(ushort))]
    [JsonSerializable(typeof(uint))]
    [JsonSerializable(typeof(byte))]
    [JsonSerializable(typeof(string))]
    public partial class NetFlowJsonContext : JsonSerializerContext
    {
    }
}
