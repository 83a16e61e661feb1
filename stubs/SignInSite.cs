// Stand-in for the site's sign-in service, which cannot be had here: a small HTTP server on
// 127.0.0.1 that serves the app's sign-in API with real state. A flow gets a random id and secret;
// visiting its connect page approves it (or refuses it with karar=reddet); the app's poll then gets
// a random session token once. Flows expire after their lifetime and unknown flows are refused.
// Files under an optional folder are served at /dosyalar/NAME, for downloads.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Zenvora.Stubs;

public sealed class SignInSite : IDisposable
{
    private sealed class Flow(string secret, DateTime expires)
    {
        public string Secret { get; } = secret;
        public DateTime Expires { get; } = expires;
        public bool? Approved { get; set; }
    }

    private readonly HttpListener listener = new();
    private readonly ConcurrentDictionary<string, Flow> flows = new();
    private readonly TimeSpan lifetime;
    private readonly int interval;
    private readonly int maxAge;
    private readonly string? files;

    public SignInSite(TimeSpan lifetime, int interval = 1, int maxAge = 86400, string? files = null)
    {
        this.lifetime = lifetime;
        this.interval = interval;
        this.maxAge = maxAge;
        this.files = files;
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Origin = "http://127.0.0.1:" + port;
        listener.Prefixes.Add(Origin + "/");
        listener.Start();
        _ = Serve();
    }

    public string Origin { get; }

    private async Task Serve()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync(); }
            catch (Exception) { return; }
            try { Answer(context); }
            catch (Exception) { context.Response.StatusCode = 500; }
            finally { try { context.Response.Close(); } catch (Exception) { } }
        }
    }

    private void Answer(HttpListenerContext context)
    {
        var request = context.Request;
        var response = context.Response;
        var path = request.Url!.AbsolutePath;
        if (request.HttpMethod == "POST" && path == "/api/uygulama/giris")
        {
            var id = Random(16);
            var secret = Random(32);
            flows[id] = new Flow(secret, DateTime.UtcNow + lifetime);
            Write(response, 200, "application/json", $"{{\"flow\":\"{id}\",\"secret\":\"{secret}\",\"expiresIn\":{Math.Max(1, (int)lifetime.TotalSeconds)},\"interval\":{interval}}}");
        }
        else if (request.HttpMethod == "POST" && path.StartsWith("/api/uygulama/giris/", StringComparison.Ordinal))
        {
            var id = path.Substring("/api/uygulama/giris/".Length);
            if (!flows.TryGetValue(id, out var flow) || flow.Secret != request.Headers["X-Flow-Secret"]) { response.StatusCode = 404; return; }
            if (DateTime.UtcNow > flow.Expires) { flows.TryRemove(id, out _); response.StatusCode = 410; return; }
            if (flow.Approved is null) { response.StatusCode = 202; return; }
            // The answer is given once: an approved or refused flow is then forgotten.
            flows.TryRemove(id, out _);
            if (flow.Approved == false) { response.StatusCode = 403; return; }
            Write(response, 200, "application/json", $"{{\"token\":\"{Random(32)}\",\"maxAge\":{maxAge}}}");
        }
        else if (request.HttpMethod == "GET" && path == "/uygulama/bagla")
        {
            var id = request.QueryString["flow"] ?? "";
            if (!flows.TryGetValue(id, out var flow) || DateTime.UtcNow > flow.Expires) { Write(response, 404, "text/html; charset=utf-8", "<p>Bu bağlantı geçersiz veya süresi dolmuş.</p>"); return; }
            flow.Approved = request.QueryString["karar"] != "reddet";
            Write(response, 200, "text/html; charset=utf-8", flow.Approved == true ? "<p>Uygulama bağlandı. Uygulamaya dönebilirsin.</p>" : "<p>Giriş reddedildi.</p>");
        }
        else if (request.HttpMethod == "GET" && files != null && path.StartsWith("/dosyalar/", StringComparison.Ordinal)
            && Path.GetFileName(path) is { Length: > 0 } name && File.Exists(Path.Combine(files, name)))
        {
            var bytes = File.ReadAllBytes(Path.Combine(files, name));
            response.ContentType = "application/octet-stream";
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
        }
        else response.StatusCode = 404;
    }

    private static void Write(HttpListenerResponse response, int status, string type, string text)
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        response.StatusCode = status;
        response.ContentType = type;
        response.ContentLength64 = bytes.Length;
        response.OutputStream.Write(bytes, 0, bytes.Length);
    }

    private static string Random(int bytes)
    {
        var buffer = new byte[bytes];
        using (var generator = System.Security.Cryptography.RandomNumberGenerator.Create()) generator.GetBytes(buffer);
        return string.Concat(buffer.Select(value => value.ToString("x2")));
    }

    public void Dispose() => listener.Close();
}
