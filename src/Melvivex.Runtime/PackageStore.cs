/*
 * Installs, verifies and removes packaged apps under a root directory laid out as Root/Id/Version,
 * where each release holds its extracted files plus a receipt.json of SHA-256 digests. An archive
 * from a local file or an HTTPS download is first copied, with a size cap, into a private
 * .install- staging folder under Root. InstallStagedArchive then extracts and checks it and moves
 * it into place, and the staging folder is deleted whether or not that succeeds. Verify re-checks
 * a release against its receipt before it is uninstalled or reused. Deferred removals are kept as
 * a JSON list in Root that is read and rewritten only while holding _uninstallGate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using Melvivex.AppSdk;

namespace Melvivex.Runtime;

public sealed class PackageStore
{
    /// <summary>
    /// Cap on the archive bytes copied into staging; the same cap also rejects a download whose
    /// declared Content-Length is larger.
    /// </summary>
    public const long MaxArchiveBytes = 64L * 1024 * 1024;
    /// <summary>
    /// Cap on the sum of the declared uncompressed sizes of all file entries, so a small archive
    /// cannot expand without limit.
    /// </summary>
    private const long MaxExpandedBytes = 256L * 1024 * 1024;

    /// <summary>
    /// Called once per download to build the HttpClient handler; the default refuses redirects, so
    /// any non-200 answer fails.
    /// </summary>
    private readonly Func<HttpMessageHandler> _handlerFactory;

    public string Root { get; }
    /// <summary>
    /// Serialises every read-modify-write of the scheduled-uninstall list within this instance.
    /// </summary>
    private readonly object _uninstallGate = new object();
    /// <summary>
    /// Thrown when an install is refused because the release is queued for removal and restoring
    /// was not requested.
    /// </summary>
    private sealed class ScheduledUninstallException : Exception
    {
    }

    public PackageStore(string root, Func<HttpMessageHandler>? handlerFactory = null)
    {
        // Stored as an absolute path because Verify and InstalledReleasePath compare full paths
        // against it.
        Root = Path.GetFullPath(root);
        _handlerFactory = handlerFactory ?? (static () => new HttpClientHandler { AllowAutoRedirect = false });
    }

    /// <summary>
    /// Runs the blocking install on the thread pool; restoreUninstalledRelease decides whether a
    /// queued removal of the same release is cancelled or makes the install fail.
    /// </summary>
    public Task<InstalledPackage> InstallFileAsync(
        string archive,
        string? expectedSha256 = null,
        CancellationToken cancellation = default,
        bool replaceExistingDevelopmentInstall = false,
        bool restoreUninstalledRelease = true)
        => Task.Run(() => InstallFile(
            archive,
            expectedSha256,
            cancellation,
            replaceExistingDevelopmentInstall,
            restoreUninstalledRelease), cancellation);

    /// <summary>
    /// Installs every .melvivexapp file directly in the directory, in ordinal file-name order so
    /// the run is repeatable; a missing directory yields an empty list.
    /// </summary>
    public async Task<IReadOnlyList<PackageImportIssue>> ImportDirectoryAsync(
        string directory,
        CancellationToken cancellation = default,
        bool replaceExistingDevelopmentInstalls = false)
    {
        if (!Directory.Exists(directory))
            return [];
        var issues = new List<PackageImportIssue>();
        foreach (var archive in Directory
            .EnumerateFiles(directory, "*.melvivexapp", SearchOption.TopDirectoryOnly)
            .OrderBy(Path.GetFileName, StringComparer.Ordinal))
            try
            {
                // Archives whose release is queued for removal are skipped instead of being
                // reinstalled, which would clear their queued removal.
                if (IsScheduledForUninstall(archive)) continue;
                await InstallFileAsync(archive, cancellation: cancellation,
                    replaceExistingDevelopmentInstall: replaceExistingDevelopmentInstalls)
                    .ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
            {
                // Cancellation requested by the caller ends the whole import rather than being
                // recorded as one archive's issue.
                throw;
            }
            catch (Exception exception)
            {
                // Any other failure, including an unreadable manifest, is reported per file and
                // the loop continues with the next archive.
                issues.Add(new(Path.GetFileName(archive), exception.Message));
            }
        return issues;
    }

    /// <summary>
    /// Reads only the manifest inside the zip, without extracting, to learn the release identity; a
    /// missing, duplicate, empty or invalid manifest throws.
    /// </summary>
    private bool IsScheduledForUninstall(string archive)
    {
        using var zip = ZipFile.OpenRead(archive);
        var manifestEntries = zip.Entries
            .Where(entry => entry.FullName.Equals(
                "manifest.json", StringComparison.Ordinal))
            .ToArray();
        if (manifestEntries.Length != 1)
            throw new InvalidDataException("Package must contain exactly one manifest.json.");
        using var stream = manifestEntries[0].Open();
        var manifest = JsonSerializer.Deserialize<PackageManifest>(stream, PackageManifest.Json)
            ?? throw new InvalidDataException("Package manifest is empty.");
        manifest.Validate();
        return IsUninstallScheduled(new AppReference(manifest.Id, manifest.Version));
    }

    /// <summary>
    /// Downloads and installs one archive; unlike InstallFileAsync the digest is mandatory, and
    /// expectedApp, when given, must equal the manifest identity.
    /// </summary>
    public async Task<InstalledPackage> InstallUrlAsync(
        Uri url,
        string expectedSha256,
        CancellationToken cancellation = default,
        AppReference? expectedApp = null)
    {
        if (url.Scheme != Uri.UriSchemeHttps || !String.IsNullOrEmpty(url.UserInfo))
            throw new InvalidDataException(
                "Package downloads require an HTTPS URL without embedded user credentials.");
        ValidateDigest(expectedSha256);
        using var client = new HttpClient(_handlerFactory()) { Timeout = TimeSpan.FromMinutes(3) };
        // ResponseHeadersRead lets the status and length be checked before any body is read.
        using var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellation);
        if (response.StatusCode != System.Net.HttpStatusCode.OK)
            throw new InvalidDataException(
                $"Package download failed (HTTP {(int)response.StatusCode}). Use the direct blob URL.");
        // Content-Length may be absent; CopyBoundedAsync still enforces the same limit on the
        // actual bytes.
        if (response.Content.Headers.ContentLength > MaxArchiveBytes)
            throw new InvalidDataException("Package download exceeds the size limit.");
        using var stream = await response.Content.ReadAsStreamAsync(cancellation);
        return await InstallAsync(stream, expectedSha256, cancellation, expectedApp);
    }

    /// <summary>
    /// Lists release folders two levels below Root that hold a receipt.json; top-level names
    /// starting with a dot, such as staging and backup folders, are skipped.
    /// </summary>
    public IEnumerable<string> InstalledDirectories()
    {
        if (!Directory.Exists(Root)) return [];
        return Directory.EnumerateDirectories(Root)
            .Where(path => !Path.GetFileName(path).StartsWith('.'))
            .SelectMany(Directory.EnumerateDirectories)
            .Where(path => File.Exists(Path.Combine(path, "receipt.json")));
    }

    public Task ScheduleUninstallAsync(
        AppReference app,
        CancellationToken cancellation = default)
        => Task.Run(() => ScheduleUninstall(app, cancellation), cancellation);

    /// <summary>
    /// Queues removal of every installed release with the same id but a different version; every
    /// listed release is verified first, so one corrupt install fails the whole call.
    /// </summary>
    public Task ScheduleUninstallOtherReleasesAsync(
        AppReference retained,
        CancellationToken cancellation = default)
        => Task.Run(() =>
            {
                var others = InstalledDirectories()
                    .Select(Verify)
                    .Select(package => new AppReference(
                        package.Manifest.Id, package.Manifest.Version))
                    .Where(app => app.Id == retained.Id
                        && app.Version != retained.Version)
                    .ToArray();
                // Scanning and verifying happen outside the lock; only merging into the list is
                // done under it.
                lock (_uninstallGate)
                {
                    cancellation.ThrowIfCancellationRequested();
                    var scheduled = ReadScheduledUninstalls().ToHashSet();
                    foreach (var app in others) scheduled.Add(app);
                    WriteScheduledUninstalls(scheduled);
                }
            }, cancellation);

    /// <summary>
    /// Reads the list from disk each time, so changes written by other calls are seen.
    /// </summary>
    public bool IsUninstallScheduled(AppReference app)
    {
        lock (_uninstallGate) return ReadScheduledUninstalls().Contains(app);
    }

    /// <summary>
    /// Uninstalls each queued release that still has a folder and collects per-release failures;
    /// the list itself is not changed here.
    /// </summary>
    public IReadOnlyList<ScheduledUninstallIssue> ApplyScheduledUninstalls()
    {
        lock (_uninstallGate)
        {
            var issues = new List<ScheduledUninstallIssue>();
            foreach (var app in ReadScheduledUninstalls())
            {
                try
                {
                    if (Directory.Exists(InstalledReleasePath(app)))
                        Uninstall(app, CancellationToken.None);
                }
                catch (Exception exception)
                {
                    issues.Add(new(app, exception.Message));
                }
            }
            return issues;
        }
    }

    public Task UninstallAsync(
        AppReference app,
        CancellationToken cancellation = default)
        => Task.Run(() => Uninstall(app, cancellation), cancellation);

    /// <summary>
    /// Verifies the release before deleting it, so a folder whose manifest names another identity
    /// is left untouched.
    /// </summary>
    private void Uninstall(AppReference app, CancellationToken cancellation)
    {
        cancellation.ThrowIfCancellationRequested();
        var directory = InstalledReleasePath(app);
        if (!Directory.Exists(directory))
            throw new InvalidDataException(app.Id + " " + app.Version + " is not installed.");
        var package = Verify(directory);
        if (package.Manifest.Id != app.Id || package.Manifest.Version != app.Version)
            throw new InvalidDataException("Installed package location disagrees with the requested identity.");
        cancellation.ThrowIfCancellationRequested();
        Directory.Delete(directory, recursive: true);
        // Removes the Id folder once its last version is gone, so InstalledDirectories does not
        // keep empty app folders.
        var parent = Path.GetDirectoryName(directory)!;
        if (Directory.Exists(parent)
            && !Directory.EnumerateFileSystemEntries(parent).Any())
            Directory.Delete(parent);
    }

    /// <summary>
    /// Verifies the release exists and matches its identity before queueing it, then adds it under
    /// the lock unless already present.
    /// </summary>
    private void ScheduleUninstall(
        AppReference app,
        CancellationToken cancellation)
    {
        cancellation.ThrowIfCancellationRequested();
        var directory = InstalledReleasePath(app);
        if (!Directory.Exists(directory))
            throw new InvalidDataException(app.Id + " " + app.Version + " is not installed.");
        var package = Verify(directory);
        if (package.Manifest.Id != app.Id || package.Manifest.Version != app.Version)
            throw new InvalidDataException("Installed package location disagrees with the requested identity.");
        lock (_uninstallGate)
        {
            var scheduled = ReadScheduledUninstalls();
            if (!scheduled.Contains(app))
                WriteScheduledUninstalls(scheduled.Append(app));
        }
    }

    private string ScheduledUninstallsPath
        => Path.Combine(Root, ".scheduled-uninstalls.json");

    /// <summary>
    /// Returns an empty list when the file is absent; malformed JSON becomes InvalidDataException,
    /// and a literal null throws too.
    /// </summary>
    private AppReference[] ReadScheduledUninstalls()
    {
        if (!File.Exists(ScheduledUninstallsPath))
            return [];
        try
        {
            var apps = JsonSerializer.Deserialize<AppReference[]>(
                File.ReadAllText(ScheduledUninstallsPath), PackageManifest.Json)
                ?? throw new InvalidDataException("Scheduled uninstall list is empty.");
            // Each entry is checked with InstalledReleasePath only for its exception, so an entry
            // that would resolve outside Root fails the read.
            foreach (var app in apps)
                InstalledReleasePath(app);
            return apps.Distinct().ToArray();
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException(
                "Scheduled uninstall list is invalid.", exception);
        }
    }

    /// <summary>
    /// Writes the list sorted by id then version with duplicates removed, first to a unique
    /// temporary file, then moves it over the real file.
    /// </summary>
    private void WriteScheduledUninstalls(IEnumerable<AppReference> apps)
    {
        Directory.CreateDirectory(Root);
        var temporary = Path.Combine(Root, ".scheduled-uninstalls-" + Guid.NewGuid().ToString("N"));
        try
        {
            File.WriteAllText(temporary, JsonSerializer.Serialize(
                apps.Distinct().OrderBy(app => app.Id, StringComparer.Ordinal)
                    .ThenBy(app => app.Version, StringComparer.Ordinal), PackageManifest.Json));
            // The move replaces the file in one step, so a reader sees either the old or the new
            // list, never a partly written one.
            File.Move(temporary, ScheduledUninstallsPath, overwrite: true);
        }
        finally
        {
            // Reached with the temporary file still present only when writing or moving failed.
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    /// <summary>
    /// Removes one release from the queue; when nothing remains the file itself is deleted rather
    /// than left holding an empty array.
    /// </summary>
    private void ClearScheduledUninstall(AppReference app)
    {
        lock (_uninstallGate)
        {
            var pending = ReadScheduledUninstalls()
                .Where(item => item != app)
                .ToArray();
            if (pending.Length == 0)
            {
                if (File.Exists(ScheduledUninstallsPath)) File.Delete(ScheduledUninstallsPath);
                return;
            }
            WriteScheduledUninstalls(pending);
        }
    }

    /// <summary>
    /// Maps an identity to Root/Id/Version and throws if the resolved path is not strictly inside
    /// Root.
    /// </summary>
    private string InstalledReleasePath(AppReference app)
    {
        var child = Path.GetFullPath(Path.Combine(Root, app.Id, app.Version));
        // A separator is appended to Root before comparing, so for Root /data/apps an id resolving
        // to /data/apps2/x or to /data/x is rejected, and so is Root itself.
        if (!child.StartsWith(Path.GetFullPath(Root)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                + Path.DirectorySeparatorChar, StringComparison.Ordinal))
            throw new InvalidDataException("Installed package identity is not a safe path.");
        return child;
    }

    /// <summary>
    /// Checks an installed release: its folder must equal Root/Id/Version from its own manifest,
    /// and every file must match the receipt exactly.
    /// </summary>
    public InstalledPackage Verify(string directory)
    {
        var manifest = PackageManifest.Read(directory);
        if (Path.GetFullPath(directory) != Path.Combine(Root, manifest.Id, manifest.Version))
            throw new InvalidDataException("Installed package location disagrees with its identity.");
        var receipt = JsonSerializer.Deserialize<PackageReceipt>(
            File.ReadAllText(Path.Combine(directory, "receipt.json")), PackageManifest.Json)
            ?? throw new InvalidDataException("Package receipt is missing.");
        foreach (var file in receipt.Files)
        {
            var path = PackageManifest.SafePath(directory, file.Key);
            // A listed file that is a reparse point fails even if its content hash would match; a
            // missing listed file throws from GetAttributes.
            if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0
                || HashFile(path) != file.Value)
                throw new InvalidDataException("Installed package file failed verification: " + file.Key + ".");
        }
        // Relative paths use forward slashes to match the receipt keys; receipt.json is left out
        // because the receipt does not list itself.
        var actual = Directory.EnumerateFiles(directory, "*", SearchOption.AllDirectories)
            .Select(path => Path.GetRelativePath(directory, path).Replace('\\', '/'))
            .Where(path => path != "receipt.json")
            .ToHashSet(StringComparer.Ordinal);
        // The sets must be equal, so an extra file on disk fails just like a missing one; manifest
        // and entry assembly must be listed.
        if (!actual.SetEquals(receipt.Files.Keys)
            || !receipt.Files.ContainsKey("manifest.json")
            || !receipt.Files.ContainsKey(manifest.EntryAssembly))
            throw new InvalidDataException("Installed package file inventory does not match its receipt.");
        return new(manifest, directory);
    }

    /// <summary>
    /// Copies the local archive into staging first, so later changes to the source file cannot
    /// affect what is hashed and extracted.
    /// </summary>
    private InstalledPackage InstallFile(
        string archive,
        string? expectedSha256,
        CancellationToken cancellation,
        bool replaceExistingDevelopmentInstall = false,
        bool restoreUninstalledRelease = true)
    {
        if (expectedSha256 != null) ValidateDigest(expectedSha256);
        Directory.CreateDirectory(Root);
        // Staging lives under Root, so the final Directory.Move stays on the same volume; the GUID
        // keeps concurrent installs apart.
        var staging = Path.Combine(Root, ".install-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(staging);
        try
        {
            var stagedArchive = Path.Combine(staging, "download.zip");
            using (var input = File.OpenRead(archive))
            using (var output = File.Create(stagedArchive))
                CopyBounded(input, output, MaxArchiveBytes, cancellation);
            var package = InstallStagedArchive(
                staging, stagedArchive, expectedSha256, cancellation,
                allowDevelopmentReplacement: replaceExistingDevelopmentInstall,
                restoreUninstalledRelease: restoreUninstalledRelease);
            // Only when restoring is allowed does a successful install cancel a queued removal of
            // that release.
            if (restoreUninstalledRelease)
                ClearScheduledUninstall(new(package.Manifest.Id, package.Manifest.Version));
            return package;
        }
        finally
        {
            // Deletes the downloaded copy and any content folder that was not moved into place.
            Directory.Delete(staging, recursive: true);
        }
    }

    /// <summary>
    /// Stream counterpart of InstallFile used for downloads; it always clears a queued removal of
    /// the installed release.
    /// </summary>
    private async Task<InstalledPackage> InstallAsync(
        Stream input,
        string? expectedSha256,
        CancellationToken cancellation,
        AppReference? expectedApp = null)
    {
        if (expectedSha256 != null) ValidateDigest(expectedSha256);
        Directory.CreateDirectory(Root);
        var staging = Path.Combine(Root, ".install-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(staging);
        try
        {
            var archivePath = Path.Combine(staging, "download.zip");
            await using (var output = File.Create(archivePath))
                await CopyBoundedAsync(input, output, MaxArchiveBytes, cancellation).ConfigureAwait(false);
            var installed = InstallStagedArchive(
                staging, archivePath, expectedSha256, cancellation, expectedApp);
            ClearScheduledUninstall(new(installed.Manifest.Id, installed.Manifest.Version));
            return installed;
        }
        finally
        {
            Directory.Delete(staging, recursive: true);
        }
    }

    /// <summary>
    /// Hashes the staged archive, extracts it with per-entry checks, validates the manifest and
    /// contents, writes a receipt and moves the result to Root/Id/Version.
    /// </summary>
    private InstalledPackage InstallStagedArchive(
        string staging,
        string archivePath,
        string? expectedSha256,
        CancellationToken cancellation,
        AppReference? expectedApp = null,
        bool allowDevelopmentReplacement = false,
        bool restoreUninstalledRelease = true)
    {
        // The lowercase hex digest of the whole archive is also stored in the receipt and used to
        // tell reinstalls of identical archives apart.
        var archiveHash = HashFile(archivePath);
        if (expectedSha256 is not null && !archiveHash.Equals(expectedSha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Package SHA-256 does not match the expected download.");
        var content = Path.Combine(staging, "content");
        Directory.CreateDirectory(content);
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        long expanded = 0;
        using (var archive = ZipFile.OpenRead(archivePath))
        {
            if (archive.Entries.Count > 4096)
                throw new InvalidDataException("Package contains too many files.");
            foreach (var entry in archive.Entries)
            {
                cancellation.ThrowIfCancellationRequested();
                var entryPath = PackageManifest.SafePath(content, entry.FullName);
                // The upper 16 bits of ExternalAttributes hold the Unix mode; file type 0xA000
                // marks a symbolic link.
                if (((entry.ExternalAttributes >> 16) & 0xF000) == 0xA000)
                    throw new InvalidDataException("Package symbolic links are not supported.");
                // Names compare case-insensitively with a trailing slash removed, so A.dll and
                // a.dll, or a folder lib/ and a file lib, collide.
                if (!names.Add(entry.FullName.TrimEnd('/')) || entry.FullName.Equals("receipt.json",
                        StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Package contains a duplicate or reserved file.");
                if (entry.FullName.EndsWith('/'))
                {
                    Directory.CreateDirectory(entryPath);
                    continue;
                }
                // Uses the declared uncompressed size; checked turns an overflowing sum into
                // OverflowException instead of wrapping.
                checked { expanded += entry.Length; }
                if (expanded > MaxExpandedBytes)
                    throw new InvalidDataException("Expanded package exceeds the size limit.");
                Directory.CreateDirectory(Path.GetDirectoryName(entryPath)!);
                using var source = entry.Open();
                // CreateNew refuses to overwrite, so two entries that resolve to the same file
                // also fail.
                using var target = new FileStream(entryPath, FileMode.CreateNew);
                // Limits the copy to the declared length, so an entry that decompresses to more
                // than it claims fails.
                CopyBounded(source, target, entry.Length, cancellation);
            }
        }

        var manifest = PackageManifest.Read(content);
        if (expectedApp != null && expectedApp != new AppReference(manifest.Id, manifest.Version))
            throw new InvalidDataException("Downloaded archive identity differs from the authorised release.");
        // Reached only after extraction, since the identity comes from the extracted manifest.
        if (!restoreUninstalledRelease && IsUninstallScheduled(
                new(manifest.Id, manifest.Version)))
            throw new ScheduledUninstallException();
        if (!File.Exists(PackageManifest.SafePath(content, manifest.EntryAssembly)))
            throw new InvalidDataException("Package entry assembly is missing.");
        // Matched by file name at any depth and without regard to case.
        string[] forbidden =
        [
            "Melvivex.AppSdk.dll", "Melvivex.RhinoSdk.dll", "RhinoCommon.dll", "Eto.dll",
            "Melvivex.Rhino.rhp", "Melvivex.Runtime.dll"
        ];
        if (Directory.EnumerateFiles(content, "*", SearchOption.AllDirectories)
            .Any(path => forbidden.Contains(Path.GetFileName(path), StringComparer.OrdinalIgnoreCase)))
            throw new InvalidDataException(
                "Packages must use the host's shared contracts; do not bundle SDK, RhinoCommon, or host assemblies.");
        if (!File.Exists(PackageManifest.SafePath(content, manifest.UiEntry)))
            throw new InvalidDataException("App UI entry is missing.");
        // Hashes every extracted file after all checks pass; keys use forward slashes so Verify
        // can compare them.
        var receipt = new PackageReceipt(
            archiveHash,
            Directory.EnumerateFiles(content, "*", SearchOption.AllDirectories)
                .ToDictionary(
                    path => Path.GetRelativePath(content, path).Replace('\\', '/'),
                    HashFile,
                    StringComparer.Ordinal));
        File.WriteAllText(Path.Combine(content, "receipt.json"),
            JsonSerializer.Serialize(receipt, PackageManifest.Json));

        var destination = Path.Combine(Root, manifest.Id, manifest.Version);
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        // An existing release is verified and then compared by archive hash: the same archive
        // returns the existing install unchanged, a different one needs development replacement or
        // fails.
        if (Directory.Exists(destination))
        {
            var existing = Verify(destination);
            var existingReceipt = JsonSerializer.Deserialize<PackageReceipt>(
                File.ReadAllText(Path.Combine(destination, "receipt.json")), PackageManifest.Json)!;
            if (existingReceipt.ArchiveSha256 != archiveHash)
            {
                if (allowDevelopmentReplacement)
                    return ReplaceDevelopmentInstall(destination, content);
                throw new InvalidDataException(
                    "This package version is already installed with different contents. Publish a new version.");
            }
            return existing;
        }
        cancellation.ThrowIfCancellationRequested();
        // If another install created the destination first, the move fails with IOException and
        // the same hash comparison decides, but replacement is never offered here.
        try { Directory.Move(content, destination); }
        catch (IOException) when (Directory.Exists(destination))
        {
            var existing = Verify(destination);
            var existingReceipt = JsonSerializer.Deserialize<PackageReceipt>(
                File.ReadAllText(Path.Combine(destination, "receipt.json")), PackageManifest.Json)!;
            if (existingReceipt.ArchiveSha256 != archiveHash)
                throw new InvalidDataException(
                    "This package version was concurrently installed with different contents. Publish a new version.");
            return existing;
        }
        return new(manifest, destination);
    }

    /// <summary>
    /// Swaps a release in by moving the old folder to a backup under Root, moving the new content
    /// in, and moving the backup back if that second move fails.
    /// </summary>
    private InstalledPackage ReplaceDevelopmentInstall(string destination, string content)
    {
        var backup = Path.Combine(Root, ".replace-" + Guid.NewGuid().ToString("N"));
        Directory.Move(destination, backup);
        try { Directory.Move(content, destination); }
        catch { Directory.Move(backup, destination); throw; }
        // The backup is deleted only after the new folder is in place, then the result is verified
        // from disk.
        Directory.Delete(backup, true);
        return Verify(destination);
    }

    /// <summary>
    /// Copies in 80 KB chunks and throws once the running total passes limit, before writing that
    /// chunk; with limit 100 and reads of 80 and 80, only the first 80 bytes are written.
    /// </summary>
    private static void CopyBounded(
        Stream source,
        Stream target,
        long limit,
        CancellationToken cancellation)
    {
        var buffer = new byte[1024 * 80];
        long total = 0;
        int count;
        while ((count = source.Read(buffer, 0, buffer.Length)) != 0)
        {
            cancellation.ThrowIfCancellationRequested();
            total += count;
            if (total > limit)
                throw new InvalidDataException("Package data exceeds its size limit.");
            target.Write(buffer, 0, count);
        }
    }

    /// <summary>
    /// Same bound as CopyBounded; cancellation is passed to each read and write instead of being
    /// checked per loop.
    /// </summary>
    private static async Task CopyBoundedAsync(
        Stream source,
        Stream target,
        long limit,
        CancellationToken cancellation)
    {
        var buffer = new byte[1024 * 80];
        long total = 0;
        int count;
        while ((count = await source.ReadAsync(buffer, cancellation)) != 0)
        {
            total += count;
            if (total > limit) throw new InvalidDataException("Package data exceeds its size limit.");
            await target.WriteAsync(buffer.AsMemory(0, count), cancellation);
        }
    }

    /// <summary>
    /// Accepts exactly 64 hex digits in either case; the archive hash is later compared to it
    /// without regard to case.
    /// </summary>
    private static void ValidateDigest(string digest)
    {
        if (digest.Length != 64 || !digest.All(Uri.IsHexDigit))
            throw new InvalidDataException("Supply the package's 64-character SHA-256.");
    }

    /// <summary>
    /// Returns the SHA-256 as lowercase hex, the form stored in receipts and compared exactly by
    /// Verify.
    /// </summary>
    private static string HashFile(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }
}
