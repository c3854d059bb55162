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

    protected override void ConfigureWebHost(Microsoft.AspNetCore.Hosting.IWebHostBuilder builder) =>
        builder.ConfigureAppConfiguration((_, c) => c.AddInMemoryCollection(
            new Dictionary<string, string?> { ["ConnectionStrings:Streams"] = ConnectionString }));

    public async Task<HttpClient> CreateStreamAsync(string streamId, object? settings = null)
    {
        var client = CreateClient();
        var body = JsonSerializer.SerializeToNode(settings ?? new { })!.AsObject();
        body["streamId"] = streamId;
        Assert.Equal(201, (int)(await client.PostAsJsonAsync("/admin/streams", body)).StatusCode);
        return client;
    }

    public static async Task<int> Send(HttpClient client, string url, HttpMethod? method = null) =>
        (int)(await client.SendAsync(new HttpRequestMessage(method ?? HttpMethod.Post, url) { Content = new StringContent("x") })).StatusCode;

    /// <summary>Polls a stream's stats until its stored count is reached (or 5 s pass).</summary>
    public static async Task<JsonElement> StatsAsync(HttpClient client, string streamId, long count = -1)
    {
        for (var i = 0; ; i++)
        {
            var stats = await client.GetFromJsonAsync<JsonElement>($"/admin/streams/{streamId}/stats");
            if (count < 0 || stats.GetProperty("message_count").GetInt64() == count || i == 100) return stats;
            await Task.Delay(50);
        }
    }

    public override async ValueTask DisposeAsync()
    {
        await base.DisposeAsync();
        SqliteConnection.ClearAllPools();
    }
}
