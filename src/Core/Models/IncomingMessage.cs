namespace LorvivioStreams.Core.Models;

/// <summary>
/// A raw message posted into a stream; Id is set once it is saved.
/// </summary>
public class IncomingMessage
{
    public long Id { get; set; }
    public string StreamId { get; set; } = "";
    public string ContentType { get; set; } = "application/octet-stream";
    public byte[] Payload { get; set; } = [];
    public long ReceivedAt { get; set; }
    public bool OrderingRequired { get; set; }
}
