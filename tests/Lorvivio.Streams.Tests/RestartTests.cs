/*
 * Exercises persistence across two hosts on the same SQLite directory, and readiness after the
 * database directory is deleted; each test builds its own StreamsFactory.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using static Lorvivio.Streams.Tests.StreamsFactory;

namespace Lorvivio.Streams.Tests;

public class RestartTests
{
    [Fact]
    public async Task Stream_keeps_its_config_and_messages_across_a_restart_and_a_disabled_one_takes_messages_once_enabled()
    {
        string directory;
        await using (var first = new StreamsFactory())
        {
            directory = first.Directory;
            // A 60 s batch interval means the kept message is only saved when the first host stops
            // and its ingest channel completes.
            var client = await first.CreateStreamAsync("kept", new { retentionHours = 48, batchIntervalMs = 60000 });
            await first.CreateStreamAsync("paused");
            Assert.Equal(200, await Send(client, "/admin/streams/paused/disable", HttpMethod.Put));
            var refused = await client.PostAsync("/streams/paused/ingest", new StringContent("x"));
            Assert.Equal("Stream disabled", (await refused.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("error").GetString());
            Assert.Equal(404, await Send(client, "/admin/streams/missing/disable", HttpMethod.Put));
            await Send(client, "/streams/kept/ingest");
        }

        // The internal constructor reuses the first host's directory; disposing the first factory
        // has already cleared pooled connections.
        await using var second = new StreamsFactory(directory);
        var again = second.CreateClient();
        Assert.Equal(48, await Get(again, "/admin/streams/kept", "retentionHours"));
        Assert.Equal(1, await StatAsync(again, "kept"));
        // StartAsync loads only enabled rows, so the paused stream isn't running after the restart
        // and its ingest answers 404.
        Assert.Equal(404, await Send(again, "/streams/paused/ingest"));
        await Send(again, "/admin/streams/paused/enable", HttpMethod.Put);
        // A 202 shows the enable call started the stream.
        Assert.Equal(202, await Send(again, "/streams/paused/ingest"));
    }

    [Fact]
    public async Task Health_answers_and_readiness_fails_when_the_database_cannot_be_opened()
    {
        await using var factory = new StreamsFactory();
        var client = factory.CreateClient();
        Assert.Contains("healthy", await client.GetStringAsync("/health"));
        Assert.Equal(200, await Send(client, "/health/ready", HttpMethod.Get));
        // Clearing pools closes pooled connections, so the database file isn't held open when its
        // directory is deleted.
        SqliteConnection.ClearAllPools();
        Directory.Delete(factory.Directory, true);
        Assert.Equal(503, await Send(client, "/health/ready", HttpMethod.Get));
    }
}
