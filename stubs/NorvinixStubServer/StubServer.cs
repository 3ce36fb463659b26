// STAND-IN: this file hosts the stand-ins for the project's real file server (/api/) and
// sign-in service (/oidc/), which cannot be had here, on http://127.0.0.1:PORT/ with HttpListener.
// Tests can host it in-process: new StubServer(port, folder).Start(), then IssueAccessToken().
using System.Net;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace NorvinixStubServer;

public class StubServer : IDisposable
{
    /// <summary>Header in which the client sends its request key; it is copied into the audit events the request causes.</summary>
    public const string RequestKeyHeader = "X-Request-Key";

    private readonly HttpListener listener = new();
    private readonly FileStore store;
    private readonly OidcProvider oidc;
    private readonly string www;
    private Thread loop;

    public int Port { get; }
    /// <summary>http://127.0.0.1:PORT/</summary>
    public string BaseUrl => $"http://127.0.0.1:{Port}/";
    /// <summary>The client's API base address: http://127.0.0.1:PORT/api/</summary>
    public string ApiUrl => BaseUrl + "api/";
    /// <summary>The OpenID authority: http://127.0.0.1:PORT/oidc</summary>
    public string Authority => BaseUrl + "oidc";
    /// <summary>When true, each request is written to the console.</summary>
    public bool Log { get; set; }

    public StubServer(int port, string rootFolder, string wwwFolder = null, int tokenLifetimeSeconds = 900)
    {
        Port = port;
        www = wwwFolder == null ? null : Path.GetFullPath(wwwFolder);
        store = new FileStore(rootFolder);
        oidc = new OidcProvider(Authority, tokenLifetimeSeconds);
        listener.Prefixes.Add(BaseUrl);
    }

    /// <summary>A TCP port on 127.0.0.1 that is free right now.</summary>
    public static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    /// <summary>A valid access token for /api/, as the sign-in would give (lifetime defaults to --token-lifetime).</summary>
    public string IssueAccessToken(int? lifetimeSeconds = null) => oidc.IssueAccessToken(lifetimeSeconds);

    public void Start()
    {
        listener.Start();
        loop = new Thread(() =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = listener.GetContext(); } catch { break; }
                ThreadPool.QueueUserWorkItem(_ => Handle(ctx));
            }
        }) { IsBackground = true, Name = "NorvinixStubServer" };
        loop.Start();
    }

    public void Stop()
    {
        if (!listener.IsListening) return;
        listener.Stop();
        listener.Close();
        loop?.Join(2000);
    }

    public void Dispose() => Stop();

    private void Handle(HttpListenerContext ctx)
    {
        var req = ctx.Request;
        var res = ctx.Response;
        string path = req.Url.AbsolutePath;
        try
        {
            if (path == "/oidc" || path.StartsWith("/oidc/"))
            {
                var answer = oidc.Handle(ctx, path.Substring(5));
                if (answer is (int status, JToken json)) Write(res, status, json);
                else res.StatusCode = 302;
            }
            else if (path.StartsWith("/api/"))
            {
                if (!oidc.IsValid(OidcProvider.Bearer(req)))
                {
                    res.AddHeader("WWW-Authenticate", "Bearer");
                    throw new StubHttpException(401, "missing, unknown or expired access token");
                }
                string[] seg = path.Substring(5).Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToArray();
                if (req.HttpMethod == "GET" && seg.Length == 5 && seg[0] == "accounts" && seg[2] == "files" && seg[4] == "download")
                {
                    SendFile(res, store.FilePath(seg[1], seg[3]));
                }
                else
                {
                    string body = req.HasEntityBody ? new StreamReader(req.InputStream, Encoding.UTF8).ReadToEnd() : null;
                    Write(res, 200, store.Api(req.HttpMethod, seg, k => req.QueryString[k], body, req.Headers[RequestKeyHeader]));
                }
            }
            else if (www != null && req.HttpMethod == "GET")
            {
                string file = Path.GetFullPath(Path.Combine(www, Uri.UnescapeDataString(path).TrimStart('/')));
                if (Directory.Exists(file)) file = Path.Combine(file, "index.html");
                if (!file.StartsWith(www + Path.DirectorySeparatorChar) || !File.Exists(file)) throw new StubHttpException(404, "not found");
                SendFile(res, file);
            }
            else throw new StubHttpException(404, "not found");
        }
        catch (StubHttpException e) { Fail(res, e.Status, e.Message); }
        catch (JsonException e) { Fail(res, 400, e.Message); }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { Fail(res, 409, e.Message); }
        catch (Exception e) { Fail(res, 500, e.ToString()); }
        if (Log) Console.WriteLine($"{req.HttpMethod} {req.Url.PathAndQuery} -> {res.StatusCode}");
        try { res.Close(); } catch { }
    }

    private static void Write(HttpListenerResponse res, int status, JToken json)
    {
        byte[] b = Encoding.UTF8.GetBytes(json.ToString(Formatting.None));
        res.StatusCode = status;
        res.ContentType = "application/json; charset=utf-8";
        res.AddHeader("Cache-Control", "no-store");
        res.ContentLength64 = b.Length;
        res.OutputStream.Write(b, 0, b.Length);
    }

    private static void Fail(HttpListenerResponse res, int status, string message)
    {
        try
        {
            byte[] b = Encoding.UTF8.GetBytes(message);
            res.StatusCode = status;
            res.ContentType = "text/plain; charset=utf-8";
            res.ContentLength64 = b.Length;
            res.OutputStream.Write(b, 0, b.Length);
        }
        catch { }
    }

    private static void SendFile(HttpListenerResponse res, string file)
    {
        using var s = File.OpenRead(file);
        string ext = Path.GetExtension(file).ToLowerInvariant();
        res.ContentType = ext == ".html" ? "text/html" : ext == ".json" ? "application/json" : ext == ".xml" ? "text/xml" : ext == ".txt" ? "text/plain" : "application/octet-stream";
        res.ContentLength64 = s.Length;
        s.CopyTo(res.OutputStream);
    }
}
