/*
 * Loads a package's manifest.json with the web JSON defaults and rejects any manifest that fails
 * validation. Read deserialises the file and calls Validate. Validate checks the format and
 * contract versions, the id and version formats, the minimum host version against the running
 * assembly, metadata lengths and file extensions. SafePath makes sure the entry paths stay inside
 * the package directory.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace Melvivex.Runtime;

public sealed record PackageManifest
{
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Accepts "1.2.3" and "1.2.3-beta.1". Rejects "01.2.3", "1.2" and "1.2.3-Beta", because
    /// leading zeros and uppercase suffixes are not allowed and build metadata is not supported.
    /// </summary>
    private static readonly Regex SemVer = new(
        @"^(0|[1-9][0-9]*)\.(0|[1-9][0-9]*)\.(0|[1-9][0-9]*)(?:-[a-z0-9]+(?:[.-][a-z0-9]+)*)?$",
        RegexOptions.CultureInvariant);

    public int FormatVersion { get; init; } = 1;
    public int ContractVersion { get; init; } = 1;
    public required string Id { get; init; }
    public required string Version { get; init; }
    public required string Label { get; init; }
    public string? Description { get; init; }
    public string? Category { get; init; }
    public string? Icon { get; init; }
    public required string EntryAssembly { get; init; }
    public required string EntryType { get; init; }
    public string UiEntry { get; init; } = "ui/index.html";
    public int DataSchemaVersion { get; init; } = 1;
    public int RhinoMajorVersion { get; init; } = 8;
    public string? MinimumHostVersion { get; init; }

    /// <summary>Running release of the host assembly.</summary>
    public static string HostVersion {
        get {
            var v = typeof(PackageManifest).Assembly.GetName().Version;
            return v == null || v.Major < 0 || v.Minor < 0 || v.Build < 0
                ? "0.0.0" : $"{v.Major}.{v.Minor}.{v.Build}";
        }
    }
    public static PackageManifest Read(string directory)
    {
        // A file containing only the JSON literal null deserialises to null, which is reported as
        // an empty manifest.
        var manifest = JsonSerializer.Deserialize<PackageManifest>(
            File.ReadAllText(Path.Combine(directory, "manifest.json")), Json)
            ?? throw new InvalidDataException("Package manifest is empty.");
        manifest.Validate();
        return manifest;
    }
    public void Validate()
    {
        if (FormatVersion != 1 || ContractVersion != 1)
            throw new InvalidDataException("This package requires an unsupported package format or platform contract.");
        // "acme.tools-x" passes. "Acme", "a..b" and ids over 100 characters fail.
        if (Id == null || !Regex.IsMatch(Id, @"^[a-z][a-z0-9]*(?:[.-][a-z0-9]+)*$", RegexOptions.CultureInvariant) || Id.Length > 100)
            throw new InvalidDataException("Package id must be a lowercase, namespaced identifier.");
        if (Version == null || !SemVer.IsMatch(Version) || Version.Length > 80)
            throw new InvalidDataException("Package version must be an exact three-part version, optionally with a prerelease suffix.");
        if (MinimumHostVersion is { } hostRequirement &&
            (!SemVer.IsMatch(hostRequirement) || hostRequirement.Length > 80))
            throw new InvalidDataException("Minimum host version must be an exact three-part version, optionally with a prerelease suffix.");
        // A host version that compares below the required minimum refuses the package.
        if (MinimumHostVersion != null && ReleaseVersionComparer.Instance.Compare(
            HostVersion, MinimumHostVersion) < 0)
            throw new InvalidDataException(
                $"This package requires Melvivex {MinimumHostVersion} or later; this host is {HostVersion}.");
        if (string.IsNullOrWhiteSpace(Label) || string.IsNullOrWhiteSpace(EntryType))
            throw new InvalidDataException("Package label and entry type are required.");
        if (Description?.Length > 280 || Category?.Length > 48 || Icon?.Length > 48)
            throw new InvalidDataException("Package catalogue metadata is too long.");
        // "/package" is a fixed root used only for the containment check, and the returned path is
        // discarded. Invalid or escaping paths throw.
        SafePath("/package", EntryAssembly);
        SafePath("/package", UiEntry);
        if (DataSchemaVersion < 1 || RhinoMajorVersion < 1 || !UiEntry.EndsWith(".html", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("App data schema, Rhino target and HTML UI entry are required.");
        if (!EntryAssembly.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Package entry assembly must be a DLL.");
    }
    internal static string SafePath(string root, string relative)
    {
        // Rejects backslashes, colons, rooted paths, "." and ".." segments, and segments ending in
        // a space or dot. For example, "ui/index.html" passes, but "ui/../x" and "bin./a.dll"
        // fail.
        if (string.IsNullOrWhiteSpace(relative) || relative.Contains('\\') || relative.Contains(':') ||
            Path.IsPathRooted(relative) || relative.Split('/').Any(s => s == ".." || s == "." || s.EndsWith(' ') || s.EndsWith('.')))
            throw new InvalidDataException("Package contains an invalid relative path.");
        var full = Path.GetFullPath(Path.Combine(root, relative));
        // The trailing separator makes a sibling such as "/packagex/a" fail the prefix test.
        if (!full.StartsWith(Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.Ordinal))
            throw new InvalidDataException("Package path escapes its directory.");
        return full;
    }
}
