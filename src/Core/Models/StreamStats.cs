namespace LorvivioStreams.Core.Models;

/// <summary>
/// Counts of a stream's stored messages; timestamps are unix milliseconds.
/// </summary>
public class StreamStats
{
    public string StreamId { get; set; } = "";
    public long MessageCount { get; set; }
    public long UnprocessedCount { get; set; }
    public long OldestMessageAt { get; set; }
    public long NewestMessageAt { get; set; }
}
