namespace LorvivioStreams.Core.Configuration;

/// <summary>
/// Stream settings used when a create request leaves them out (section LorvivioStreams:Defaults).
/// </summary>
public class StreamDefaults
{
    public int RetentionHours { get; set; } = 168;
    public int ChannelCapacity { get; set; } = 10_000;
    public int BatchIntervalMs { get; set; } = 100;
    public int BatchMaxSize { get; set; } = 100;
    public int RelayWorkerCount { get; set; } = 4;
}
