/*
 * Hosts one installed app inside a Rhino panel. The constructor resolves the app's stored state
 * for the document, creates the app's session with this view as its host, and points a web view at
 * a loopback server that serves the app's UI files. Page messages are checked for protocol and
 * session, then handed to the session on the UI thread. Replies reach the page through Send, which
 * injects a script. Saves, dispatched actions and document edits all check that the view is open
 * and the document still exists, and CloseSession tears everything down once, also when reached
 * through Dispose.
 */
using System.Text.Json;
using Eto.Forms;
using Rhino;
using Melvivex.AppSdk;
using Melvivex.Runtime;
using Melvivex.RhinoSdk;

namespace Melvivex.Rhino;

internal sealed class AppView : Panel, IRhinoAppHost
{
    private readonly WebView _web = new();
    private readonly WebViewScripts _scripts;
    private readonly int _schema;
    private readonly Uri _entry;
    private readonly IAppSession _session;
    private readonly LocalUiServer _uiServer;
    private readonly JsonElement? _initialState;
    /// <summary>
    /// Set only by CloseSession. Once true, saves, dispatched actions and incoming messages are
    /// dropped.
    /// </summary>
    private bool _closed;
    public event EventHandler? CloseRequested;

    public AppReference App { get; }
    /// <summary>
    /// A fresh id for each view. Send stamps it on every outgoing message, and incoming messages
    /// other than uiReady must carry it.
    /// </summary>
    public string SessionId { get; } = Guid.NewGuid().ToString("N");
    public string DataDirectory => Path.Combine(RuntimeServices.Root, "Data", App.Id, App.Version);
    public uint DocumentSerialNumber { get; }
    /// <summary>
    /// Looked up from the serial number on each access, so it becomes null once the document is
    /// gone; the guards below rely on that.
    /// </summary>
    public RhinoDoc? Document => RhinoDoc.FromRuntimeSerialNumber(DocumentSerialNumber);

    public AppView(uint document, InstalledPackage package, IMelvivexApp app)
    {
        DocumentSerialNumber = document;
        App = new AppReference(package.Manifest.Id, package.Manifest.Version);
        _schema = package.Manifest.DataSchemaVersion;
        _entry = new Uri(Path.Combine(package.Directory, package.Manifest.UiEntry));
        DocumentState state = MelvivexPlugin.Instance.State(DocumentSerialNumber);
        // Captured before OpenCompatible runs, so the check below can tell that the stored state
        // was written for a different app version or schema.
        AppDocument? existing = state.Find(App.Id);
        // The app acts as migrator only when it implements IAppStateMigrator; otherwise null is
        // passed.
        _initialState = state.OpenCompatible(App, _schema, app as IAppStateMigrator);
        RhinoApp.WriteLine($"Melvivex[diag]: created app host for {App.Id} {App.Version}, doc #{DocumentSerialNumber}; initial envelope={DescribeState(_initialState)}.");
        // Normalizing legacy and earlier-schema state marks the document on attach; saving accepted new state marks it on save.
        if (existing is { } && (existing.App != App || existing.SchemaVersion != _schema) && Document is { } modified)
            modified.Modified = true;
        // _initialState is already assigned here, so a session that calls LoadState while being
        // created sees it.
        _session = app.CreateSession(this);
        _scripts = new(_web);
        _web.MessageReceived += OnMessageReceived;
        _uiServer = new LocalUiServer(Path.GetDirectoryName(_entry.LocalPath)!);
        // The page is served over loopback HTTP from the entry file's directory, and the entry file
        // itself is requested.
        _web.Url = new Uri($"http://127.0.0.1:{_uiServer.Port}/{Uri.EscapeDataString(Path.GetFileName(_entry.LocalPath))}");
        Content = _web;
    }

    /// <summary>
    /// Each caller gets its own clone, which stays valid independently of the source element; null
    /// when OpenCompatible returned none.
    /// </summary>
    public JsonElement? LoadState() => _initialState?.Clone();
    public void SaveState(JsonElement state)
    {
        // Silently ignored after close or once the document is gone; otherwise the state is stored
        // under this app and schema and the document is flagged as modified.
        if (_closed || Document is not { } document) return;
        RhinoApp.WriteLine($"Melvivex[diag]: app host saving {App.Id} {App.Version}, doc #{DocumentSerialNumber}; envelope={DescribeState(state)}.");
        MelvivexPlugin.Instance.State(DocumentSerialNumber).Save(App, _schema, state);
        document.Modified = true;
    }
    /// <summary>
    /// Marshals to the UI thread when called off it. The open and document checks run when the
    /// action executes, so actions queued before a close are dropped.
    /// </summary>
    public void Dispatch(Action action) { if (RhinoApp.InvokeRequired) RhinoApp.InvokeOnUiThread(() => { if (!_closed && Document is not null) action(); }); else if (!_closed && Document is not null) action(); }
    public void Send(string type, object? payload, long requestId = 0)
    {
        // requestId defaults to 0 for messages that answer no request; protocolVersion 1 and
        // SessionId match what OnMessageReceived requires of incoming messages.
        string json = JsonSerializer.Serialize(new { type, requestId, payload, protocolVersion = 1, sessionId = SessionId }, AppJson.Options);
        // Messages sent before the page has registered melvivexDispatch are queued on
        // window.__melvivexPendingMessages for the page to drain.
        string script = $"(() => {{\n  const message = {json};\n  if (typeof window.melvivexDispatch === 'function')\n    window.melvivexDispatch(message);\n  else\n    (window.__melvivexPendingMessages ??= []).push(message);\n}})();";
        Dispatch(() => _scripts.Execute(script));
    }
    public string? OpenFile(string title)
    {
        OpenFileDialog dialog = new() { Title = title };
        return dialog.ShowDialog(this) == DialogResult.Ok ? dialog.FileName : null;
    }
    public string? SaveFile(string title, string suggestedName)
    {
        SaveFileDialog dialog = new() { Title = title, FileName = suggestedName };
        return dialog.ShowDialog(this) == DialogResult.Ok ? dialog.FileName : null;
    }
    public void EditDocument(string description, Action<RhinoDoc> edit)
    {
        // The undo record is closed in finally even if edit throws, and only when BeginUndoRecord
        // returned a nonzero id.
        Dispatch(() => { if (Document is not { } doc) return; uint record = doc.BeginUndoRecord(description); try { edit(doc); } finally { if (record != 0) doc.EndUndoRecord(record); } });
    }
    private void OnMessageReceived(object? sender, WebViewMessageEventArgs e)
    {
        if (_closed) return;
        try
        {
            AppMessage message = JsonSerializer.Deserialize<AppMessage>(e.Message, AppJson.Options) ?? throw new InvalidDataException("Missing bridge message.");
            // && binds tighter than ||, so protocolVersion must be 1 for every message, while
            // uiReady alone skips the session id check.
            if (message.ProtocolVersion != 1 || message.Type != "uiReady" && message.SessionId != SessionId)
                throw new InvalidDataException("App bridge protocol or session mismatch.");
            // Handling is deferred to the UI thread and rechecks _closed there. host.closeApp
            // raises CloseRequested instead of reaching the session, and a session exception goes
            // back to the page as hostError with the same requestId.
            Application.Instance.AsyncInvoke(() => { if (_closed) return; if (message.Type == "host.closeApp") { CloseRequested?.Invoke(this, EventArgs.Empty); return; } try { _session.HandleMessage(message); } catch (Exception error) { Send("hostError", new { message = error.Message }, message.RequestId); } });
        }
        catch (Exception error) { RhinoApp.WriteLine("Melvivex bridge: " + error.Message); }
    }
    public void CloseSession()
    {
        if (_closed) return;
        _closed = true;
        // Unsubscribing first stops new messages from arriving during teardown.
        _web.MessageReceived -= OnMessageReceived;
        // finally disposes the web view and server even if the session's Dispose throws, then
        // redraws the document's views if it still exists.
        try { _session.Dispose(); }
        finally { _web.Dispose(); _uiServer.Dispose(); Document?.Views.Redraw(); }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) CloseSession();
        base.Dispose(disposing);
    }

    /// <summary>
    /// For an object, reports the raw JSON text length and whether it has an object-valued
    /// definition property; null or any other kind gives none.
    /// </summary>
    private static string DescribeState(JsonElement? state) => state is { ValueKind: JsonValueKind.Object } element
        ? $"{element.GetRawText().Length} bytes, definition={(element.TryGetProperty("definition", out JsonElement d) && d.ValueKind == JsonValueKind.Object)}"
        : "none";
}
