/*
 * Hosts a sign-in page in a web view and brokers credentials between it and the runtime.
 * Main-frame navigation is cancelled unless it stays on the entry page's https scheme, authority
 * and path, and incoming messages are ignored unless the current URL passes the same test.
 * Messages are parsed where they arrive and acted on in a UI-thread callback: authReady is
 * answered with configuration, authChanged marks the browser ready and refreshes entitlements, and
 * credential replies complete the matching pending request. RequestAsync registers a request by id
 * and waits up to 30 seconds, and Dispose resolves any still pending as unavailable.
 */
using System.Text.Json;
using Eto.Forms;
using Rhino;
using Melvivex.AppSdk;
using Melvivex.Runtime;

namespace Melvivex.Rhino;

internal sealed class AuthBrowser : IDisposable
{
    private readonly WebView _web = new();
    private readonly WebViewScripts _scripts;
    /// <summary>
    /// Waiters keyed by request id; completed by credential replies, the timeout path or Dispose.
    /// </summary>
    private readonly Dictionary<string, TaskCompletionSource<BrowserCredential>> _pending = new();
    private readonly Panel _view;
    private readonly Uri _entry;
    /// <summary>
    /// Becomes true on the first authChanged. Until then credential requests answer unavailable at
    /// once, and Retry may reload the page.
    /// </summary>
    private bool _ready;
    private bool _disposed;

    public Control View => _view;
    public event Action? ProfileCloseRequested;

    public AuthBrowser(Uri entry)
    {
        _entry = entry;
        _view = new Panel { Content = _web };
        _web.DocumentLoading += (_, e) => { if (e.IsMainFrame && !Trusted(e.Uri)) e.Cancel = true; };
        _scripts = new(_web);
        _web.MessageReceived += OnMessage;
        _web.Url = entry;
    }
    /// <summary>
    /// Compares scheme, host and port together, then the path; the query and fragment are not
    /// compared. A plain-http URL, another port or another path fails.
    /// </summary>
    private bool Trusted(Uri? uri) => uri is { Scheme: "https" }
        && uri.GetLeftPart(UriPartial.Authority) == _entry.GetLeftPart(UriPartial.Authority)
        && uri.AbsolutePath == _entry.AbsolutePath;
    public void ShowProfile() => Send("showProfile", new { });
    public void HideProfile() => Send("hideProfile", new { });
    public void Retry() { if (!_ready && !_disposed) _web.Reload(); }
    private void Send(string type, object payload)
    {
        if (_disposed) return;
        string message = JsonSerializer.Serialize(new { type, payload }, AppJson.Options);
        // If the page has not defined melvivexAuthDispatch, the optional call makes the message a
        // no-op.
        _scripts.Execute($"window.melvivexAuthDispatch?.({message});");
    }
    private void OnMessage(object? sender, WebViewMessageEventArgs e)
    {
        // Messages longer than 40,000 characters are dropped unparsed.
        if (_disposed || !Trusted(_web.Url) || e.Message.Length > 40_000) return;
        try
        {
            using JsonDocument document = JsonDocument.Parse(e.Message);
            string type = document.RootElement.GetProperty("type").GetString()!;
            // Cloned because the JsonDocument is disposed when this try block exits, before the
            // deferred callback reads the payload.
            JsonElement payload = document.RootElement.GetProperty("payload").Clone();
            Application.Instance.AsyncInvoke(() =>
            {
                // Rechecked because disposal or navigation can happen between receipt and this
                // callback.
                if (_disposed || !Trusted(_web.Url)) return;
                try
                {
                    switch (type)
                    {
                        case "authReady":
                            Send("configure", new { clerkPublishableKey = RuntimeServices.ClerkPublishableKey });
                            break;
                        case "authChanged":
                            _ready = true;
                            RuntimeServices.Entitlements.IdentityChanged();
                            // The refresh runs in the background and is not awaited.
                            _ = Task.Run(() => RuntimeServices.Entitlements.RefreshAsync(CancellationToken.None));
                            break;
                        case "closeProfile":
                            ProfileCloseRequested?.Invoke();
                            break;
                        case "credential":
                        {
                            string id = payload.GetProperty("requestId").GetString()!;
                            // Ids that are unknown, timed out or already answered are ignored; a
                            // credential that deserializes to null becomes unavailable.
                            if (_pending.Remove(id, out TaskCompletionSource<BrowserCredential>? pending))
                                pending.TrySetResult(JsonSerializer.Deserialize<BrowserCredential>(
                                        payload.GetProperty("credential"), AppJson.Options) ?? new BrowserCredential("unavailable"));
                            break;
                        }
                    }
                }
                catch (Exception) { }
            });
        }
        catch (JsonException) { }
        catch (InvalidOperationException) { }
        catch (KeyNotFoundException) { }
    }
    public async Task<BrowserCredential> RequestAsync(CancellationToken cancellation)
    {
        string id = Guid.NewGuid().ToString("N");
        // Continuations run asynchronously, so completing the task from a UI callback does not run
        // the awaiting code inline there.
        TaskCompletionSource<BrowserCredential> completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
        RhinoApp.InvokeOnUiThread(() =>
        {
            // Checked on the UI thread, so a request made before authChanged never reaches the
            // page.
            if (_disposed || !_ready) { completion.TrySetResult(new($"unavailable")); return; }
            _pending.Add(id, completion);
            Send("requestCredential", new { requestId = id });
        });
        // A timeout yields unavailable, while cancellation propagates. Either way, finally removes
        // the id on the UI thread.
        try { return await completion.Task.WaitAsync(TimeSpan.FromSeconds(30), cancellation).ConfigureAwait(false); }
        catch (TimeoutException) { return new("unavailable"); }
        finally { RhinoApp.InvokeOnUiThread(() => _pending.Remove(id)); }
    }
    public void Dispose()
    {
        _disposed = true;
        // Waiters still pending receive unavailable rather than waiting for their timeout.
        foreach (TaskCompletionSource<BrowserCredential> pending in _pending.Values) pending.TrySetResult(new("unavailable"));
        _pending.Clear();
        _web.MessageReceived -= OnMessage;
        _web.Dispose();
        _view.Dispose();
    }
}
