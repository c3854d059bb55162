/*
 * Registers the administrative HTTP routes for streams and the relay targets attached to them,
 * plus a plain-text metrics route. Each handler takes its services by injection and works on two
 * stores: the repository holds stream and relay configuration and stored messages, while
 * StreamManager holds the running in-memory stream contexts with their channels and counters.
 * Create, enable and disable write to the repository first and then update StreamManager. The
 * metric handlers read only StreamManager, and the stats and cleanup handlers read only the
 * repository. Create and relay requests pass through validators that gather every error into one
 * 400 response rather than stopping at the first.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Http.HttpResults;
using LorvivioStreams.Core.Configuration;
using LorvivioStreams.Core.Database;
using LorvivioStreams.Core.Models;
using LorvivioStreams.Core.Services;

namespace Lorvivio.Streams.Service.Endpoints;

/// <summary>
/// Administrative API for stream management.
/// </summary>
public static partial class AdminEndpoints
{
    public static void MapAdminEndpoints(this WebApplication app)
    {
        // Every route mapped on this group is served under the /admin prefix. The global metrics
        // route is mapped on app instead, so it is served at /metrics with no prefix.
        var admin = app.MapGroup("/admin");

        // Stream CRUD
        admin.MapPost("/streams", CreateStreamAsync);
        admin.MapGet("/streams", ListStreamsAsync);
        admin.MapGet("/streams/{streamId}", GetStreamAsync);

        // Relay configuration
        admin.MapPost("/streams/{streamId}/relays", AddRelayConfigAsync);

        // Metrics
        admin.MapGet("/streams/{streamId}/metrics", GetStreamMetricsAsync);

        // Stream control
        admin.MapPut("/streams/{streamId}/disable", DisableStreamAsync);
        admin.MapPut("/streams/{streamId}/enable", EnableStreamAsync);
        admin.MapPost("/streams/{streamId}/cleanup", TriggerCleanupAsync);

        // Statistics
        admin.MapGet("/streams/{streamId}/stats", GetStreamStatsAsync);

        // Global metrics (Prometheus format)
        app.MapGet("/metrics", GetGlobalMetricsAsync);
    }

    // ==========================================================================
    // Stream Management
    // ==========================================================================

    private static async Task<IResult> CreateStreamAsync(
        CreateStreamRequest request,
        IStreamRepository repository,
        StreamManager streamManager,
        IConfiguration config)
    {
        // Validation runs before anything is persisted or started, so a rejected request changes
        // no state.
        var validationErrors = ValidateCreateStreamRequest(request);
        if (validationErrors.Count > 0)
        {
            return Results.BadRequest(new { errors = validationErrors });
        }

        // When the defaults section is missing, Get returns null and a freshly constructed
        // StreamDefaults supplies the fallback values.
        var defaults = config.GetSection("LorvivioStreams:Defaults").Get<StreamDefaults>() ?? new StreamDefaults();

        // Optional request fields that are null take the configured default. OrderingRequired is
        // the exception and falls back to false. Header maps are stored as a JSON string rather
        // than as a dictionary.
        var stream = new StreamConfig
        {
            StreamId = request.StreamId,
            DisplayName = request.DisplayName?.Trim(),
            OrderingRequired = request.OrderingRequired ?? false,
            RetentionHours = request.RetentionHours ?? defaults.RetentionHours,
            OtelEndpoint = request.OtelEndpoint,
            OtelHeaders = request.OtelHeaders != null
                ? JsonSerializer.Serialize(request.OtelHeaders)
                : null,
            ChannelCapacity = request.ChannelCapacity ?? defaults.ChannelCapacity,
            BatchIntervalMs = request.BatchIntervalMs ?? defaults.BatchIntervalMs,
            BatchMaxSize = request.BatchMaxSize ?? defaults.BatchMaxSize,
            RelayWorkerCount = request.RelayWorkerCount ?? defaults.RelayWorkerCount,
            CreatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            Enabled = true
        };

        // The stream is persisted before it is started, so if the repository call throws,
        // StartStream is never reached.
        await repository.CreateStreamAsync(stream);
        streamManager.StartStream(stream);

        // The Location header points at the GetStreamAsync route, and the body is the full stored
        // config with its defaults filled in.
        return Results.Created($"/admin/streams/{request.StreamId}", stream);
    }

    /// <summary>
    /// Every numeric field is nullable, and an `is &lt; a or &gt; b` pattern does not match null.
    /// An omitted field therefore passes validation and takes its default later, and only supplied
    /// values are range-checked.
    /// </summary>
    private static List<string> ValidateCreateStreamRequest(CreateStreamRequest request)
    {
        var errors = new List<string>();

        // StreamId validation
        if (string.IsNullOrWhiteSpace(request.StreamId))
        {
            errors.Add("StreamId is required");
        }
        else if (!StreamIdRegex().IsMatch(request.StreamId))
        {
            errors.Add("StreamId must be 1-64 alphanumeric characters, hyphens, or underscores (cannot start/end with hyphen or underscore)");
        }

        // DisplayName validation
        if (request.DisplayName != null && request.DisplayName.Length > 256)
        {
            errors.Add("DisplayName must be 256 characters or less");
        }

        // RetentionHours validation
        if (request.RetentionHours is < 1 or > 8760)
        {
            errors.Add("RetentionHours must be between 1 and 8760");
        }

        // ChannelCapacity validation
        if (request.ChannelCapacity is < 100 or > 1_000_000)
        {
            errors.Add("ChannelCapacity must be between 100 and 1,000,000");
        }

        // BatchIntervalMs validation
        if (request.BatchIntervalMs is < 10 or > 60000)
        {
            errors.Add("BatchIntervalMs must be between 10 and 60,000");
        }

        // BatchMaxSize validation
        if (request.BatchMaxSize is < 1 or > 10000)
        {
            errors.Add("BatchMaxSize must be between 1 and 10,000");
        }

        // RelayWorkerCount validation
        if (request.RelayWorkerCount is < 1 or > 32)
        {
            errors.Add("RelayWorkerCount must be between 1 and 32");
        }

        // OtelEndpoint validation
        if (request.OtelEndpoint != null && !UrlRegex().IsMatch(request.OtelEndpoint))
        {
            errors.Add("OtelEndpoint must be a valid HTTP/HTTPS URL");
        }

        return errors;
    }

    /// <summary>
    /// The first alternative covers IDs of 2 to 64 characters: an alphanumeric start and end with
    /// up to 62 letters, digits, hyphens or underscores between them. The second alternative covers
    /// a single alphanumeric character. For example, "a-b" and "x" match, while "-ab", "ab_" and
    /// any 65-character ID fail.
    /// </summary>
    [GeneratedRegex(@"^[a-zA-Z0-9][a-zA-Z0-9_-]{0,62}[a-zA-Z0-9]$|^[a-zA-Z0-9]$")]
    private static partial Regex StreamIdRegex();

    [GeneratedRegex(@"^https?://[^\s/$.?#].[^\s]*$", RegexOptions.IgnoreCase)]
    private static partial Regex UrlRegex();

    private static async Task<IResult> ListStreamsAsync(IStreamRepository repository)
    {
        var streams = await repository.GetAllActiveStreamsAsync();
        return Results.Ok(streams);
    }

    private static async Task<IResult> GetStreamAsync(
        string streamId,
        IStreamRepository repository)
    {
        // Unlike the other lookups in this class, a missing stream here returns 404 with no error
        // body.
        var stream = await repository.GetStreamAsync(streamId);
        return stream is not null ? Results.Ok(stream) : Results.NotFound();
    }

    public record CreateStreamRequest(
        string StreamId,
        string? DisplayName = null,
        bool? OrderingRequired = null,
        int? RetentionHours = null,
        string? OtelEndpoint = null,
        Dictionary<string, string>? OtelHeaders = null,
        int? ChannelCapacity = null,
        int? BatchIntervalMs = null,
        int? BatchMaxSize = null,
        int? RelayWorkerCount = null
    );

    // ==========================================================================
    // Relay Configuration
    // ==========================================================================

    public record AddRelayRequest(
        string EndpointUrl,
        string? HttpMethod = null,
        Dictionary<string, string>? Headers = null,
        int? TimeoutMs = null,
        int? RetryAttempts = null,
        int? RetryBackoffMs = null
    );

    /// <summary>
    /// The stream's existence is checked before the body is validated. An unknown stream with an
    /// invalid body therefore gets 404, not 400.
    /// </summary>
    private static async Task<IResult> AddRelayConfigAsync(
        string streamId,
        AddRelayRequest request,
        IRelayRepository repository,
        IStreamRepository streamRepository)
    {
        // Verify stream exists
        var stream = await streamRepository.GetStreamAsync(streamId);
        if (stream is null)
        {
            return Results.NotFound(new { error = "Stream not found" });
        }

        // Validate request
        var validationErrors = ValidateAddRelayRequest(request);
        if (validationErrors.Count > 0)
        {
            return Results.BadRequest(new { errors = validationErrors });
        }

        // ConfigId is left at 0 because the repository returns the identifier that goes into the
        // Location header. The timeout, retry and backoff defaults are fixed here and are not read
        // from configuration, unlike the stream defaults.
        var relay = new RelayConfig
        {
            ConfigId = 0,
            StreamId = streamId,
            EndpointUrl = request.EndpointUrl,
            HttpMethod = request.HttpMethod?.ToUpperInvariant() ?? "POST",
            Headers = request.Headers != null
                ? JsonSerializer.Serialize(request.Headers)
                : null,
            TimeoutMs = request.TimeoutMs ?? 5000,
            RetryAttempts = request.RetryAttempts ?? 3,
            RetryBackoffMs = request.RetryBackoffMs ?? 1000,
            Enabled = true
        };

        var configId = await repository.CreateRelayConfigAsync(relay);

        // The response body carries only the new identifier, not the stored relay config.
        return Results.Created($"/admin/streams/{streamId}/relays/{configId}", new { configId });
    }

    private static List<string> ValidateAddRelayRequest(AddRelayRequest request)
    {
        var errors = new List<string>();

        // EndpointUrl validation
        if (string.IsNullOrWhiteSpace(request.EndpointUrl))
        {
            errors.Add("EndpointUrl is required");
        }
        else if (!UrlRegex().IsMatch(request.EndpointUrl))
        {
            errors.Add("EndpointUrl must be a valid HTTP/HTTPS URL");
        }

        // HttpMethod validation
        var validMethods = new[] { "GET", "POST", "PUT", "PATCH", "DELETE" };
        // The comparison upper-cases the input first, so "patch" and "Patch" are both accepted.
        if (request.HttpMethod != null && !validMethods.Contains(request.HttpMethod.ToUpperInvariant()))
        {
            errors.Add("HttpMethod must be GET, POST, PUT, PATCH, or DELETE");
        }

        // TimeoutMs validation
        if (request.TimeoutMs is < 100 or > 300000)
        {
            errors.Add("TimeoutMs must be between 100 and 300,000");
        }

        // RetryAttempts validation
        if (request.RetryAttempts is < 0 or > 10)
        {
            errors.Add("RetryAttempts must be between 0 and 10");
        }

        // RetryBackoffMs validation
        if (request.RetryBackoffMs is < 100 or > 60000)
        {
            errors.Add("RetryBackoffMs must be between 100 and 60,000");
        }

        return errors;
    }

    // ==========================================================================
    // Metrics
    // ==========================================================================

    private static async Task<IResult> GetStreamMetricsAsync(
        string streamId,
        StreamManager streamManager)
    {
        // The route reads only streams that StreamManager currently holds, so a stream that exists
        // in the repository but has no running context returns 404.
        if (!streamManager.TryGetStream(streamId, out var context) || context is null)
        {
            return Results.NotFound();
        }

        var metrics = new
        {
            streamId,
            messagesReceived = context.TotalMessagesReceived,
            messagesRelayed = context.TotalMessagesRelayed,
            channelUtilization = (double)context.IngestChannel.Reader.Count / context.Config.ChannelCapacity,
            relayChannelDepth = context.RelayChannel.Reader.Count
        };

        return Results.Ok(metrics);
    }

    // ==========================================================================
    // Stream Control
    // ==========================================================================

    private static async Task<IResult> DisableStreamAsync(
        string streamId,
        IStreamRepository repository,
        StreamManager streamManager)
    {
        var stream = await repository.GetStreamAsync(streamId);
        if (stream is null)
        {
            return Results.NotFound(new { error = "Stream not found" });
        }

        // The stored flag is written first and the running stream is updated second, so the
        // persisted state is changed even if the manager call throws.
        await repository.SetStreamEnabledAsync(streamId, false);
        streamManager.SetStreamEnabled(stream, false);

        return Results.Ok(new { streamId, enabled = false });
    }

    private static async Task<IResult> EnableStreamAsync(
        string streamId,
        IStreamRepository repository,
        StreamManager streamManager)
    {
        var stream = await repository.GetStreamAsync(streamId);
        if (stream is null)
        {
            return Results.NotFound(new { error = "Stream not found" });
        }

        await repository.SetStreamEnabledAsync(streamId, true);
        streamManager.SetStreamEnabled(stream, true);

        return Results.Ok(new { streamId, enabled = true });
    }

    private static async Task<IResult> TriggerCleanupAsync(
        string streamId,
        IStreamRepository repository)
    {
        var stream = await repository.GetStreamAsync(streamId);
        if (stream is null)
        {
            return Results.NotFound(new { error = "Stream not found" });
        }

        // The cutoff is a Unix time in milliseconds, taken as the retention period before now. For
        // example, with 24 hours of retention and now at 1,000,000,000,000 ms, the cutoff is
        // 1,000,000,000,000 − 86,400,000 = 999,913,600,000.
        var cutoff = DateTimeOffset.UtcNow
            .AddHours(-stream.RetentionHours)
            .ToUnixTimeMilliseconds();

        // The repository performs the deletion against this cutoff and returns a count, which is
        // reported back to the caller.
        var deleted = await repository.DeleteExpiredMessagesAsync(streamId, cutoff);

        return Results.Ok(new { streamId, deletedMessages = deleted });
    }

    // ==========================================================================
    // Statistics
    // ==========================================================================

    private static async Task<IResult> GetStreamStatsAsync(
        string streamId,
        IStreamRepository repository)
    {
        var stream = await repository.GetStreamAsync(streamId);
        if (stream is null)
        {
            return Results.NotFound(new { error = "Stream not found" });
        }

        var stats = await repository.GetStreamStatsAsync(streamId);

        // A stream with no stats row is reported with zero counts, and the two timestamp fields
        // are left out entirely rather than set to null.
        if (stats is null)
        {
            return Results.Ok(new
            {
                stream_id = streamId,
                message_count = 0,
                unprocessed_count = 0
            });
        }

        return Results.Ok(new
        {
            stream_id = stats.StreamId,
            message_count = stats.MessageCount,
            unprocessed_count = stats.UnprocessedCount,
            oldest_message_at = stats.OldestMessageAt,
            newest_message_at = stats.NewestMessageAt
        });
    }

    // ==========================================================================
    // Global Metrics (Prometheus Format)
    // ==========================================================================

    private static Task<IResult> GetGlobalMetricsAsync(StreamManager streamManager)
    {
        // The output follows the Prometheus text exposition format. Each metric family has its
        // HELP and TYPE lines written once, before any samples, which is why they come ahead of
        // the loop.
        var sb = new System.Text.StringBuilder();

        sb.AppendLine("# HELP lorvivio_streams_messages_received_total Total messages received");
        sb.AppendLine("# TYPE lorvivio_streams_messages_received_total counter");

        sb.AppendLine("# HELP lorvivio_streams_messages_relayed_total Total messages relayed");
        sb.AppendLine("# TYPE lorvivio_streams_messages_relayed_total counter");

        sb.AppendLine("# HELP lorvivio_streams_channel_depth Current channel depth");
        sb.AppendLine("# TYPE lorvivio_streams_channel_depth gauge");

        long totalReceived = 0;
        long totalRelayed = 0;

        foreach (var (streamId, context) in streamManager.GetAllStreams())
        {
            // Interlocked.Read gives an atomic read of each 64-bit counter while other threads may
            // be incrementing it.
            var received = Interlocked.Read(ref context.TotalMessagesReceived);
            var relayed = Interlocked.Read(ref context.TotalMessagesRelayed);
            var channelDepth = context.IngestChannel.Reader.Count;

            sb.AppendLine($"lorvivio_streams_messages_received_total{{stream=\"{streamId}\"}} {received}");
            sb.AppendLine($"lorvivio_streams_messages_relayed_total{{stream=\"{streamId}\"}} {relayed}");
            sb.AppendLine($"lorvivio_streams_channel_depth{{stream=\"{streamId}\"}} {channelDepth}");

            // Only the two counters are summed. Channel depth is a per-stream gauge, so it gets no
            // aggregate line.
            totalReceived += received;
            totalRelayed += relayed;
        }

        // The aggregate uses the label value "_total" inside the same metric families. For
        // example, two streams that have received 10 and 5 messages produce a "_total" sample of
        // 15. An empty manager yields only these two lines, each with the value 0.
        sb.AppendLine($"lorvivio_streams_messages_received_total{{stream=\"_total\"}} {totalReceived}");
        sb.AppendLine($"lorvivio_streams_messages_relayed_total{{stream=\"_total\"}} {totalRelayed}");

        // The handler does no asynchronous work, so it returns a completed task. The content type
        // advertises version 0.0.4 of the text format.
        return Task.FromResult<IResult>(Results.Text(sb.ToString(), "text/plain; version=0.0.4"));
    }
}
