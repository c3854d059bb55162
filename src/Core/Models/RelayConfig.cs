namespace LorvivioStreams.Core.Models;

/// <summary>
/// An HTTP endpoint that a stream's messages are relayed to; Headers is a JSON object.
/// </summary>
public class RelayConfig
{
    public long ConfigId { get; set; }
    public string StreamId { get; set; } = "";
    public string EndpointUrl { get; set; } = "";
    public string HttpMethod { get; set; } = "POST";
    public string? Headers { get; set; }
    public int TimeoutMs { get; set; }
    public int RetryAttempts { get; set; }
    public int RetryBackoffMs { get; set; }
    public bool Enabled { get; set; }
}
