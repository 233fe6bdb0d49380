// Stand-in for the GexBot API, which can't be reached here. On 127.0.0.1 it answers
//   GET /{ticker}/classic/{period}            with DIR/{ticker}/{period}.json
//   GET /{ticker}/classic/{period}/maxchange  with DIR/{ticker}/{period}.maxchange.json
// reading the file afresh on every request; 401 when the Bearer key is wrong or missing,
// 404 when there is no such file, each with a JSON error.
using System.Collections.Concurrent;
using System.Net;
using System.Text;
using System.Text.Json;

namespace GexBotApi;

public sealed class GexBotApiServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly string _dataDir;
    private readonly string _key;

    public GexBotApiServer(string dataDir, string key, int port)
    {
        _dataDir = dataDir;
        _key = key;
        Url = $"http://127.0.0.1:{port}";
        _listener.Prefixes.Add(Url + "/");
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public string Url { get; }

    /// <summary>Paths of the requests received, in order.</summary>
    public ConcurrentQueue<string> Requests { get; } = new();

    /// <summary>Called with "path -> status" for every request answered.</summary>
    public Action<string> Log { get; set; }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); }
            catch (Exception) { return; }

            string path = ctx.Request.Url!.AbsolutePath;
            Requests.Enqueue(path);
            var (status, body) = Answer(path, ctx.Request.Headers["Authorization"]);
            Log?.Invoke($"{path} -> {status}");

            var bytes = Encoding.UTF8.GetBytes(body);
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "application/json";
            ctx.Response.ContentLength64 = bytes.Length;
            await ctx.Response.OutputStream.WriteAsync(bytes);
            ctx.Response.Close();
        }
    }

    private (int Status, string Body) Answer(string path, string authorization)
    {
        if (authorization != "Bearer " + _key)
            return (401, Error("invalid or missing API key"));

        // {ticker}/classic/{period}[/maxchange]
        var parts = path.Trim('/').Split('/');
        if (parts.Length is 3 or 4 && parts[1] == "classic" && (parts.Length == 3 || parts[3] == "maxchange"))
        {
            string file = Path.Combine(_dataDir, parts[0], parts[2] + (parts.Length == 4 ? ".maxchange" : "") + ".json");
            if (File.Exists(file))
                return (200, File.ReadAllText(file));
        }
        return (404, Error($"no data for {path}"));
    }

    private static string Error(string message) => JsonSerializer.Serialize(new { error = message });

    public void Dispose() => _listener.Close();
}
