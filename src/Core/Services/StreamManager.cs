/*
 * Runs each started stream as background tasks joined by two channels. Posted messages enter the
 * bounded ingest channel. One batch writer per stream saves them in batches through the stream
 * repository and writes the saved messages to the unbounded relay channel, from which relay
 * workers send each message to the stream's enabled relays. Running streams sit in a concurrent
 * dictionary keyed by StreamId. StopAsync completes the ingest channels before cancelling the
 * shared stopping token, so messages already queued are still saved.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using LorvivioStreams.Core.Database;
using LorvivioStreams.Core.Models;

namespace LorvivioStreams.Core.Services;

/// <summary>
/// Runs each enabled stream: a batch writer that saves what is ingested and hands it on to its relay workers.
/// </summary>
public class StreamManager : IHostedService
{
    /// <summary>
    /// Entries are only added, never removed, in this class.
    /// </summary>
    private readonly ConcurrentDictionary<string, StreamContext> _streams = new();
    /// <summary>
    /// Relay workers wait on this token; batch writers don't.
    /// </summary>
    private readonly CancellationTokenSource _stopping = new();
    private readonly IStreamRepository _repository;
    private readonly IRelayRepository _relays;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger<StreamManager> _logger;

    public StreamManager(IStreamRepository repository, IRelayRepository relays, IHttpClientFactory httpClientFactory, ILogger<StreamManager> logger)
    {
        _repository = repository;
        _relays = relays;
        _httpClientFactory = httpClientFactory;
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
        // A second call for an id that is already running starts nothing and drops the new
        // context.
        if (_streams.TryAdd(config.StreamId, context))
        {
            context.Workers.Add(Task.Run(() => RunBatchWriterAsync(context)));
            // An ordered stream gets one worker, so the relay channel is read in save order; for
            // example, RelayWorkerCount 8 gives 8 workers, or 1 when OrderingRequired is set.
            for (var i = config.OrderingRequired ? 1 : config.RelayWorkerCount; i > 0; i--)
            {
                context.Workers.Add(Task.Run(() => RunRelayWorkerAsync(context)));
            }
        }
    }

    /// <summary>Ingest into a disabled stream is refused; enabling one that isn't running starts it.</summary>
    public void SetStreamEnabled(StreamConfig config, bool enabled)
    {
        config.Enabled = enabled;
        if (TryGetStream(config.StreamId, out var context))
        {
            // The running context may hold its own config instance loaded at start, so it is
            // updated as well.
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
            // Batch writers wait without a token, so completing ingest lets them save what is
            // queued and then exit.
            context.IngestChannel.Writer.TryComplete();
        }
        _stopping.Cancel();
        // WaitAsync only bounds how long shutdown waits; it doesn't stop the tasks.
        await Task.WhenAll(_streams.Values.SelectMany(c => c.Workers)).WaitAsync(cancellationToken);
    }

    /// <summary>Saves up to BatchMaxSize messages at once, or what has come within BatchIntervalMs of the first.</summary>
    private async Task RunBatchWriterAsync(StreamContext context)
    {
        var reader = context.IngestChannel.Reader;
        while (await reader.WaitToReadAsync())
        {
            var batch = new List<IncomingMessage>();
            // The window opens once a message is available. For example, with BatchMaxSize 2 and
            // 60000 ms, three quick messages give a batch of two at once, while the third waits up
            // to a minute.
            using (var window = new CancellationTokenSource(context.Config.BatchIntervalMs))
            {
                try
                {
                    while (batch.Count < context.Config.BatchMaxSize)
                    {
                        // An expired window throws and the empty catch ends the batch; a completed
                        // channel makes the wait return false, so a stopping stream saves its
                        // batch at once.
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
                // If saving fails, the batch is only logged, never relayed or retried.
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
        // Lets the relay workers' waits return false once the channel is empty, unless the
        // stopping token ends them first.
        context.RelayChannel.Writer.TryComplete();
    }

    /// <summary>Relays each saved message to every enabled relay of its stream; marks it processed when all took it.</summary>
    private async Task RunRelayWorkerAsync(StreamContext context)
    {
        var reader = context.RelayChannel.Reader;
        try
        {
            while (await reader.WaitToReadAsync(_stopping.Token))
            {
                // Another worker may have taken the message since the wait returned.
                if (!reader.TryRead(out var message)) continue;
                try
                {
                    var relays = await _relays.GetEnabledRelayConfigsAsync(message.StreamId);
                    // Relays are read per message and called in parallel; with none enabled, the
                    // message stays unprocessed and uncounted.
                    if (relays.Count > 0 && (await Task.WhenAll(relays.Select(r => RelayAsync(r, message)))).All(ok => ok))
                    {
                        await _repository.MarkMessageProcessedAsync(message.Id);
                        Interlocked.Increment(ref context.TotalMessagesRelayed);
                    }
                }
                catch (Exception ex)
                {
                    // The message is then dropped from relaying and stays unprocessed.
                    _logger.LogError(ex, "Relaying message {MessageId} of stream {StreamId} failed", message.Id, message.StreamId);
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>Tries up to 1 + RetryAttempts times, waiting RetryBackoffMs before the first retry and twice as long before each next.</summary>
    private async Task<bool> RelayAsync(RelayConfig relay, IncomingMessage message)
    {
        // This named client has an infinite Timeout, so TimeoutMs below is the only time limit.
        var client = _httpClientFactory.CreateClient("relay");
        var headers = relay.Headers is null ? [] : JsonSerializer.Deserialize<Dictionary<string, string>>(relay.Headers)!;
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                using var request = new HttpRequestMessage(new HttpMethod(relay.HttpMethod), relay.EndpointUrl)
                {
                    Content = new ByteArrayContent(message.Payload)
                };
                request.Content.Headers.TryAddWithoutValidation("Content-Type", message.ContentType);
                foreach (var (name, value) in headers)
                {
                    request.Headers.TryAddWithoutValidation(name, value);
                }
                // Exceeding TimeoutMs cancels the send; the catch below counts that as a failed
                // try, as the code does for any non-2xx status.
                using var timeout = new CancellationTokenSource(relay.TimeoutMs);
                using var response = await client.SendAsync(request, timeout.Token);
                if (response.IsSuccessStatusCode) return true;
                _logger.LogWarning("Relay {Url} answered {Status} to message {MessageId}", relay.EndpointUrl, (int)response.StatusCode, message.Id);
            }
            catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException)
            {
                _logger.LogWarning("Relay {Url} failed for message {MessageId}: {Error}", relay.EndpointUrl, message.Id, ex.Message);
            }

            if (attempt == relay.RetryAttempts)
            {
                _logger.LogError("Relay {Url} refused message {MessageId} after {Tries} tries", relay.EndpointUrl, message.Id, attempt + 1);
                return false;
            }
            // For example, RetryBackoffMs 100 and RetryAttempts 2 give waits of 100 then 200 ms,
            // and three tries in all.
            await Task.Delay(relay.RetryBackoffMs << attempt);
        }
    }
}
