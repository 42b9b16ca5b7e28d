// Stand-in for the CYRETEC backend, written from this repository's callers: only the two
// diagnostics routes the bridge posts to, on 127.0.0.1. Each row or batch is kept with the
// request's metadata headers, in memory and as one JSON line in <store>/<route name>.jsonl.
using System.Collections.Concurrent;
using System.Net;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Cyretec.Backend;

public sealed record ReceivedRequest(string Route, IReadOnlyDictionary<string, string> Headers, string Body);

public sealed class DiagnosticsReceiver : IDisposable
{
    public static readonly string[] Routes = { "/api/diagnostics/crash", "/api/diagnostics/bridge-log" };

    private static readonly JsonSerializerOptions Readable = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    private readonly HttpListener _listener = new();
    private readonly string _store;

    public DiagnosticsReceiver(int port, string store)
    {
        _store = store;
        Directory.CreateDirectory(store);
        _listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public ConcurrentQueue<ReceivedRequest> Received { get; } = new();

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch { return; }
            try { Handle(context); }
            catch { context.Response.StatusCode = 500; }
            context.Response.Close();
        }
    }

    private void Handle(HttpListenerContext context)
    {
        string route = context.Request.Url.AbsolutePath;
        if (context.Request.HttpMethod != "POST" || !Routes.Contains(route))
        {
            context.Response.StatusCode = 404;
            return;
        }
        string body;
        using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
            body = reader.ReadToEnd();
        var headers = context.Request.Headers.AllKeys
            .Where(k => k.StartsWith("X-Cyretec-", StringComparison.OrdinalIgnoreCase) || k == "Authorization")
            .ToDictionary(k => k, k => context.Request.Headers[k]);
        var line = new JsonObject
        {
            ["received_at"] = DateTime.UtcNow.ToString("O"),
            ["headers"] = JsonSerializer.SerializeToNode(headers),
            ["body"] = JsonNode.Parse(body),
        };
        lock (_listener)
            File.AppendAllText(Path.Combine(_store, route.Substring(route.LastIndexOf('/') + 1) + ".jsonl"), line.ToJsonString(Readable) + "\n");
        Received.Enqueue(new ReceivedRequest(route, headers, body));
        Console.WriteLine(route + " " + string.Join(" ", headers.Select(h => h.Key + "=" + h.Value)) + " " + body.Length + " bytes");
        context.Response.StatusCode = 200;
    }

    public void Dispose() => _listener.Close();
}
