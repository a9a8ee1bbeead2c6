/*
 * Checks that LocalUiServer serves files from its root folder over a local port and answers 404
 * for files that are missing or outside that root.
 */
using System.Net;
using Melvivex.Rhino;
using Xunit;

namespace Melvivex.Tests;

public class LocalUiServerTests
{
    [Fact]
    public async Task ServesAFileAndRefusesMissingOrEscapingPaths()
    {
        string folder = TestPackages.Folder();
        Directory.CreateDirectory(Path.Combine(folder, "ui"));
        File.WriteAllText(Path.Combine(folder, "ui", "index.html"), "<p>app</p>");
        // secret.txt sits one level above the served ui folder, so it is out of the server's
        // reach.
        File.WriteAllText(Path.Combine(folder, "secret.txt"), "secret");
        using LocalUiServer server = new(Path.Combine(folder, "ui"));
        using HttpClient client = new() { BaseAddress = new($"http://127.0.0.1:{server.Port}/") };

        using HttpResponseMessage page = await client.GetAsync("index.html");
        Assert.Equal("<p>app</p>", await page.Content.ReadAsStringAsync());
        // The .html file is served with the text/html media type.
        Assert.Equal("text/html", page.Content.Headers.ContentType!.MediaType);
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("missing.js")).StatusCode);
        // An encoded ../ that would reach the parent folder gets 404, the same answer as a missing
        // file.
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("..%2Fsecret.txt")).StatusCode);
    }
}
