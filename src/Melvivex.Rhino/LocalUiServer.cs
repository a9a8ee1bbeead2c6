/*
 * The constructor fixes the root folder, finds a free loopback port, starts an HttpListener on it
 * and starts a request loop without awaiting it. The loop handles one request at a time and
 * finishes each before it waits for the next. It runs until Dispose closes the listener, which
 * makes the pending wait throw.
 */
using System.Net;
using System.Net.Sockets;

namespace Melvivex.Rhino;

/// <summary>
/// Serves one folder's files to GET over loopback HTTP on a free port, so a web view can load an
/// app's UI. A missing file, or a path outside the folder, answers 404.
/// </summary>
internal sealed class LocalUiServer : IDisposable
{
  private static readonly Dictionary<string, string> ContentTypes = new(StringComparer.OrdinalIgnoreCase)
  {
    [".html"] = "text/html; charset=utf-8",
    [".js"] = "text/javascript; charset=utf-8",
    [".css"] = "text/css; charset=utf-8",
    [".json"] = "application/json; charset=utf-8",
    [".svg"] = "image/svg+xml",
    [".png"] = "image/png",
  };
  private readonly HttpListener _listener = new();
  private readonly string _root;

  public int Port { get; }

  public LocalUiServer(string folder)
  {
    _root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
    TcpListener probe = new(IPAddress.Loopback, 0);
    probe.Start();
    Port = ((IPEndPoint)probe.LocalEndpoint).Port;
    probe.Stop();
    _listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
    _listener.Start();
    _ = ServeAsync();
  }

  private async Task ServeAsync()
  {
    while (_listener.IsListening)
    {
      HttpListenerContext context;
      try { context = await _listener.GetContextAsync().ConfigureAwait(false); }
      catch (Exception) { return; }
      using HttpListenerResponse response = context.Response;
      // Trimming the leading slash stops Combine from treating the path as rooted. GetFullPath
      // then folds any "..", so a request for /../x resolves outside the root and fails the check
      // below.
      string path = Path.GetFullPath(Path.Combine(_root, Uri.UnescapeDataString(context.Request.Url!.AbsolutePath).TrimStart('/')));
      if (context.Request.HttpMethod != "GET" || !path.StartsWith(_root, StringComparison.Ordinal) || !File.Exists(path))
      {
        response.StatusCode = 404;
        continue;
      }
      byte[] content = await File.ReadAllBytesAsync(path).ConfigureAwait(false);
      response.ContentType = ContentTypes.GetValueOrDefault(Path.GetExtension(path), "application/octet-stream");
      response.ContentLength64 = content.Length;
      await response.OutputStream.WriteAsync(content).ConfigureAwait(false);
    }
  }

  public void Dispose() => _listener.Close();
}
