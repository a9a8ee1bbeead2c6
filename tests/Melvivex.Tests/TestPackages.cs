/*
 * Helpers that create fresh temporary folders and build .melvivexapp zip archives of the compiled
 * sample app, each with a manifest.json. They can also build a release source folder whose
 * index.json lists each built archive with its SHA-256 digest.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using Melvivex.AppSdk;
using Melvivex.Runtime;

namespace Melvivex.Tests;

/// <summary>Temporary folders, and .melvivexapp packages of the sample app built into them.</summary>
internal static class TestPackages
{
    public static string Folder()
    {
        // A new GUID keeps each folder unique; nothing here deletes the folders afterwards.
        string folder = Path.Combine(Path.GetTempPath(), "melvivex-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    /// <summary>
    /// The defaults name the sample app's assembly and entry type, so a default manifest describes
    /// a package that can run.
    /// </summary>
    public static PackageManifest Manifest(string id = "sample.app", string version = "1.0.0", int schema = 1) => new()
    {
        Id = id, Version = version, Label = "Sample", EntryAssembly = "Melvivex.SampleApp.dll",
        EntryType = "Melvivex.SampleApp.SampleApp", DataSchemaVersion = schema,
    };

    /// <summary>Packs the sample app as folder/id-version.melvivexapp; extra entries are added as given.</summary>
    public static string Build(string folder, PackageManifest manifest, params (string Name, string Text)[] extra)
    {
        string archive = Path.Combine(folder, $"{manifest.Id}-{manifest.Version}.melvivexapp");
        using ZipArchive zip = ZipFile.Open(archive, ZipArchiveMode.Create);
        // The sample app's assembly and page are copied from the test output folder.
        zip.CreateEntryFromFile(Path.Combine(AppContext.BaseDirectory, "Melvivex.SampleApp.dll"), "Melvivex.SampleApp.dll");
        zip.CreateEntryFromFile(Path.Combine(AppContext.BaseDirectory, "ui", "index.html"), "ui/index.html");
        using (StreamWriter writer = new(zip.CreateEntry("manifest.json").Open()))
            writer.Write(JsonSerializer.Serialize(manifest, PackageManifest.Json));
        // Extra entries keep their names exactly as given, so a test can add entries such as
        // ../outside.txt or host assembly names.
        foreach ((string name, string text) in extra)
            using (StreamWriter writer = new(zip.CreateEntry(name).Open())) writer.Write(text);
        return archive;
    }

    /// <summary>
    /// Digests are lowercase hex, the form used in index.json.
    /// </summary>
    public static string Sha256(string file) => Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(file))).ToLowerInvariant();

    /// <summary>A source folder with index.json listing the given archives, built beside it.</summary>
    public static string Source(params PackageManifest[] manifests)
    {
        string folder = Folder();
        // Each archive is built first with an empty digest, which is filled in from the archive
        // file on the next line.
        var releases = manifests.Select(manifest => new SourceRelease(manifest, Path.GetFileName(Build(folder, manifest)), ""))
            .Select(release => release with { Sha256 = Sha256(Path.Combine(folder, release.Archive)) }).ToArray();
        File.WriteAllText(Path.Combine(folder, "index.json"), JsonSerializer.Serialize(new ReleaseIndex(1, releases), AppJson.Options));
        return folder;
    }
}
