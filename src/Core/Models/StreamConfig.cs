/*
 * Row of the Streams table, read and written by Dapper by name; ChannelCapacity bounds the ingest
 * channel, and OrderingRequired limits the stream to a single relay worker.
 */
namespace LorvivioStreams.Core.Models;

/// <summary>
/// A named stream and its settings; timestamps are unix milliseconds.
/// </summary>
public class StreamConfig
{
    public string StreamId { get; set; } = "";
    public string? DisplayName { get; set; }
    public bool OrderingRequired { get; set; }
    public int RetentionHours { get; set; }
    public string? OtelEndpoint { get; set; }
    public string? OtelHeaders { get; set; }
    public int ChannelCapacity { get; set; }
    public int BatchIntervalMs { get; set; }
    public int BatchMaxSize { get; set; }
    public int RelayWorkerCount { get; set; }
    public long CreatedAt { get; set; }
    public bool Enabled { get; set; }
}
