/*
 * Covers stream creation and validation, relay creation, ingest routes, stats, metrics, retention
 * cleanup and batch timing. All tests in the class share one StreamsFactory, so every test uses
 * its own stream ids. Several checks poll stats, because messages reach the database only through
 * each stream's batch writer.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Dapper;
using LorvivioStreams.Core.Database;
using LorvivioStreams.Core.Models;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using static Lorvivio.Streams.Tests.StreamsFactory;

namespace Lorvivio.Streams.Tests;

public class StreamJobsTests(StreamsFactory factory) : IClassFixture<StreamsFactory>
{
    /// <summary>
    /// Posts the body, requires a 400, and returns the length of the errors array, one entry per
    /// refused field.
    /// </summary>
    private static async Task<int> ErrorCount(HttpClient client, string url, object body)
    {
        var response = await client.PostAsJsonAsync(url, body);
        Assert.Equal(400, (int)response.StatusCode);
        return (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("errors").GetArrayLength();
    }

    [Fact]
    public async Task Created_stream_is_listed_read_and_takes_messages_at_once_and_invalid_settings_are_refused()
    {
        var client = await factory.CreateStreamAsync("created");
        Assert.Contains("\"streamId\":\"created\"", await client.GetStringAsync("/admin/streams"));
        // 168 comes from the defaults, as the request sets no retention.
        Assert.Equal(168, await Get(client, "/admin/streams/created", "retentionHours"));
        Assert.Equal(404, await Send(client, "/admin/streams/missing", HttpMethod.Get));
        Assert.Equal(202, await Send(client, "/streams/created/ingest"));
        Assert.Equal(1, await ErrorCount(client, "/admin/streams", new { streamId = "" }));
        // Eight fields are each out of range here, and the response lists one error per field.
        Assert.Equal(8, await ErrorCount(client, "/admin/streams", new
        {
            streamId = "-bad", displayName = new string('d', 257), retentionHours = 0, otelEndpoint = "ftp://x",
            channelCapacity = 99, batchIntervalMs = 9, batchMaxSize = 0, relayWorkerCount = 33
        }));
    }

    [Fact]
    public async Task Relay_is_added_validated_and_refused_for_an_unknown_stream()
    {
        var client = await factory.CreateStreamAsync("relayed");
        var relay = new { endpointUrl = "http://127.0.0.1:9/in" };
        var created = await client.PostAsJsonAsync("/admin/streams/relayed/relays", relay);
        Assert.True((await created.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("configId").GetInt64() > 0);
        Assert.Equal(404, (int)(await client.PostAsJsonAsync("/admin/streams/missing/relays", relay)).StatusCode);
        // Each of the five settings is invalid, giving five errors.
        Assert.Equal(5, await ErrorCount(client, "/admin/streams/relayed/relays",
            new { endpointUrl = "nope", httpMethod = "HEAD", timeoutMs = 99, retryAttempts = 11, retryBackoffMs = 99 }));
    }

    [Fact]
    public async Task Ingest_stores_body_content_type_and_ordering_flag_and_is_counted()
    {
        var client = await factory.CreateStreamAsync("ingested");
        Assert.Equal(0, await StatAsync(client, "ingested"));
        // The stream can be named by the X-Stream-Id header or by the stream query parameter; with
        // neither, ingest answers 400.
        var request = new HttpRequestMessage(HttpMethod.Post, "/ingest") { Content = new StringContent("hello") };
        request.Headers.Add("X-Stream-Id", "ingested");
        request.Headers.Add("X-Ordering-Required", "true");
        Assert.Equal(202, (int)(await client.SendAsync(request)).StatusCode);
        Assert.Equal(202, await Send(client, "/ingest?stream=ingested"));
        Assert.Equal(400, await Send(client, "/ingest"));
        Assert.Equal(404, await Send(client, "/streams/missing/ingest"));

        // Waits until both messages are stored, since ingest answers 202 before the batch writer
        // saves them.
        Assert.Equal(2, await CountAsync(client, "ingested", 2));
        Assert.Equal(404, await Send(client, "/admin/streams/missing/stats", HttpMethod.Get));
        await using var connection = new SqliteConnection(factory.ConnectionString);
        // Reads the table directly to check the first saved row, ordered by Id, since ids rise in
        // save order.
        var first = await connection.QueryFirstAsync<IncomingMessage>("SELECT * FROM Messages WHERE StreamId = 'ingested' ORDER BY Id");
        Assert.Equal(("text/plain; charset=utf-8", "hello", true), (first.ContentType, System.Text.Encoding.UTF8.GetString(first.Payload), first.OrderingRequired));

        Assert.Equal(2, await Get(client, "/admin/streams/ingested/metrics", "messagesReceived"));
        Assert.Equal(404, await Send(client, "/admin/streams/missing/metrics", HttpMethod.Get));
        var text = await client.GetStringAsync("/metrics");
        Assert.Contains("lorvivio_streams_messages_received_total{stream=\"ingested\"} 2", text);
        // Besides the per-stream lines, the metrics text holds a line for the _total label.
        Assert.Contains("lorvivio_streams_messages_received_total{stream=\"_total\"}", text);
    }

    [Fact]
    public async Task Cleanup_deletes_only_messages_older_than_the_retention()
    {
        var client = await factory.CreateStreamAsync("cleaned", new { retentionHours = 1 });
        var old = DateTimeOffset.UtcNow.AddHours(-2).ToUnixTimeMilliseconds();
        // Saves straight through the repository to place a message two hours in the past, older
        // than the one-hour retention.
        await factory.Services.GetRequiredService<IStreamRepository>().SaveMessagesAsync([new IncomingMessage { StreamId = "cleaned", ReceivedAt = old }]);
        await Send(client, "/streams/cleaned/ingest");
        await CountAsync(client, "cleaned", 2);
        var cleanup = await (await client.PostAsync("/admin/streams/cleaned/cleanup", null)).Content.ReadFromJsonAsync<JsonElement>();
        // Only the back-dated message falls before the cutoff; the one just ingested is kept.
        Assert.Equal(1, cleanup.GetProperty("deletedMessages").GetInt32());
        Assert.Equal(1, await StatAsync(client, "cleaned"));
    }

    [Fact]
    public async Task Batch_writer_saves_a_full_batch_at_once_and_a_partial_one_after_its_interval()
    {
        var client = await factory.CreateStreamAsync("full", new { batchMaxSize = 2, batchIntervalMs = 60000 });
        await factory.CreateStreamAsync("partial", new { batchIntervalMs = 1500 });
        await Send(client, "/streams/partial/ingest");
        foreach (var _ in "abc") await Send(client, "/streams/full/ingest");
        // batchMaxSize 2 saves the first two messages at once; the third waits for the 60 s
        // window, so the count stays at 2.
        Assert.Equal(2, await CountAsync(client, "full", 2));
        // Read before 1.5 s have passed, the partial stream has saved nothing yet; the next poll
        // sees its one message after the interval.
        Assert.Equal(0, await StatAsync(client, "partial"));
        Assert.Equal(1, await CountAsync(client, "partial", 1));
    }
}
