using System.Collections.Concurrent;
using LorvivioStreams.Core.Database;
using LorvivioStreams.Core.Models;

namespace LorvivioStreams.Core.Services;

/// <summary>
/// Runs each enabled stream: a batch writer that saves what is ingested and hands it on to be relayed.
/// </summary>
public class StreamManager : IHostedService
{
    private readonly ConcurrentDictionary<string, StreamContext> _streams = new();
    private readonly IStreamRepository _repository;
    private readonly ILogger<StreamManager> _logger;

    public StreamManager(IStreamRepository repository, ILogger<StreamManager> logger)
    {
        _repository = repository;
        _logger = logger;
    }

    public bool TryGetStream(string streamId, out StreamContext? context) =>
        _streams.TryGetValue(streamId, out context);

    public IEnumerable<KeyValuePair<string, StreamContext>> GetAllStreams() => _streams;

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        foreach (var config in await _repository.GetAllActiveStreamsAsync())
        {
            StartStream(config);
        }
    }

    public void StartStream(StreamConfig config)
    {
        var context = new StreamContext(config);
        if (_streams.TryAdd(config.StreamId, context))
        {
            context.Workers.Add(Task.Run(() => RunBatchWriterAsync(context)));
        }
    }

    /// <summary>Ingest into a disabled stream is refused; enabling one that isn't running starts it.</summary>
    public void SetStreamEnabled(StreamConfig config, bool enabled)
    {
        config.Enabled = enabled;
        if (TryGetStream(config.StreamId, out var context))
        {
            context!.Config.Enabled = enabled;
        }
        else if (enabled)
        {
            StartStream(config);
        }
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        foreach (var context in _streams.Values)
        {
            context.IngestChannel.Writer.TryComplete();
        }
        await Task.WhenAll(_streams.Values.SelectMany(c => c.Workers)).WaitAsync(cancellationToken);
    }

    /// <summary>Saves up to BatchMaxSize messages at once, or what has come within BatchIntervalMs of the first.</summary>
    private async Task RunBatchWriterAsync(StreamContext context)
    {
        var reader = context.IngestChannel.Reader;
        while (await reader.WaitToReadAsync())
        {
            var batch = new List<IncomingMessage>();
            using (var window = new CancellationTokenSource(context.Config.BatchIntervalMs))
            {
                try
                {
                    while (batch.Count < context.Config.BatchMaxSize)
                    {
                        if (reader.TryRead(out var message)) batch.Add(message);
                        else if (!await reader.WaitToReadAsync(window.Token)) break;
                    }
                }
                catch (OperationCanceledException)
                {
                }
            }

            try
            {
                await _repository.SaveMessagesAsync(batch);
                foreach (var message in batch)
                {
                    context.RelayChannel.Writer.TryWrite(message);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Saving {Count} messages of stream {StreamId} failed", batch.Count, context.Config.StreamId);
            }
        }
        context.RelayChannel.Writer.TryComplete();
    }
}
