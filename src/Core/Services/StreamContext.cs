using System.Threading.Channels;
using LorvivioStreams.Core.Models;

namespace LorvivioStreams.Core.Services;

/// <summary>
/// A running stream: its config, its channels and its counters (updated with Interlocked).
/// </summary>
public class StreamContext
{
    public StreamContext(StreamConfig config)
    {
        Config = config;
        IngestChannel = Channel.CreateBounded<IncomingMessage>(config.ChannelCapacity);
    }

    public StreamConfig Config { get; }

    /// <summary>Messages posted into the stream, read by its batch writer.</summary>
    public Channel<IncomingMessage> IngestChannel { get; }

    /// <summary>Saved messages (with their ids), waiting to be relayed.</summary>
    public Channel<IncomingMessage> RelayChannel { get; } = Channel.CreateUnbounded<IncomingMessage>();

    public long TotalMessagesReceived;
    public long TotalMessagesRelayed;

    internal List<Task> Workers { get; } = [];
}
