/*
 * Tests for PackageStore, which imports .melvivexapp archives from an inbox folder, installs
 * single archives with or without an expected SHA-256 digest, verifies installed files and
 * schedules uninstalls. Each test uses fresh temporary folders from TestPackages, so no test sees
 * another's store.
 */
using System.IO.Compression;
using Melvivex.AppSdk;
using Melvivex.Runtime;
using Xunit;

namespace Melvivex.Tests;

public class PackageStoreTests
{
    [Fact]
    public async Task InstallsAVerifiedReleaseAndReportsABadArchiveOnImport()
    {
        string inbox = TestPackages.Folder();
        TestPackages.Build(inbox, TestPackages.Manifest());
        // A file with the package extension that is not a zip archive.
        File.WriteAllText(Path.Combine(inbox, "broken.melvivexapp"), "not a zip");
        PackageStore store = new(TestPackages.Folder());

        IReadOnlyList<PackageImportIssue> issues = await store.ImportDirectoryAsync(inbox);

        // Only the broken archive is reported; the valid one still installs.
        Assert.Equal("broken.melvivexapp", Assert.Single(issues).Archive);
        InstalledPackage installed = store.Verify(Assert.Single(store.InstalledDirectories()));
        Assert.Equal(("sample.app", "1.0.0"), (installed.Manifest.Id, installed.Manifest.Version));
    }

    [Fact]
    public async Task ScheduledUninstallIsAppliedAndNotReimportedFromTheInbox()
    {
        string inbox = TestPackages.Folder();
        TestPackages.Build(inbox, TestPackages.Manifest());
        PackageStore store = new(TestPackages.Folder());
        await store.ImportDirectoryAsync(inbox);
        AppReference app = new("sample.app", "1.0.0");

        await store.ScheduleUninstallAsync(app);
        Assert.True(store.IsUninstallScheduled(app));
        // ApplyScheduledUninstalls returns an empty list here.
        Assert.Empty(store.ApplyScheduledUninstalls());
        // The archive is still in the inbox, yet importing again neither reports it nor reinstalls
        // it.
        Assert.Empty(await store.ImportDirectoryAsync(inbox));

        Assert.Empty(store.InstalledDirectories());
    }

    [Fact]
    public async Task RefusesTamperedFilesEscapingPathsAndWrongDigests()
    {
        string folder = TestPackages.Folder();
        string archive = TestPackages.Build(folder, TestPackages.Manifest());
        PackageStore store = new(TestPackages.Folder());

        await Assert.ThrowsAsync<InvalidDataException>(() => store.InstallFileAsync(archive, new string('0', 64)));
        // The digest computed from the archive itself lets the install succeed.
        InstalledPackage installed = await store.InstallFileAsync(archive, TestPackages.Sha256(archive));
        File.AppendAllText(Path.Combine(installed.Directory, "ui", "index.html"), "tampered");
        // Appending to an extracted file makes Verify throw, so Verify checks the files on disk
        // against the package.
        Assert.Throws<InvalidDataException>(() => store.Verify(installed.Directory));

        // Version 2.0.0 keeps this install apart from the installed 1.0.0, so the refusal can only
        // come from the ../ entry.
        string escaping = TestPackages.Build(TestPackages.Folder(), TestPackages.Manifest(version: "2.0.0"), ("../outside.txt", "x"));
        await Assert.ThrowsAsync<InvalidDataException>(() => store.InstallFileAsync(escaping));
        // The refused archive left no file outside its own install folder.
        Assert.False(File.Exists(Path.Combine(store.Root, "outside.txt")));
    }

    [Fact]
    public async Task RefusesBundledHostAssembliesAndAChangedArchiveUnderTheSameVersion()
    {
        PackageStore store = new(TestPackages.Folder());
        // A package that bundles an assembly named like the host's SDK is refused.
        string bundled = TestPackages.Build(TestPackages.Folder(), TestPackages.Manifest(), ("Melvivex.AppSdk.dll", "x"));
        await Assert.ThrowsAsync<InvalidDataException>(() => store.InstallFileAsync(bundled));

        await store.InstallFileAsync(TestPackages.Build(TestPackages.Folder(), TestPackages.Manifest()));
        string changed = TestPackages.Build(TestPackages.Folder(), TestPackages.Manifest(), ("notes.txt", "new"));
        // Different contents under an already installed id and version are refused by default.
        await Assert.ThrowsAsync<InvalidDataException>(() => store.InstallFileAsync(changed));
        // With the development replace flag the new contents are installed, including the added
        // notes.txt.
        InstalledPackage replaced = await store.InstallFileAsync(changed, replaceExistingDevelopmentInstall: true);
        Assert.True(File.Exists(Path.Combine(replaced.Directory, "notes.txt")));
    }
}
