/*
 * Runs scripts in an Eto WebView in order, holding them until the page has loaded. At most 200 are
 * held, and the oldest is dropped first.
 */
using Eto.Forms;

namespace Melvivex.Rhino;

internal sealed class WebViewScripts
{
  private const int MaxQueued = 200;
  private readonly WebView _web;
  private bool _loaded;
  private readonly Queue<string> _queue = new();

  public WebViewScripts(WebView web)
  {
    _web = web;
    _web.DocumentLoaded += (_, _) =>
    {
      _loaded = true;
      Flush();
    };
    _web.DocumentLoading += (_, _) => _loaded = false;
  }

  public void Execute(string script)
  {
    // A script runs immediately only when the page is loaded and nothing is waiting, which keeps
    // scripts in order.
    if (_loaded && _queue.Count == 0 && TryRun(script))
    {
      return;
    }
    if (_queue.Count >= MaxQueued)
    {
      _queue.Dequeue();
    }
    _queue.Enqueue(script);
  }

  private void Flush()
  {
    while (_queue.Count > 0)
    {
      // A failed script stays at the head of the queue, and the next DocumentLoaded retries from
      // it.
      if (!TryRun(_queue.Peek()))
      {
        return;
      }
      _queue.Dequeue();
    }
  }

  private bool TryRun(string script)
  {
    try
    {
      _web.ExecuteScript(script);
      return true;
    }
    catch (InvalidOperationException)
    {
      // An InvalidOperationException marks the page as not loaded, so later scripts queue instead.
      _loaded = false;
      return false;
    }
  }
}
