/*
 * Drives WebWorkspace.Open end to end against its local HTTP server. A fake xdg-open in a
 * temporary folder captures the page URL that the server passes to the browser. Each test opens
 * the workspace, then fetches paths under that URL with HttpClient. Dispose restores PATH, stops
 * the server and deletes the folder, so the next test starts with no server running.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using AstraTracePro.Desktop;

namespace AstraTracePro.Tests;

/// <summary>
/// WebWorkspace.Open starts the default browser through xdg-open. A test-made xdg-open, first on
/// PATH, plays the browser: it records the URL it is given, so the tests learn the port.
/// </summary>
public sealed class WebWorkspaceTests : IDisposable
{
    readonly string _folder = Directory.CreateTempSubdirectory("astratrace-web-").FullName;
    readonly string _oldPath = Environment.GetEnvironmentVariable("PATH") ?? "";
    readonly HttpClient _http = new();

    public WebWorkspaceTests()
    {
        var script = Path.Combine(_folder, "xdg-open");
        // The script writes the URL to a .tmp file and then renames it. The .url file therefore
        // appears only once it is complete, so the polling loop never reads a partial URL.
        File.WriteAllText(script, "#!/bin/sh\nprintf '%s' \"$1\" > \"$0.tmp\" && mv \"$0.tmp\" \"$0.url\"\n");
        File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        // Putting the temporary folder first on PATH makes this script win the lookup over any
        // real xdg-open.
        Environment.SetEnvironmentVariable("PATH", _folder + ":" + _oldPath);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("PATH", _oldPath);
        WebWorkspace.Stop();
        _http.Dispose();
        Directory.Delete(_folder, true);
    }

    Uri OpenInBrowser(IEnumerable<string>? paths, string? project)
    {
        var record = Path.Combine(_folder, "xdg-open.url");
        // Deleting the old record means the wait below ends only on the URL written by this Open
        // call.
        File.Delete(record);
        WebWorkspace.Open(paths, project);
        var clock = Stopwatch.StartNew();
        while (!File.Exists(record))
        {
            // Fails after 20 seconds instead of looping forever if the launch never happens.
            Assert.True(clock.Elapsed < TimeSpan.FromSeconds(20), "the browser was not started");
            Thread.Sleep(20);
        }
        return new Uri(File.ReadAllText(record));
    }

    [Fact]
    public async Task OpenWithFilesServesTheirListAndBytes()
    {
        var pdf = Path.Combine(_folder, "paper.pdf");
        var png = Path.Combine(_folder, "figure.png");
        File.WriteAllBytes(pdf, "%PDF-1.4 test"u8.ToArray());
        File.WriteAllBytes(png, [0x89, 0x50, 0x4E, 0x47, 1, 2, 3]);

        var page = OpenInBrowser([pdf, png], null);

        // With source files, the page opens with ?desktopSources=1. /selected.json lists each
        // file, in the order given, with its name, MIME type and a /source/ URL that serves its
        // bytes.
        Assert.Equal("?desktopSources=1", page.Query);
        var files = JsonDocument.Parse(await _http.GetStringAsync(new Uri(page, "/selected.json"))).RootElement;
        Assert.Equal(2, files.GetArrayLength());
        foreach (var (file, path, type) in new[] { (files[0], pdf, "application/pdf"), (files[1], png, "image/png") })
        {
            Assert.Equal(Path.GetFileName(path), file.GetProperty("name").GetString());
            Assert.Equal(type, file.GetProperty("type").GetString());
            var url = file.GetProperty("url").GetString()!;
            Assert.StartsWith("/source/", url);
            Assert.Equal(File.ReadAllBytes(path), await _http.GetByteArrayAsync(new Uri(page, url)));
        }
    }

    [Fact]
    public async Task OpenWithProjectServesItAndThePage()
    {
        const string project = """{"ImageName":"scan.png","Datasets":[]}""";

        var page = OpenInBrowser(null, project);

        // A project string is served back unchanged at /native-project.json. The root path serves
        // the embedded Web/index.html resource.
        Assert.Equal("?nativeProject=1", page.Query);
        Assert.Equal(project, await _http.GetStringAsync(new Uri(page, "/native-project.json")));
        using var resource = typeof(WebWorkspace).Assembly.GetManifestResourceStream("Web/index.html")!;
        Assert.Equal(new StreamReader(resource).ReadToEnd(), await _http.GetStringAsync(new Uri(page, "/")));
    }

    [Fact]
    public async Task RequestsOutsideTheWorkspaceAreRefused()
    {
        var page = OpenInBrowser(null, null);

        // An unknown source path gives 404, an encoded ../ path gives 403, and a POST to the page
        // gives 405.
        Assert.Equal(HttpStatusCode.NotFound, (await _http.GetAsync(new Uri(page, "/source/unknown"))).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await _http.GetAsync(new Uri(page, "/..%2f..%2fx"))).StatusCode);
        Assert.Equal(HttpStatusCode.MethodNotAllowed, (await _http.PostAsync(page, new StringContent("x"))).StatusCode);
    }
}
