/*
 * Accepts a raw HTTP body for a named stream and queues it on that stream's ingest channel as an
 * IncomingMessage, answering 202 once it is queued. The stream id comes from the route, or from
 * the X-Stream-Id header or stream query value, which then goes through the same route handler.
 * The stream must be known to StreamManager and enabled.
 */
using System.Buffers;
using LorvivioStreams.Core.Models;
using LorvivioStreams.Core.Services;

namespace Lorvivio.Streams.Service.Endpoints;

public static class IngestEndpoints
{
    public static void MapIngestEndpoints(this WebApplication app)
    {
        // Direct ingestion to specific stream
        app.MapPost("/streams/{streamId}/ingest", IngestMessageAsync)
            .DisableAntiforgery()
            .Produces(202)
            .Produces(404)
            .Produces(503);

        // Ingest to stream specified in header or query
        app.MapPost("/ingest", IngestWithHeaderAsync)
            .DisableAntiforgery()
            .Produces(202)
            .Produces(400);
    }

    private static async Task<IResult> IngestMessageAsync(
        string streamId,
        HttpContext context,
        StreamManager streamManager)
    {
        // Check if stream exists and is enabled
        if (!streamManager.TryGetStream(streamId, out var stream) || stream == null)
        {
            return Results.NotFound(new { error = "Stream not found" });
        }

        if (!stream.Config.Enabled)
        {
            return Results.BadRequest(new { error = "Stream disabled" });
        }

        // Read raw bytes from request
        var pipeReader = context.Request.BodyReader;
        var result = await pipeReader.ReadAsync();
        // AdvanceTo(Start, End) consumes nothing and marks everything as examined, so the next
        // read waits for more data and returns the whole body so far. The loop ends at end of
        // body, leaving the full request buffered in memory.
        while (!result.IsCompleted && !result.IsCanceled)
        {
            pipeReader.AdvanceTo(result.Buffer.Start, result.Buffer.End);
            result = await pipeReader.ReadAsync();
        }
        var buffer = result.Buffer;

        var message = new IncomingMessage
        {
            StreamId = streamId,
            ContentType = context.Request.ContentType ?? "application/octet-stream",
            Payload = buffer.IsSingleSegment ? buffer.FirstSpan.ToArray() : buffer.ToArray(),
            ReceivedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            OrderingRequired = stream.Config.OrderingRequired || 
                               context.Request.Headers["X-Ordering-Required"] == "true"
        };

        // Releases the buffered body, which is safe only because Payload already holds a copy.
        pipeReader.AdvanceTo(buffer.End);

        // Write to ingest channel
        try
        {
            // If the write is still waiting when the client aborts, the cancellation is reported
            // as 503 and the message is not counted.
            await stream.IngestChannel.Writer.WriteAsync(message, context.RequestAborted);
        }
        catch (OperationCanceledException)
        {
            return Results.StatusCode(503);
        }

        Interlocked.Increment(ref stream.TotalMessagesReceived);
        return Results.Accepted();
    }

    private static async Task<IResult> IngestWithHeaderAsync(HttpContext context, StreamManager streamManager)
    {
        // The header wins over the query, so "X-Stream-Id: a" with "?stream=b" targets stream a.
        var streamId = context.Request.Headers["X-Stream-Id"].FirstOrDefault()
                    ?? context.Request.Query["stream"].FirstOrDefault();

        if (string.IsNullOrEmpty(streamId))
        {
            return Results.BadRequest(new { error = "X-Stream-Id header or stream query parameter required" });
        }

        return await IngestMessageAsync(streamId, context, streamManager);
    }
}
