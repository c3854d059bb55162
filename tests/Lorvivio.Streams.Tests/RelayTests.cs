/*
 * Checks relay delivery end to end against a local HttpListener that records each request's path,
 * method, content type, X-Token header and body. xUnit builds a new instance, listener and record
 * queue for each test, while the StreamsFactory fixture and its database are shared, so each test
 * uses its own stream ids. Tests wait on recorded request counts, then read the stream's
 * unprocessed count.
 */
using System.Collections.Concurrent;
using System.Net;
using static Lorvivio.Streams.Tests.StreamsFactory;

namespace Lorvivio.Streams.Tests;

/// <summary>Relays to an HttpListener: 500 on /fail, late on /slow, else 200.</summary>
public class RelayTests : IClassFixture<StreamsFactory>, IDisposable
{
    private readonly StreamsFactory _factory;
    private readonly HttpListener _listener = new();
    private readonly ConcurrentQueue<(string Path, string Method, string? ContentType, string? Token, string Body)> _received = new();
    private readonly string _url;

    public RelayTests(StreamsFactory factory)
    {
        _factory = factory;
        // Binding a TcpListener to port 0 picks a free port, which is released again before
        // HttpListener claims it.
        var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        _url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        _listener.Prefixes.Add(_url);
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                var context = await _listener.GetContextAsync();
                var (request, path) = (context.Request, context.Request.Url!.AbsolutePath);
                _received.Enqueue((path, request.HttpMethod, request.ContentType, request.Headers["X-Token"], await new StreamReader(request.InputStream).ReadToEndAsync()));
                // The 1000 ms delay outlasts the 200 ms relay timeout of the late test.
                if (path == "/slow") await Task.Delay(1000);
                context.Response.StatusCode = path == "/fail" ? 500 : 200;
                context.Response.Close();
            }
        });
    }

    /// <summary>
    /// Closing the listener ends the accept loop.
    /// </summary>
    public void Dispose() => _listener.Close();

    private List<string> BodiesAt(string path) => _received.Where(r => r.Path == path).Select(r => r.Body).ToList();

    private async Task<long> UnprocessedAfterAsync(HttpClient client, string streamId, string path, int tries)
    {
        // Polls until the path has at least the given number of requests, waits 300 ms more so any
        // extra retry would arrive, then asserts the exact count.
        await StatAsync(client, streamId, done: async () => BodiesAt(path).Count >= tries);
        await Task.Delay(300);
        Assert.Equal(tries, BodiesAt(path).Count);
        return await StatAsync(client, streamId, "unprocessed_count");
    }

    [Fact]
    public async Task Message_reaches_both_relays_with_method_headers_and_body_and_is_processed()
    {
        var client = await _factory.CreateStreamAsync("delivered", null, new { endpointUrl = _url + "a" },
            new { endpointUrl = _url + "b", httpMethod = "put", headers = new Dictionary<string, string> { ["X-Token"] = "t" } });
        await Send(client, "/streams/delivered/ingest", body: "hello");

        // An unprocessed count of 0 means both relay calls succeeded, since marking waits for all
        // of them.
        Assert.Equal(0, await UnprocessedAfterAsync(client, "delivered", "/b", 1));
        // The default content type of StringContent is passed on unchanged, and /a gets the POST
        // default with no token.
        Assert.Equal(("/a", "POST", "text/plain; charset=utf-8", null, "hello"), Assert.Single(_received, r => r.Path == "/a"));
        Assert.Equal(("/b", "PUT", "text/plain; charset=utf-8", "t", "hello"), Assert.Single(_received, r => r.Path == "/b"));
        Assert.Equal(1, await Get(client, "/admin/streams/delivered/metrics", "messagesRelayed"));
        Assert.Contains("lorvivio_streams_messages_relayed_total{stream=\"delivered\"} 1", await client.GetStringAsync("/metrics"));
    }

    [Fact]
    public async Task Failing_and_late_relays_get_1_plus_RetryAttempts_tries_and_leave_the_message_unprocessed()
    {
        // With retryAttempts 2, the 500 answers give 3 tries; the late relay's 200 ms timeout with
        // retryAttempts 1 gives 2 tries, both cut short.
        var client = await _factory.CreateStreamAsync("failing", null, new { endpointUrl = _url + "fail", retryAttempts = 2, retryBackoffMs = 100 });
        await _factory.CreateStreamAsync("late", null, new { endpointUrl = _url + "slow", retryAttempts = 1, retryBackoffMs = 100, timeoutMs = 200 });
        await Send(client, "/streams/failing/ingest");
        await Send(client, "/streams/late/ingest");

        Assert.Equal(1, await UnprocessedAfterAsync(client, "failing", "/fail", 3));
        Assert.Equal(1, await UnprocessedAfterAsync(client, "late", "/slow", 2));
    }

    [Fact]
    public async Task Ordered_stream_delivers_in_the_order_ingested()
    {
        // orderingRequired overrides relayWorkerCount 8 down to one worker, and batchMaxSize 1
        // saves each message in its own batch.
        var client = await _factory.CreateStreamAsync("ordered", new { orderingRequired = true, relayWorkerCount = 8, batchMaxSize = 1 },
            new { endpointUrl = _url + "ordered" });
        var sent = Enumerable.Range(1, 30).Select(i => $"m{i}").ToList();
        foreach (var body in sent) await Send(client, "/streams/ordered/ingest", body: body);

        Assert.Equal(0, await UnprocessedAfterAsync(client, "ordered", "/ordered", sent.Count));
        Assert.Equal(sent, BodiesAt("/ordered"));
    }
}
