/*
 * Hosts a local web-view landing page inside a Rhino Eto panel, relays JSON messages from that
 * page to the shared runtime services, and switches the panel's Content between the account view,
 * the landing page and one open AppView. Each panel is bound to a document serial number and kept
 * in a static weak-reference list, so the static methods can close, refresh or return panels for a
 * document. Work that the page requests goes through RunAsync, which sets a busy flag, sends
 * catalog snapshots before and after the work, and marshals results back to the UI thread.
 * Messages to the page are serialized to JSON and injected as script, and the page queues them if
 * its dispatcher is not ready yet. Once CloseSessions sets _closed, the handlers and the send path
 * check the flag and return early.
 */
using System.Text.Json;
using System.Runtime.InteropServices;
using Rhino;
using Eto.Forms;
using Melvivex.AppSdk;
using Melvivex.Runtime;

namespace Melvivex.Rhino;

[Guid("67b1375a-6563-44cb-adb0-10c66213c0d3")]
public sealed class AppPanel : Panel
{
    /// <summary>
    /// Weak references let the static document-level methods reach live panels without keeping
    /// collected ones alive. Each static sweep prunes entries whose target is gone or closed.
    /// </summary>
    static readonly List<WeakReference<AppPanel>> Panels = [];

    /// <summary>
    /// Runtime serial number of the Rhino document. It is 0 when the parameterless constructor
    /// finds no active document.
    /// </summary>
    readonly uint _document;
    readonly WebView _landing = new();
    readonly WebViewScripts _landingScripts;
    /// <summary>
    /// Null when ui-shell/index.html is absent, in which case _landingContent is a text label
    /// instead of the web view.
    /// </summary>
    readonly LocalUiServer? _landingServer;
    readonly Control _landingContent;
    /// <summary>
    /// At most one app is open per panel, and OpenApp refuses a second one.
    /// </summary>
    AppView? _activeView;
    string _status = "Loading apps…";
    bool _closed;
    /// <summary>
    /// Makes RunAsync drop overlapping requests instead of queuing them. It is also sent to the
    /// page as "busy".
    /// </summary>
    bool _busy;
    /// <summary>
    /// True whenever the account view is the Content, either because the auth gate forces it or
    /// because the user asked for it with showAccount.
    /// </summary>
    bool _accountVisible;
    /// <summary>
    /// True while there is no entitlement snapshot, which makes the shared account view replace the
    /// landing page.
    /// </summary>
    bool _gatedByAuth;

    public AppPanel() : this(RhinoDoc.ActiveDoc?.RuntimeSerialNumber ?? 0)
    {
    }

    public AppPanel(uint documentSerialNumber)
    {
        _document = documentSerialNumber;
        Panels.Add(new WeakReference<AppPanel>(this));
        _landingScripts = new WebViewScripts(_landing);
        _landing.MessageReceived += OnLandingMessage;
        RuntimeServices.Entitlements.StatusChanged += OnEntitlementStatusChanged;
        if (RuntimeServices.Account is null) RuntimeServices.StartEntitlements();
        RuntimeServices.Account!.ProfileCloseRequested += CloseProfile;
        // The landing UI is served from a ui-shell folder next to this assembly.
        string uiRoot = Path.Combine(Path.GetDirectoryName(typeof(AppPanel).Assembly.Location)!, "ui-shell");
        if (File.Exists(Path.Combine(uiRoot, "index.html")))
        {
            _landingServer = new LocalUiServer(uiRoot);
            // The local server picks the port, so the URL is built only after the server exists.
            _landing.Url = new Uri($"http://127.0.0.1:{_landingServer.Port}/index.html");
            _landingContent = _landing;
        }
        else
        {
            _landingContent = new Label { Text = "Melvivex landing UI is missing. Rebuild the runtime.", Wrap = WrapMode.Word };
        }
        // The initial gate is computed once here. Later changes arrive through
        // OnEntitlementStatusChanged and CloseActiveApp.
        _gatedByAuth = !IsAuthenticated;
        _accountVisible = _gatedByAuth;
        Content = _gatedByAuth ? RuntimeServices.Account!.View : _landingContent;
        // Initialization runs through RunAsync, so the busy flag, status text and error toast
        // apply to first load as well.
        LoadComplete += async (_, _) => await RunAsync(RuntimeServices.InitializeAsync);
    }

    static bool IsAuthenticated => RuntimeServices.Entitlements.Status.Snapshot is not null;

    /// <summary>
    /// Returns false without running work when the panel is closed or busy. It sends a busy
    /// snapshot first, runs the work, schedules RenderApps on success or an error status and toast
    /// on failure, then clears busy and sends again in finally. Returns true only when the work
    /// completed without throwing.
    /// </summary>
    async Task<bool> RunAsync(Func<Task> work)
    {
        if (_closed || _busy) return false;
        _busy = true;
        _status = "Loading apps…";
        SendCatalog();
        try
        {
            await work();
            // The continuation after await may resume off the UI thread, so status rendering is
            // marshalled.
            if (!_closed) RhinoApp.InvokeOnUiThread(RenderApps);
            return true;
        }
        catch (Exception ex)
        {
            if (!_closed)
                RhinoApp.InvokeOnUiThread(() =>
                {
                    _status = $"Could not load apps: {ex.GetBaseException().Message}";
                    SendCatalog();
                    SendToast(_status, "error");
                });
            return false;
        }
        finally
        {
            // The finally block can send its snapshot before the queued RenderApps runs.
            // RenderApps sends again with the new status, so the page ends up current.
            _busy = false;
            if (!_closed) SendCatalog();
        }
    }

    void RenderApps()
    {
        if (_closed) return;
        // Counts only packages not scheduled for uninstall. For example, two installed packages
        // that are both scheduled give "Install an app to get started."
        _status = RuntimeServices.Catalog.Apps.Any(package =>
                !RuntimeServices.Store.IsUninstallScheduled(new AppReference(
                    package.Manifest.Id, package.Manifest.Version)))
            ? "Choose an installed app."
            : "Install an app to get started.";
        SendCatalog();
    }

    void OnLandingMessage(object? sender, WebViewMessageEventArgs e)
    {
        if (_closed) return;
        try
        {
            // Deserialization happens on whatever thread raised the event. Handling is deferred to
            // the Eto UI loop, and malformed JSON or a null result becomes an error toast.
            ShellMessage message = JsonSerializer.Deserialize<ShellMessage>(
                e.Message,
                AppJson.Options)
                ?? throw new InvalidDataException("Missing landing message.");
            Application.Instance.AsyncInvoke(() => HandleLandingMessage(message));
        }
        catch (Exception ex)
        {
            SendToast(ex.Message, "error");
        }
    }

    void HandleLandingMessage(ShellMessage message)
    {
        if (_closed) return;
        switch (message.Type)
        {
            case "landingReady":
                SendCatalog();
                break;
            case "refreshApps":
                // The entitlement refresh is fired on the thread pool outside RunAsync, so it
                // never holds the busy flag. Its result reaches the page through StatusChanged.
                _ = Task.Run(() => RuntimeServices.Entitlements.RefreshAsync());
                _ = RunAsync(RuntimeServices.RefreshAsync);
                break;
            // The account view is shown without setting the auth gate, so CloseProfile can later
            // return to the landing page.
            case "showAccount":
                AuthBrowser account = RuntimeServices.Account!;
                _accountVisible = true;
                Content = account.View;
                account.ShowProfile();
                account.Retry();
                break;
            case "openApp":
                OpenRequestedApp(message.Payload);
                break;
            case "uninstallApp":
                _ = UninstallRequestedAppAsync(message.Payload);
                break;
            case "addSource":
                SelectFolderDialog folder = new() { Title = "Choose app source folder" };
                // Cancelling the folder dialog leaves sources unchanged.
                if (folder.ShowDialog(this) != DialogResult.Ok) break;
                _ = RunAsync(async () =>
                {
                    RuntimeServices.Releases.Add(folder.Directory);
                    await RuntimeServices.Releases.RefreshAsync();
                });
                break;
            case "removeSource":
            case "enableSource":
            case "renameSource":
                // All three source actions share one closure and branch on message.Type. A missing
                // sourceId, name or enabled property throws inside the work, and RunAsync reports
                // it as "Could not load apps".
                _ = RunAsync(async () =>
                {
                    string sourceId = message.Payload.GetProperty("sourceId").GetString()!;
                    if (message.Type == "removeSource") RuntimeServices.Releases.Remove(sourceId);
                    else if (message.Type == "renameSource")
                        RuntimeServices.Releases.Rename(sourceId, message.Payload.GetProperty("name").GetString());
                    else
                        RuntimeServices.Releases.SetEnabled(sourceId, message.Payload.GetProperty("enabled").GetBoolean());
                    await RuntimeServices.Releases.RefreshAsync();
                });
                break;
            case "installRelease":
                if (!TryReadReference(message.Payload, out AppReference? app)) {
                    SendToast("Invalid release.", "error");
                    break;
                }
                // An empty or whitespace sourceId is rejected before any install starts.
                string sourceId = message.Payload.GetProperty("sourceId").GetString() ?? "";
                if (string.IsNullOrWhiteSpace(sourceId)) {
                    SendToast("Invalid release source.", "error");
                    break;
                }
                _ = InstallRequestedAsync(app!, () =>
                    RuntimeServices.Releases.InstallAsync(sourceId, app!, RuntimeServices.Store));
                break;
            case "installEntitledRelease":
                if (!TryReadReference(message.Payload, out AppReference? entitledApp)) {
                    SendToast("Invalid release.", "error");
                    break;
                }
                // The entitlement install is started on the thread pool rather than awaited
                // directly.
                _ = InstallRequestedAsync(entitledApp!, () => Task.Run(() =>
                    RuntimeServices.Entitlements.InstallAsync(entitledApp!, RuntimeServices.Store)));
                break;
            default:
                SendToast($"Unknown Melvivex action '{message.Type}'.", "error");
                break;
        }
    }

    /// <summary>
    /// Active versions of the same app id, other than the one being installed, are collected newest
    /// first for the toast. For example, installing 2.0 with 1.0 and 1.5 installed yields "1.5, 1.0
    /// will be replaced on restart." No success toast appears when RunAsync returns false because
    /// the panel was busy, closed or the install failed.
    /// </summary>
    async Task InstallRequestedAsync(AppReference app, Func<Task> install)
    {
        string[] replaced = RuntimeServices.Catalog.Apps
            .Where(package => package.Manifest.Id == app.Id &&
                              package.Manifest.Version != app.Version &&
                              !RuntimeServices.Store.IsUninstallScheduled(new AppReference(
                                  package.Manifest.Id, package.Manifest.Version)))
            .Select(package => package.Manifest.Version)
            .OrderByDescending(version => version, ReleaseVersionComparer.Instance)
            .ToArray();
        if (!await RunAsync(async () =>
        {
            await install();
            // The catalog is refreshed after install so the next snapshot lists the new package.
            await Task.Run(RuntimeServices.Catalog.Refresh);
        })) return;
        string replacement = replaced.Length switch
        {
            0 => "",
            1 => $" {replaced[0]} will be replaced on restart.",
            _ => $" {string.Join(", ", replaced)} will be replaced on restart."
        };
        SendToast($"{app.Id} {app.Version} is installed and will become active after Rhino restarts.{replacement}");
    }

    void OpenRequestedApp(JsonElement payload)
    {
        // Applies the same shape check as TryReadReference, but does not reject blank strings.
        if (payload.ValueKind != JsonValueKind.Object ||
            !payload.TryGetProperty("id", out JsonElement id) ||
            !payload.TryGetProperty("version", out JsonElement version) ||
            id.ValueKind != JsonValueKind.String ||
            version.ValueKind != JsonValueKind.String)
        {
            SendToast("The selected app is invalid.", "error"); return;
        }
        // Matches only packages not scheduled for uninstall. When none match, the status is
        // re-rendered so the page drops the stale entry.
        InstalledPackage? package = RuntimeServices.Catalog.Apps.SingleOrDefault(app => app.Manifest.Id == id.GetString() &&
                                                   app.Manifest.Version == version.GetString() &&
                                                   !RuntimeServices.Store.IsUninstallScheduled(new AppReference(
                                                       app.Manifest.Id, app.Manifest.Version)));
        if (package is null) { SendToast("That app release is no longer installed.", "error"); RenderApps(); return; }
        OpenApp(package);
    }

    async Task UninstallRequestedAppAsync(JsonElement payload)
    {
        if (!TryReadReference(payload, out AppReference? reference)) {
            SendToast("The selected app is invalid.", "error");
            return;
        }
        // Uninstall is only scheduled here. The success toast depends on RunAsync returning true.
        if (await RunAsync(async () => await RuntimeServices.Store.ScheduleUninstallAsync(reference!)))
            SendToast("Removed from Apps. Files clear on the next Melvivex start.");
    }

    /// <summary>
    /// Requires an object with string id and version, both non-blank. For example,
    /// {"id":"a","version":" "} returns false with reference null, and so does an undefined
    /// payload.
    /// </summary>
    static bool TryReadReference(JsonElement payload, out AppReference? reference)
    {
        reference = null;
        if (payload.ValueKind != JsonValueKind.Object ||
            !payload.TryGetProperty("id", out JsonElement idElement) ||
            !payload.TryGetProperty("version", out JsonElement versionElement) ||
            idElement.ValueKind != JsonValueKind.String ||
            versionElement.ValueKind != JsonValueKind.String)
        {
            return false;
        }
        string? id = idElement.GetString();
        string? version = versionElement.GetString();
        if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(version)) return false;
        reference = new AppReference(id, version);
        return true;
    }

    void OpenApp(InstalledPackage package)
    {
        if (_closed) return;
        // A manifest whose Rhino major version differs from the running one is refused before any
        // view is created.
        if (package.Manifest.RhinoMajorVersion != RhinoApp.ExeVersion)
        {
            SendToast($"{package.Manifest.Label} targets Rhino {package.Manifest.RhinoMajorVersion}; this is Rhino {RhinoApp.ExeVersion}.", "error");
            return;
        }
        if (_activeView is not null)
        {
            // Asking again for the app that is already open does nothing.
            if (_activeView.App.Id == package.Manifest.Id && _activeView.App.Version == package.Manifest.Version)
                return;
            SendToast("Close the current app before opening another one.", "error");
            return;
        }
        AppView? view = null;
        try
        {
            AppReference target = new(package.Manifest.Id, package.Manifest.Version);
            // The diagnostic reports whether the document state already holds a saved entry for
            // this app id.
            RhinoApp.WriteLine($"Melvivex[diag]: opening {target.Id} {target.Version} for doc #{_document}; saved envelope={MelvivexPlugin.Instance.State(_document).Find(target.Id) is not null}.");
            view = new AppView(_document, package, RuntimeServices.Catalog.Load(target));
            view.CloseRequested += OnAppCloseRequested;
            _activeView = view;
            Content = view;
            RuntimeServices.UserSettings.SetLastOpened(target);
        }
        catch (Exception ex)
        {
            RhinoApp.WriteLine($"Melvivex: OpenApp({package.Manifest.Id}) failed: {ex}");
            // The view is null when the AppView constructor itself threw.
            view?.Dispose();
            SendToast("Could not open " + package.Manifest.Label + ": " +
                      ex.GetBaseException().Message, "error");
        }
    }

    void OnAppCloseRequested(object? sender, EventArgs e) => CloseActiveApp();

    /// <summary>
    /// _activeView is cleared and the handler detached before cleanup, so a further close request
    /// cannot re-enter. The auth gate is recomputed because UpdateGate ignores entitlement changes
    /// while an app is open. CloseSession errors are logged, and Dispose always runs through
    /// finally.
    /// </summary>
    void CloseActiveApp()
    {
        AppView? view = _activeView; if (view is null || _closed) return;
        RhinoApp.WriteLine($"Melvivex[diag]: closing {view.App.Id} {view.App.Version} for doc #{_document}; returning to Apps.");
        _activeView = null;
        view.CloseRequested -= OnAppCloseRequested;
        _gatedByAuth = !IsAuthenticated;
        _accountVisible = _gatedByAuth;
        Content = _gatedByAuth ? RuntimeServices.Account!.View : _landingContent;
        try { view.CloseSession(); } catch (Exception ex) { RhinoApp.WriteLine("Melvivex app cleanup: " + ex.Message); } finally { view.Dispose(); }
        // The status is re-rendered only when the landing page, not the account view, is being
        // shown.
        if (!_gatedByAuth) RenderApps();
    }

    void SendCatalog()
    {
        if (_closed) return;
        AppCatalog catalog = RuntimeServices.Catalog;
        IReadOnlyList<InstalledPackage> installed = catalog.Apps;
        // Packages scheduled for uninstall are reported as blocked and excluded from apps, so they
        // cannot be opened or counted as saves' matches.
        AppReference[] blockedInstalls = installed
            .Where(package => RuntimeServices.Store.IsUninstallScheduled(new AppReference(
                package.Manifest.Id, package.Manifest.Version)))
            .Select(package => new AppReference(package.Manifest.Id, package.Manifest.Version))
            .ToArray();
        InstalledPackage[] apps = installed.Where(package => !RuntimeServices.Store.IsUninstallScheduled(new AppReference(
            package.Manifest.Id, package.Manifest.Version))).ToArray();
        DocumentState state = MelvivexPlugin.Instance.State(_document);
        // For each app saved in the document, picks the highest active installed version with the
        // same id and classifies it as missing, rhino-mismatch, or the compatibility result. Any
        // compatibility value other than Exact or Compatible maps to migration-required.
        var saved = state.Apps.Select(saved =>
        {
            InstalledPackage? installed = apps
                .Where(app => app.Manifest.Id == saved.App.Id)
                .OrderByDescending(app => app.Manifest.Version, ReleaseVersionComparer.Instance)
                .FirstOrDefault();
            string status = installed is null
                ? "missing"
                : installed.Manifest.RhinoMajorVersion != RhinoApp.ExeVersion
                    ? "rhino-mismatch"
                    : DocumentState.Compatibility(saved, new(installed.Manifest.Id, installed.Manifest.Version), installed.Manifest.DataSchemaVersion) switch
                    {
                        AppDocumentCompatibility.Exact => "exact",
                        AppDocumentCompatibility.Compatible => "compatible",
                        _ => "migration-required"
                    };
            return new { saved.App.Id, SavedVersion = saved.App.Version, saved.SchemaVersion, Label = installed?.Manifest.Label ?? saved.App.Id,
                InstalledVersion = installed?.Manifest.Version, Status = status };
        }).ToArray();
        // Only saves with no installed app of that id are listed as unavailable.
        object[] unavailableSaves = saved.Where(saved => saved.Status == "missing")
            .Select(saved => new { id = saved.Id, platformVersion = saved.SavedVersion, label = saved.Label }).ToArray();
        // Among exact matches, picks the highest installed version, with ties broken by ordinal
        // id, or null when there are none.
        string? lastOpenedId = saved.Where(saved => saved.Status == "exact")
            .OrderByDescending(saved => saved.InstalledVersion, ReleaseVersionComparer.Instance)
            .ThenBy(saved => saved.Id, StringComparer.Ordinal)
            .Select(saved => saved.Id)
            .FirstOrDefault();
        // The catalog field maps each app id to its distinct versions from installed packages,
        // available releases and entitlements, newest first. The updates field lists active app
        // ids that have an available release without '-' newer than their highest installed
        // version. For example, installed 1.2 with available 1.3 is listed, but with only 1.3-beta
        // available it is not. Entitlement entries use the app id as sourceId and a fixed name and
        // origin.
        SendToLanding("catalog", new
        {
            status = _status,
            runtime = RuntimeServices.RuntimeIdentity,
            busy = _busy,
            sources = RuntimeServices.Releases.Sources,
            available = RuntimeServices.Releases.Available.Select(r => new
            {
                sourceId = r.Source.Id,
                r.Source.Id,
                r.Source.Name,
                r.Release.Manifest,
                r.Release.ReleaseNotes
            }) ,
            entitlements = RuntimeServices.Entitlements.Status.Snapshot?.Releases.Select(r => new {
                sourceId = r.AppId, releaseId = r.ReleaseId, appId = r.AppId, name = "Organisation entitlement", origin = "Cloud"
            }).ToArray() ?? [],
            entitlementStatus = new { state = RuntimeServices.Entitlements.Status.State.ToString(),
                message = RuntimeServices.Entitlements.Status.Message, canInstall = RuntimeServices.Entitlements.Status.CanInstall,
                orgId = RuntimeServices.Entitlements.Status.Snapshot?.OrgId },
            saved = state.Apps.Select(a => a.App).ToArray(),
            blockedInstalls,
            catalog = installed.Select(a => new AppReference(a.Manifest.Id, a.Manifest.Version))
                .Concat(RuntimeServices.Releases.Available.Select(r => new AppReference(r.Release.Manifest.Id, r.Release.Manifest.Version)))
                .Concat(RuntimeServices.Entitlements.Status.Snapshot?.Releases.Select(r => r.App) ?? Enumerable.Empty<AppReference>())
                .GroupBy(a => a.Id)
                .ToDictionary(g => g.Key, g => g.Select(a => a.Version).Distinct().OrderByDescending(v => v, ReleaseVersionComparer.Instance).ToArray()),
            updates = apps.GroupBy(a => a.Manifest.Id)
                .Where(g => RuntimeServices.Releases.Available.Any(r =>
                    r.Release.Manifest.Id == g.Key &&
                    !r.Release.Manifest.Version.Contains('-') &&
                    ReleaseVersionComparer.Instance.Compare(
                        r.Release.Manifest.Version,
                        g.OrderByDescending(p => p.Manifest.Version, ReleaseVersionComparer.Instance).First().Manifest.Version) > 0))
                .Select(g => g.Key)
                .ToArray(),
            apps = apps.OrderByDescending(a => a.Manifest.Version, ReleaseVersionComparer.Instance).Select(package => new
            { id = package.Manifest.Id, version = package.Manifest.Version, label = package.Manifest.Label, description = package.Manifest.Description, category = package.Manifest.Category, icon = package.Manifest.Icon,
            }).ToArray(),
            lastOpened = RuntimeServices.UserSettings.LastOpenedApp,
            warnings = RuntimeServices.BootstrapIssues.Concat(catalog.Issues).Concat(RuntimeServices.Releases.Issues).ToArray(),
            unavailableSaves,
            saves = saved,
            lastOpenedId
        });
    }

    void SendToast(string message, string kind = "info")
    {
        SendToLanding("toast", new { message, kind });
    }

    /// <summary>
    /// Runs the action on the UI thread, directly when the caller is already on it, and drops it
    /// once the panel is closed.
    /// </summary>
    void Dispatch(Action action)
    {
        if (_closed) return;
        if (RhinoApp.InvokeRequired) RhinoApp.InvokeOnUiThread(action);
        else action();
    }

    void SendToLanding(string type, object payload)
    {
        // The JSON is embedded directly as a script literal. If the page dispatcher is not defined
        // yet, the message is pushed onto a pending array on window.
        string json = JsonSerializer.Serialize(new { type, payload }, AppJson.Options);
        string script = $$"""
            (() => {
              const message = {{json}};
              if (typeof window.melvivexShellDispatch === 'function') window.melvivexShellDispatch(message);
              else (window.__melvivexShellPending ??= []).push(message);
            })();
            """;
        Dispatch(() => _landingScripts.Execute(script));
    }

    void CloseSessions()
    {
        // Repeated calls are ignored after the first. The static entitlement event and the shared
        // account event are unsubscribed so those services no longer call back into, or hold, this
        // panel.
        if (_closed) return; _closed = true;
        RuntimeServices.Entitlements.StatusChanged -= OnEntitlementStatusChanged;
        AuthBrowser? account = RuntimeServices.Account;
        if (account is not null) account.ProfileCloseRequested -= CloseProfile;
        // The shared account view is swapped out of Content before the web view is disposed.
        if (_accountVisible) { Content = _landingContent; _accountVisible = false; }
        _landing.MessageReceived -= OnLandingMessage;
        if (_activeView is { } view)
        {
            _activeView = null;
            view.CloseRequested -= OnAppCloseRequested;
            try { view.CloseSession(); }
            catch (Exception ex) { RhinoApp.WriteLine("Melvivex app cleanup: " + ex.Message); }
            view.Dispose();
        }
        _landingServer?.Dispose();
        _landing.Dispose();
    }

    void OnEntitlementStatusChanged(object? sender, EntitlementStatus status)
    {
        // Status changes can arrive off the UI thread, so gate and catalog updates are marshalled
        // through Dispatch.
        if (!_closed) Dispatch(() => { UpdateGate(); SendCatalog(); });
    }

    void UpdateGate()
    {
        // Leaves the gate alone while an app is open; CloseActiveApp recomputes it afterwards.
        // Content changes only when the authentication state actually flipped.
        if (_closed || _activeView is not null) return;
        if (_gatedByAuth && IsAuthenticated)
        {
            _gatedByAuth = false; _accountVisible = false;
            RuntimeServices.Account!.HideProfile(); Content = _landingContent;
        }
        else if (!_gatedByAuth && !IsAuthenticated)
        {
            _gatedByAuth = true; _accountVisible = true; Content = RuntimeServices.Account!.View;
        }
    }

    void CloseProfile()
    {
        // Every panel subscribes to the shared account, so each one acts only if it showed the
        // profile by choice rather than because of the auth gate.
        if (!_accountVisible || _closed || _gatedByAuth) return;
        _accountVisible = false;
        RuntimeServices.Account!.HideProfile();
        Content = _landingContent;
        SendCatalog();
    }

    public static void CloseDocument(uint serial)
    {
        // Iterates a snapshot of the registry, then prunes entries that are collected or closed.
        foreach (WeakReference<AppPanel> reference in Panels.ToArray())
            if (reference.TryGetTarget(out AppPanel? panel) && panel._document == serial) panel.CloseSessions();
        Panels.RemoveAll(reference => !reference.TryGetTarget(out AppPanel? panel) || panel._closed);
    }

    /// <summary>
    /// Counts panels that had an open app. Each close is dispatched, so it may complete after this
    /// returns.
    /// </summary>
    public static int ReturnAllToLandingForDocumentOpen()
    {
        int returned = 0;
        foreach (WeakReference<AppPanel> reference in Panels.ToArray())
            if (reference.TryGetTarget(out AppPanel? panel) && panel.ReturnToLandingForDocumentOpen())
                returned++;
        Panels.RemoveAll(reference => !reference.TryGetTarget(out AppPanel? panel) || panel._closed);
        return returned;
    }

    public static void RefreshDocument(uint serial)
    {
        // Closed panels are skipped, and status rendering is marshalled to the UI thread.
        foreach (WeakReference<AppPanel> reference in Panels.ToArray())
            if (reference.TryGetTarget(out AppPanel? panel) && panel._document == serial && !panel._closed)
                panel.Dispatch(panel.RenderApps);
        Panels.RemoveAll(reference => !reference.TryGetTarget(out AppPanel? panel) || panel._closed);
    }

    bool ReturnToLandingForDocumentOpen()
    {
        if (_closed || _activeView is null) return false;
        Dispatch(CloseActiveApp);
        return true;
    }

    public static void CloseAll()
    {
        foreach (WeakReference<AppPanel> reference in Panels.ToArray())
            if (reference.TryGetTarget(out AppPanel? panel)) panel.CloseSessions();
        // Every panel has been closed, so the registry is emptied outright.
        Panels.Clear();
    }

    protected override void Dispose(bool disposing)
    {
        // Closing sessions on dispose unhooks the static events and releases the server, web view
        // and any open app.
        if (disposing) CloseSessions();
        base.Dispose(disposing);
    }

    sealed class ShellMessage
    {
        /// <summary>
        /// A message without a type falls through to the unknown-action toast with an empty name. A
        /// missing payload leaves an undefined JsonElement, which the payload checks reject.
        /// </summary>
        public string Type { get; set; } = string.Empty;
        public JsonElement Payload { get; set; }
    }
}
