/*
 * Serves a browser workspace from a loopback HTTP server. One instance is created lazily. It
 * extracts the embedded "Web/" resources into a per-build folder under local app data, picks a
 * free loopback port and starts an HttpListener there. Open registers user files under random ids
 * and stores the selection list and project JSON under a lock. It then opens the default browser
 * with a query flag telling the page what to fetch. Respond serves that state, the registered
 * files and the extracted assets. Stop disposes the listener and clears the instance, so the next
 * Open builds a fresh one.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;

namespace AstraTracePro.Desktop;

internal sealed class WebWorkspace : IDisposable
{
    /// <summary>
    /// Created by the first Open and reset to null by Stop.
    /// </summary>
    static WebWorkspace? _instance;
    readonly string _root;
    readonly int _port;
    readonly HttpListener _listener = new();
    /// <summary>
    /// Maps a random id to a full file path; only entries added by Open can be served under
    /// /source/.
    /// </summary>
    readonly Dictionary<string, string> _files = [];
    /// <summary>
    /// Guards _files, _selected and _project, which Open writes while request handlers read them on
    /// other threads.
    /// </summary>
    readonly object _gate = new();

    string _selected = "[]", _project = "{}";

    WebWorkspace()
    {
        var assembly = Assembly.GetExecutingAssembly();
        // The module version id differs per build, so each build extracts into its own folder.
        _root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "AstraTracePro", "web", assembly.ManifestModule.ModuleVersionId.ToString("N"));
        Directory.CreateDirectory(_root);
        foreach (var name in assembly.GetManifestResourceNames().Where(n => n.StartsWith("Web/", StringComparison.Ordinal)))
        {
            var relative = name[4..].Replace('/', Path.DirectorySeparatorChar);
            var file = Path.Combine(_root, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            using var stream = assembly.GetManifestResourceStream(name)!;
            using var destination = File.Create(file);
            stream.CopyTo(destination);
        }
        // Binding to port 0 lets the OS choose a free port, which the HttpListener then claims
        // after the probe releases it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        _port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _listener.Prefixes.Add($"http://127.0.0.1:{_port}/");
        _listener.Start();
        // The accept loop is started without awaiting so the constructor returns at once.
        _ = AcceptRequests();
    }

    internal static void Open(IEnumerable<string>? paths = null, string? project = null)
    {
        _instance ??= new WebWorkspace();
        var files = new List<object>();
        lock (_instance._gate)
        {
            foreach (var path in paths ?? [])
            {
                var id = Guid.NewGuid().ToString("N");
                _instance._files[id] = Path.GetFullPath(path);
                files.Add(new { name = Path.GetFileName(path), url = "/source/" + id, type = Mime(path) });
            }
            _instance._selected = System.Text.Json.JsonSerializer.Serialize(files);
            _instance._project = project ?? "{}";
        }
        // Source files take precedence. The project flag is used only when no files were passed,
        // and with neither there is no query string.
        var suffix = files.Count > 0 ? "?desktopSources=1" : project is null ? "" : "?nativeProject=1";
        Process.Start(new ProcessStartInfo($"http://127.0.0.1:{_instance._port}/{suffix}")
        {
            UseShellExecute = true
        });
    }

    async Task AcceptRequests()
    {
        while (_listener.IsListening)
        {
            // Each request is handled without awaiting so requests overlap. Stopping or disposing
            // the listener ends the loop through the caught exceptions.
            try { _ = Respond(await _listener.GetContextAsync()); }
            catch (HttpListenerException) { break; }
            catch (ObjectDisposedException) { break; }
        }
    }

    async Task Respond(HttpListenerContext context)
    {
        try
        {
            var response = context.Response;
            response.Headers["Cache-Control"] = "no-store";
            // The early return still reaches the finally block, which closes the response.
            if (context.Request.HttpMethod != "GET") { response.StatusCode = 405; return; }
            var path = context.Request.Url?.AbsolutePath ?? "/";
            if (path == "/selected.json" || path == "/native-project.json")
            {
                string json;
                lock (_gate) json = path == "/selected.json" ? _selected : _project;
                var body = System.Text.Encoding.UTF8.GetBytes(json);
                response.ContentType = "application/json; charset=utf-8";
                response.ContentLength64 = body.Length;
                await response.OutputStream.WriteAsync(body);
                return;
            }
            string? file;
            if (path.StartsWith("/source/", StringComparison.Ordinal))
                lock (_gate) _files.TryGetValue(path[8..], out file);
            else
            {
                var relative = Uri.UnescapeDataString(path.TrimStart('/'));
                if (relative.Length == 0) relative = "index.html";
                file = Path.GetFullPath(Path.Combine(_root, relative.Replace('/', Path.DirectorySeparatorChar)));
                // The resolved path must lie under the root plus a separator, so "../x" or a
                // sibling folder sharing the root's prefix gets 403.
                if (!file.StartsWith(_root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                {
                    response.StatusCode = 403;
                    return;
                }
            }
            if (file is null || !File.Exists(file)) { response.StatusCode = 404; return; }
            response.ContentType = Mime(file);
            await using var stream = File.OpenRead(file);
            response.ContentLength64 = stream.Length;
            await stream.CopyToAsync(response.OutputStream);
        }
        catch (IOException) { }
        catch (HttpListenerException) { }
        finally { context.Response.Close(); }
    }

    /// <summary>
    /// Also supplies the type field that Open sends for each source file; any unlisted extension
    /// maps to application/octet-stream.
    /// </summary>
    static string Mime(string path) => Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".html" => "text/html; charset=utf-8",
        ".js" or ".mjs" => "text/javascript; charset=utf-8",
        ".css" => "text/css; charset=utf-8",
        ".json" => "application/json",
        ".pdf" => "application/pdf",
        ".png" => "image/png",
        ".jpg" or ".jpeg" => "image/jpeg",
        ".webp" => "image/webp",
        ".wasm" => "application/wasm",
        _ => "application/octet-stream"
    };

    public void Dispose()
    {
        _listener.Stop();
        _listener.Close();
    }

    internal static void Stop()
    {
        _instance?.Dispose();
        _instance = null;
    }
}
