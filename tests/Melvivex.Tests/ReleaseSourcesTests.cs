/*
 * Tests for ReleaseSources, which keeps source folders in a settings file, reads each folder's
 * index.json on refresh, lists the releases that can be installed and installs them into a
 * PackageStore. Tests also cover the order used to compare release versions and the checks on
 * package manifests.
 */
using System.Text.Json;
using Melvivex.AppSdk;
using Melvivex.Runtime;
using Xunit;

namespace Melvivex.Tests;

public class ReleaseSourcesTests
{
    [Fact]
    public async Task InstallsFromAnAddedSourceAndSchedulesTheOtherReleases()
    {
        PackageStore store = new(TestPackages.Folder());
        // 1.0.0 is installed before 1.1.0 is offered by the source.
        await store.InstallFileAsync(TestPackages.Build(TestPackages.Folder(), TestPackages.Manifest()));
        string settings = Path.Combine(TestPackages.Folder(), "sources.json");
        ReleaseSources sources = new(settings);
        sources.Add(TestPackages.Source(TestPackages.Manifest(version: "1.1.0")));

        await sources.RefreshAsync();
        AvailableRelease release = Assert.Single(sources.Available);
        // Installing 1.1.0 from the source schedules the uninstall of the older 1.0.0 and leaves
        // both folders in place until that uninstall runs.
        await sources.InstallAsync(release.Source.Id, new("sample.app", "1.1.0"), store);

        Assert.Equal(2, store.InstalledDirectories().Count());
        Assert.True(store.IsUninstallScheduled(new("sample.app", "1.0.0")));
        Assert.False(store.IsUninstallScheduled(new("sample.app", "1.1.0")));
        // A new instance reading the same settings file loads the same source, so added sources
        // are saved to disk.
        Assert.Equal(release.Source, Assert.Single(new ReleaseSources(settings).Sources));
    }

    [Fact]
    public async Task BlocksAReleasePublishedWithConflictingDigests()
    {
        ReleaseSources sources = new(Path.Combine(TestPackages.Folder(), "sources.json"));
        string first = TestPackages.Source(TestPackages.Manifest());
        string second = TestPackages.Source(TestPackages.Manifest());
        string index = Path.Combine(second, "index.json");
        // The second source's index lists the same archive under a different 64-character digest.
        File.WriteAllText(index, File.ReadAllText(index).Replace(TestPackages.Sha256(Path.Combine(second, "sample.app-1.0.0.melvivexapp")), new string('a', 64)));
        sources.Add(first);
        sources.Add(second);

        await sources.RefreshAsync();

        // Two sources disagree about sample.app 1.0.0, so the release is withheld and an issue is
        // recorded.
        Assert.Empty(sources.Available);
        Assert.Contains(sources.Issues, issue => issue.Contains("Conflicting source contents for sample.app 1.0.0"));
        // Installing the blocked release from either source is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => sources.InstallAsync(sources.Sources[0].Id, new("sample.app", "1.0.0"), new PackageStore(TestPackages.Folder())));
    }

    [Fact]
    public void RefusesAFolderWithoutAnIndexAndAnOverlongName()
    {
        ReleaseSources sources = new(Path.Combine(TestPackages.Folder(), "sources.json"));
        // A folder with no index.json cannot be added.
        Assert.Throws<InvalidDataException>(() => sources.Add(TestPackages.Folder()));
        sources.Add(TestPackages.Source(TestPackages.Manifest()));
        // A name of 81 characters is refused.
        Assert.Throws<ArgumentException>(() => sources.Rename(sources.Sources[0].Id, new string('n', 81)));
    }

    [Fact]
    public void OrdersVersionsNumericallyWithPrereleasesFirst()
    {
        string[] versions = ["1.10.0", "1.0.0-rc.1", "1.9.0", "1.0.0", "1.0.0-rc.1.1", "1.0.0-beta", "1.0.0-rc.2"];
        // Numeric parts compare as numbers (1.9.0 before 1.10.0), and any prerelease sorts before
        // its release.
        Assert.Equal(["1.0.0-beta", "1.0.0-rc.1", "1.0.0-rc.1.1", "1.0.0-rc.2", "1.0.0", "1.9.0", "1.10.0"],
            versions.Order(ReleaseVersionComparer.Instance));
    }

    [Theory]
    [InlineData("Sample.App", "1.0.0", "app.dll", "ui/index.html")]
    [InlineData("sample.app", "1.0", "app.dll", "ui/index.html")]
    [InlineData("sample.app", "1.0.0+build", "app.dll", "ui/index.html")]
    [InlineData("sample.app", "1.0.0", "../app.dll", "ui/index.html")]
    [InlineData("sample.app", "1.0.0", "app.exe", "ui/index.html")]
    [InlineData("sample.app", "1.0.0", "app.dll", "ui/index.txt")]
    public void ManifestValidationRefusesBadIdentitiesAndPaths(string id, string version, string entry, string ui)
    {
        PackageManifest manifest = TestPackages.Manifest(id, version) with { EntryAssembly = entry, UiEntry = ui };
        Assert.Throws<InvalidDataException>(manifest.Validate);
    }
}
