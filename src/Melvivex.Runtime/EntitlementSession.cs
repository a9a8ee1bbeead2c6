/*
 * Tracks whether the signed-in organisation may install apps, and installs releases from its
 * entitlement snapshot. StartAsync runs one refresh and starts a timer that repeats it;
 * RefreshAsync asks RequestCredential for a token, fetches a snapshot through the client and
 * stores the result through Set. InstallAsync refreshes first, then checks the status and release
 * under the same semaphore that refreshes use. A generation counter, bumped by IdentityChanged and
 * Dispose, makes results from earlier work be dropped. Subscribers are notified through the
 * publish delegate passed to the constructor.
 */
using Melvivex.AppSdk;

namespace Melvivex.Runtime;

/// <summary>Best-effort organisation entitlement freshness for an active UI session.</summary>
public sealed class EntitlementSession : IDisposable
{
    /// <summary>
    /// A refresh repeats every 6 h; a successful snapshot stays usable for installs for up to 36 h
    /// after its last success.
    /// </summary>
    public static readonly TimeSpan RefreshInterval = TimeSpan.FromHours(6);
    public static readonly TimeSpan OfflineGrace = TimeSpan.FromHours(36);
    private readonly EntitlementClient _client;
    /// <summary>
    /// Runs each StatusChanged notification; supplied by the caller.
    /// </summary>
    private readonly Action<Action> _publish;
    private readonly Func<DateTimeOffset> _now;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly CancellationTokenSource _lifetime = new();
    private readonly object _stateGate = new();
    private System.Threading.Timer? _timer;
    /// <summary>
    /// Incremented on identity change and disposal; work that captured an older value cannot store
    /// its result.
    /// </summary>
    private long _generation;
    private bool _disposed;
    /// <summary>
    /// Linked source of the install in progress, kept so IdentityChanged can cancel it.
    /// </summary>
    private CancellationTokenSource? _download;
    private EntitlementStatus _status = new(
        EntitlementState.SignedOut, null, null,
        "Sign in to see your organisation’s apps.");

    public EntitlementSession(
        EntitlementClient client, Action<Action> publish, Func<DateTimeOffset>? now = null)
    {
        _client = client;
        _publish = publish;
        _now = now ?? (() => DateTimeOffset.UtcNow);
    }

    public event EventHandler<EntitlementStatus>? StatusChanged;

    public Func<CancellationToken, Task<BrowserCredential>>? RequestCredential { get; set; }
    public EntitlementStatus Status {
        get {
            lock (_stateGate)
            {
                // The stored status is not changed here. If it allows installing but the last
                // success is 36 h or more old, the getter reports Stale with a reconnect message.
                // Example: last success 08:00 on day one, now 20:00 on day two, which is exactly
                // 36 h, so the result is Stale.
                return ((_status.CanInstall && _status.LastSuccess is { } healthy &&
                         _now() - healthy >= OfflineGrace)
                    ? _status with {
                        State = EntitlementState.Stale,
                        Message = "Reconnect to refresh organisation access before installing.",
                    }
                    : _status);
            }
        }
    }

    public Task StartAsync()
    {
        lock (_stateGate)
        {
            // Calling it again after the first call, or after disposal, does nothing. The timer's
            // first tick comes after one interval because the refresh returned below covers the
            // start.
            if (_disposed || _timer != null) return Task.CompletedTask;
            _timer = new System.Threading.Timer(
                _ => _ = RefreshAsync(), null, RefreshInterval, RefreshInterval);
        }
        return RefreshAsync();
    }
    /// <summary>Immediately revokes prior account authority and cancels any download
    /// that is still in flight.</summary>
    public void IdentityChanged()
    {
        CancellationTokenSource? token;
        lock (_stateGate) {
            if (_disposed) return;
            // Refreshes that started earlier now hold an outdated generation, so their Set calls
            // are ignored. A running install fails its generation check after the download.
            _generation++;
            _status = new(EntitlementState.SignedOut, null, null,
                "Checking organisation access…");
            token = _download;
        }
        // The install may already have disposed its linked source through its using declaration,
        // so Cancel can throw ObjectDisposedException.
        try { token?.Cancel(); } catch (ObjectDisposedException) { }
        Notify();
    }
    public async Task RefreshAsync(CancellationToken cancellation = default)
    {
        // Runs before taking _gate, so waiting for the sign-in page does not hold up installs
        // waiting on the gate.
        BrowserCredential? credential = RequestCredential == null ? null
            : await RequestCredential(cancellation).ConfigureAwait(false);
        // The semaphore lets only one refresh or install check run at a time.
        await _gate.WaitAsync(cancellation).ConfigureAwait(false);
        try
        {
            long generation;
            lock (_stateGate)
            {
                if (_disposed) return;
                // The generation is captured under the lock. Any later identity change or disposal
                // makes every Set from this refresh a no-op.
                generation = _generation;
            }
            if (credential?.Token is not { } token)
            {
                Set(new(EntitlementState.SignedOut, null, null, "Sign in to see your organisation’s apps."), generation);
                return;
            }
            Exception? lastError = null;
            // Up to three attempts with 1 s then 2 s delays between them; only non-access,
            // non-cancellation failures retry.
            for (int attempt = 0; attempt < 3; attempt++)
            {
                if (attempt > 0)
                {
                    await Task.Delay(TimeSpan.FromSeconds(attempt), cancellation)
                        .ConfigureAwait(false);
                }
                try
                {
                    var snapshot = await _client.GetAsync(token, cancellation)
                        .ConfigureAwait(false);
                    // Success stores the new snapshot and uses the current time as LastSuccess.
                    Set(new(EntitlementState.Current, snapshot, _now(),
                        $"Organisation apps updated {_now():MMM d, HH:mm}."), generation);
                    return;
                }
                catch (EntitlementAccessException access)
                {
                    // Access failures set their own state with no snapshot and never enter the
                    // retry loop.
                    Set(new(access.State, null, null, access.Message), generation);
                    return;
                }
                catch (OperationCanceledException e) when (cancellation.IsCancellationRequested)
                {
                    throw e;
                }
                catch (Exception e)
                {
                    lastError = e;
                }
            }
            // Cancellation that arrives after the last failed attempt is raised as cancellation,
            // not turned into a degraded state.
            if (cancellation.IsCancellationRequested) throw new OperationCanceledException(cancellation);
            // When all three attempts fail, the status is degraded but the previous snapshot is
            // kept.
            Degrade(generation);
            System.Diagnostics.Debug.WriteLine($"[Melvivex] Entitlement refresh failed: {lastError}");
        }
        finally { _gate.Release(); }
    }
    public async Task<InstalledPackage> InstallAsync(AppReference app, PackageStore store,
        CancellationToken cancellation = default)
    {
        // The download stops if either the caller cancels or the session is disposed, because
        // Dispose cancels the lifetime source.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellation, _lifetime.Token);
        // Refreshing first means the checks below use fresh entitlements. The semaphore is
        // released in between and taken again.
        await RefreshAsync(cancellation).ConfigureAwait(false);
        await _gate.WaitAsync(cancellation).ConfigureAwait(false);
        try
        {
            long generation;
            EntitledRelease release;
            lock (_stateGate)
            {
                if (_disposed) throw new ObjectDisposedException(nameof(EntitlementSession));
                // Reads the Status getter, not the stored field, so the 36 h rule applies here
                // too.
                var status = Status;
                if (!status.CanInstall) throw new InvalidOperationException("Reconnect your organisation before installing.");
                // If two releases in the snapshot match the same app, SingleOrDefault throws.
                var match = status.Snapshot?.Releases
                    .SingleOrDefault(r => r.App == app);
                if (match == null) throw new InvalidOperationException("This release is not available to the current organisation.");
                release = match;
                // The link must stay valid for at least 30 s more. Example: it expires at 12:00:20
                // and the time is now 12:00:00, so the install is refused.
                if (release.ExpiresAt <= _now().AddSeconds(30))
                    throw new InvalidOperationException("Reconnect to renew this download link.");
                generation = _generation;
                // Publishing the source lets IdentityChanged cancel this download. The finally
                // below clears it only if it still refers to this install.
                _download = linked;
            }
            try
            {
                InstalledPackage package = await store.InstallUrlAsync(
                    release.DownloadUrl, release.Sha256, linked.Token, app).ConfigureAwait(false);
                lock (_stateGate) {
                    // If the account changed while the download ran, this throws after
                    // InstallUrlAsync has returned. Uninstalling other releases is then skipped.
                    if (generation != _generation) throw new InvalidOperationException(
                        "Account changed during installation. Refresh apps before continuing.");
                }
                await store.ScheduleUninstallOtherReleasesAsync(app, linked.Token)
                    .ConfigureAwait(false);
                return package;
            }
            finally { lock (_stateGate) { if (ReferenceEquals(_download, linked)) _download = null; } }
        }
        finally { _gate.Release(); }
    }

    private void Degrade(long generation)
    {
        var current = Status;
        // Degraded only while a snapshot exists and the last success is within 36 h; otherwise
        // Stale. The previous snapshot and timestamp are kept either way.
        bool hasGrace = current.Snapshot != null && current.LastSuccess is { } last &&
            _now() - last < OfflineGrace;
        // Example: a snapshot that last succeeded 10 h ago becomes Degraded; one from 40 h ago, or
        // no snapshot, becomes Stale.
        Set(current with {
            State = hasGrace ? EntitlementState.Degraded : EntitlementState.Stale,
            Message = hasGrace
                ? "Offline: the session token cannot refresh. Installed apps remain available."
                : "Reconnect to refresh organisation access before installing.",
        }, generation);
    }
    private void Set(EntitlementStatus status, long generation)
    {
        lock (_stateGate) {
            // Results from a generation that was superseded, or arriving after disposal, are
            // dropped without a notification.
            if (_disposed || generation != _generation) return;
            _status = status;
        }
        Notify();
    }
    /// <summary>
    /// The handler reads Status when the publish delegate runs it, so subscribers see the status at
    /// that moment. Nothing is raised once disposed.
    /// </summary>
    private void Notify() => _publish(() => { if (!_disposed) StatusChanged?.Invoke(this, Status); });
    public void Dispose()
    {
        lock (_stateGate) {
            if (_disposed) return;
            _disposed = true;
            // Incrementing the generation stops refreshes still in flight from storing results.
            _generation++;
        }
        _timer?.Dispose();
        _lifetime.Cancel();
        _client.Dispose();
    }
}
