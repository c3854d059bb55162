/*
 * Starts the real application in-process on a SQLite file in its own directory, and offers helpers
 * that create streams and read numbers from the admin API. The database lives in a fresh temporary
 * directory unless a directory is passed in to reopen it.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;

namespace Lorvivio.Streams.Tests;

/// <summary>The real start on a temporary SQLite file.</summary>
public class StreamsFactory : WebApplicationFactory<Program>
{
    public string Directory { get; }
    public string ConnectionString => $"Data Source={Path.Combine(Directory, "streams.db")}";

    public StreamsFactory() : this(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))) { }

    internal StreamsFactory(string directory) => Directory = System.IO.Directory.CreateDirectory(directory).FullName;

    /// <summary>
    /// Overrides the Streams connection string so the repository opens this factory's file.
    /// </summary>
    protected override void ConfigureWebHost(Microsoft.AspNetCore.Hosting.IWebHostBuilder builder) =>
        builder.ConfigureAppConfiguration((_, c) => c.AddInMemoryCollection(
            new Dictionary<string, string?> { ["ConnectionStrings:Streams"] = ConnectionString }));

    public async Task<HttpClient> CreateStreamAsync(string streamId, object? settings = null, params object[] relays)
    {
        var client = CreateClient();
        var body = JsonSerializer.SerializeToNode(settings ?? new { })!.AsObject();
        body["streamId"] = streamId;
        Assert.Equal(201, (int)(await client.PostAsJsonAsync("/admin/streams", body)).StatusCode);
        // The relay posts aren't checked, unlike the stream post above.
        foreach (var relay in relays) await client.PostAsJsonAsync($"/admin/streams/{streamId}/relays", relay);
        return client;
    }

    public static async Task<int> Send(HttpClient client, string url, HttpMethod? method = null, string body = "x") =>
        (int)(await client.SendAsync(new HttpRequestMessage(method ?? HttpMethod.Post, url) { Content = new StringContent(body) })).StatusCode;

    public static async Task<long> Get(HttpClient client, string url, string property) =>
        (await client.GetFromJsonAsync<JsonElement>(url)).GetProperty(property).GetInt64();

    /// <summary>Polls until done (or 5 s pass), then reads a figure of a stream's stats.</summary>
    public static async Task<long> StatAsync(HttpClient client, string streamId, string property = "message_count", Func<Task<bool>>? done = null)
    {
        // Polls at most 100 times at 50 ms, about 5 s; with no done callback it reads at once, and
        // a timeout falls through to a plain read.
        for (var i = 0; i < 100 && done != null && !await done(); i++) await Task.Delay(50);
        return await Get(client, $"/admin/streams/{streamId}/stats", property);
    }

    public static Task<long> CountAsync(HttpClient client, string streamId, long count) =>
        StatAsync(client, streamId, done: async () => await StatAsync(client, streamId) == count);

    public override async ValueTask DisposeAsync()
    {
        // The host stops first, so batch writers finish before the pools are cleared and the file
        // is released.
        await base.DisposeAsync();
        SqliteConnection.ClearAllPools();
    }
}
