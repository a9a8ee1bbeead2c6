/*
 * Keeps a saved list of local source folders, reads each enabled folder's index.json into checked
 * release entries, and installs a chosen release into a package store. RefreshAsync gathers
 * releases from every enabled source and turns a failing source into an issue message. It drops
 * any app id and version that sources list with different digests, then sorts the rest newest
 * first with ReleaseVersionComparer. InstallAsync refreshes before each install and checks the
 * archive's own manifest against the index. Settings changes replace the settings record under a
 * lock and are written through a temporary file.
 */
namespace Melvivex.Runtime;

using System.IO.Compression;
using System.Text.Json;
using Melvivex.AppSdk;
using static System.Math;

public sealed record AppSource(string Id, string Name, string Path, bool Enabled = true);

public sealed record SourceRelease(PackageManifest Manifest, string Archive, string Sha256, string? ReleaseNotes = null, DateTimeOffset? PublishedAt = null);

public sealed record ReleaseIndex(int FormatVersion, SourceRelease[] Releases);

public sealed record AvailableRelease(AppSource Source, SourceRelease Release);

/// <summary>Reads the app-owned release-index format from an explicit local source folder.</summary>
public sealed class LocalReleaseSource(AppSource source) : IAppReleaseSource
{
    /// <summary>
    /// Parsing runs on a worker thread, and one bad entry rejects the whole index: a wrong format
    /// version, a failed manifest or archive-path check, a malformed digest or a repeated release.
    /// Valid entries are returned in file order.
    /// </summary>
    public Task<IReadOnlyList<SourceRelease>> ListAsync(CancellationToken cancellation = default) => Task.Run(() =>
    {
        ReleaseIndex index = JsonSerializer.Deserialize<ReleaseIndex>(File.ReadAllText(Path.Combine(source.Path, "index.json")), AppJson.Options) ?? throw new InvalidDataException("Empty release index.");
        if (index.FormatVersion != 1 || index.Releases is null) throw new InvalidDataException("Unsupported release index.");
        HashSet<AppReference> identities = [];
        foreach (SourceRelease release in index.Releases)
        {
            cancellation.ThrowIfCancellationRequested();
            release.Manifest.Validate(); PackageManifest.SafePath(source.Path, release.Archive);
            // Upper- and lower-case hex are both accepted, which is why RefreshAsync lowercases
            // digests before comparing them.
            if (release.Sha256 is not { Length: 64 } || !release.Sha256.All(Uri.IsHexDigit)) throw new InvalidDataException("Invalid archive digest.");
            // AppReference pairs id with version, so one index may list several versions of an app
            // but not the same version twice.
            if (!identities.Add(new(release.Manifest.Id, release.Manifest.Version))) throw new InvalidDataException("Duplicate release identity.");
        }
        return (IReadOnlyList<SourceRelease>)index.Releases;
    }, cancellation);
}

/// <summary>Persists the configured source folders.</summary>
public sealed class ReleaseSources
{
    private readonly string _file;
    private Settings _settings;
    private readonly object _gate = new();
    public AvailableRelease[] Available { get; private set; } = [];
    public string[] Issues { get; private set; } = [];
    public ReleaseSources(string file)
    {
        _file = file;
        // A missing file starts with no sources, but a file whose JSON deserializes to null is an
        // error.
        _settings = File.Exists(file) ? JsonSerializer.Deserialize<Settings>(File.ReadAllText(file), AppJson.Options) ?? throw new InvalidDataException("Invalid source settings.") : new([]);
    }
    /// <summary>
    /// A copy is returned under the lock, so callers can enumerate it while other threads replace
    /// the list.
    /// </summary>
    public AppSource[] Sources { get { lock (_gate) return [.. _settings.Sources]; } }
    public void Add(string path)
    {
        path = Path.GetFullPath(path);
        if (!Directory.Exists(path)) throw new DirectoryNotFoundException("The source folder does not exist: " + path);
        if (!File.Exists(Path.Combine(path, "index.json"))) throw new InvalidDataException($"'{path}' is not an app source. Choose the folder containing index.json.");
        lock (_gate)
        {
            // Paths are compared as exact strings after GetFullPath, and adding a known folder
            // again silently changes nothing.
            if (_settings.Sources.Any(s => s.Path == path)) return;
            _settings = _settings with { Sources = [.. _settings.Sources, new(Guid.NewGuid().ToString("N"), new DirectoryInfo(path).Name, path)] };
            Save();
        }
    }
    /// <summary>
    /// An unknown id leaves the list unchanged but still rewrites the file.
    /// </summary>
    public void SetEnabled(string id, bool enabled) { lock (_gate) { _settings = _settings with { Sources = [.. _settings.Sources.Select(s => s.Id == id ? s with { Enabled = enabled } : s)] }; Save(); } }
    public void Remove(string id) { lock (_gate) { _settings = _settings with { Sources = [.. _settings.Sources.Where(s => s.Id != id)] }; Save(); } }
    public void Rename(string id, string name)
    {
        // Length is checked before trimming, so a name padded past 80 characters is rejected even
        // if the trimmed text would fit.
        if (string.IsNullOrWhiteSpace(name) || name.Length > 80) throw new ArgumentException("Enter a source name of at most 80 characters.");
        lock (_gate) { _settings = _settings with { Sources = [.. _settings.Sources.Select(s => s.Id == id ? s with { Name = name.Trim() } : s)] }; Save(); }
    }
    /// <summary>
    /// The new file is written first and then moved over the old one with overwrite, so a failed
    /// write leaves the previous settings in place.
    /// </summary>
    private void Save() { Directory.CreateDirectory(Path.GetDirectoryName(_file)!); string temporary = _file + ".pending"; File.WriteAllText(temporary, JsonSerializer.Serialize(_settings, AppJson.Options)); File.Move(temporary, _file, true); }
    public async Task RefreshAsync()
    {
        List<AvailableRelease> releases = []; List<string> issues = [];
        // Sources returns a snapshot, so no lock is held across the awaits.
        foreach (var source in Sources.Where(s => s.Enabled))
        { try { releases.AddRange((await new LocalReleaseSource(source).ListAsync()).Select(r => new AvailableRelease(source, r))); } catch (Exception e) { issues.Add(source.Name + ": " + e.Message); } }
        // Example: two sources list app X 1.2.0; if their digests differ only in case, the group
        // has one distinct digest and both entries stay, but two different digests put X 1.2.0 in
        // conflicts.
        HashSet<AppReference> conflicts = [.. releases.GroupBy(r => new AppReference(r.Release.Manifest.Id, r.Release.Manifest.Version)).Where(g => g.Select(r => r.Release.Sha256.ToLowerInvariant()).Distinct().Count() > 1).Select(g => g.Key)];
        issues.AddRange(conflicts.Select(a => $"Conflicting source contents for {a.Id} {a.Version}; installation blocked."));
        // Conflicting entries are removed from every source, and Available and Issues are replaced
        // as whole arrays.
        Available = [.. releases.Where(r => !conflicts.Contains(new(r.Release.Manifest.Id, r.Release.Manifest.Version))).OrderByDescending(r => r.Release.Manifest.Version, ReleaseVersionComparer.Instance)]; Issues = [.. issues];
    }
    public async Task InstallAsync(string sourceId, AppReference app, PackageStore store)
    {
        await RefreshAsync();
        // Single throws if the release is absent, for example because its source is disabled,
        // failed to read or was blocked by a conflict.
        AvailableRelease release = Available.Single(r => r.Source.Id == sourceId && r.Release.Manifest.Id == app.Id && r.Release.Manifest.Version == app.Version);
        // Reject stale indexes before hashing or copying the announced archive.
        string archivePath = PackageManifest.SafePath(release.Source.Path, release.Release.Archive);
        // The index manifest must equal the archive's manifest.json, so an index edited after the
        // archive was built is refused.
        using (ZipArchive archive = ZipFile.OpenRead(archivePath))
        using (Stream entry = (archive.GetEntry("manifest.json") ?? throw new InvalidDataException("Missing manifest.")).Open())
            if (JsonSerializer.Deserialize<PackageManifest>(entry, AppJson.Options) != release.Release.Manifest) throw new InvalidDataException("Release index does not match the archive manifest.");
        await store.InstallFileAsync(archivePath, release.Release.Sha256, default, false, true);
        await store.ScheduleUninstallOtherReleasesAsync(app); // only after a validated install
    }
    private sealed record Settings(AppSource[] Sources);
}

/// <summary>Numeric ordering of the major.minor.patch components; pre-release identifiers follow, compared numerically or by ordinal.</summary>
public sealed class ReleaseVersionComparer : IComparer<string>
{
    public static readonly ReleaseVersionComparer Instance = new();
    /// <summary>
    /// Null counts as 0.0.0; text after the first hyphen is the pre-release part, and the first
    /// three dot parts are compared as BigInteger, so long numbers never overflow.
    /// </summary>
    public int Compare(string? x, string? y)
    {
        string[] a = (x ?? "0.0.0").Split('-', 2), b = (y ?? "0.0.0").Split('-', 2);
        string[] ca = a[0].Split('.'), cb = b[0].Split('.');
        for (int i = 0; i < 3; i++) { int c = System.Numerics.BigInteger.Parse(ca[i]).CompareTo(System.Numerics.BigInteger.Parse(cb[i])); if (c != 0) return c; }
        // A version without a pre-release part ranks higher, so 1.2.0 sorts after 1.2.0-rc.1.
        if (a.Length != b.Length) return a.Length == 1 ? 1 : -1;
        if (a.Length == 1) return 0;
        string[] pa = a[1].Split('.'), pb = b[1].Split('.');
        for (int i = 0; i < Min(pa.Length, pb.Length); i++)
        {
            bool na = System.Numerics.BigInteger.TryParse(pa[i], out var ia), nb = System.Numerics.BigInteger.TryParse(pb[i], out var ib);
            // numeric identifiers have lower precedence than alphanumeric, regardless of length
            int c = na && nb ? ia.CompareTo(ib) : na != nb ? na ? -1 : 1 : string.CompareOrdinal(pa[i], pb[i]);
            if (c != 0) return c;
        }
        // When all shared identifiers match, fewer identifiers rank lower, so rc sorts before
        // rc.1.
        return pa.Length.CompareTo(pb.Length);
    }
}
