/*
 * These tests install one good package and one whose UI page has been deleted. They expect the
 * catalog to list only the good app, report the damaged one as an issue and refuse to load it.
 * They also run a session on the good app.
 */
using System.Text.Json;
using Melvivex.AppSdk;
using Melvivex.Runtime;
using Xunit;

namespace Melvivex.Tests;

public class AppCatalogTests
{
    /// <summary>
    /// Every Send is recorded so the test can count replies, and Dispatch runs the action at once
    /// on the caller's thread.
    /// </summary>
    private sealed class Host : IAppHost
    {
        public List<(string Type, object? Payload)> Sent { get; } = [];
        public AppReference App => new("sample.app", "1.0.0");
        public string SessionId => "session";
        public string DataDirectory => "";
        public JsonElement? LoadState() => null;
        public void SaveState(JsonElement state) { }
        public void Send(string type, object? payload, long requestId = 0) => Sent.Add((type, payload));
        public void Dispatch(Action action) => action();
        public string? OpenFile(string title) => null;
        public string? SaveFile(string title, string suggestedName) => null;
    }

    [Fact]
    public async Task LoadsAnInstalledAppAndListsADamagedInstall()
    {
        PackageStore store = new(TestPackages.Folder());
        await store.InstallFileAsync(TestPackages.Build(TestPackages.Folder(), TestPackages.Manifest()));
        InstalledPackage damaged = await store.InstallFileAsync(TestPackages.Build(TestPackages.Folder(), TestPackages.Manifest("damaged.app")));
        // Removing the page is enough to make that install count as damaged.
        File.Delete(Path.Combine(damaged.Directory, "ui", "index.html"));
        AppCatalog catalog = new(store);

        catalog.Refresh();
        Host host = new();
        using (IAppSession session = catalog.Load(new("sample.app", "1.0.0")).CreateSession(host))
            session.HandleMessage(new("echo", 7, JsonSerializer.SerializeToElement("hi")));

        Assert.Equal("sample.app", Assert.Single(catalog.Apps).Manifest.Id);
        Assert.StartsWith("damaged.app/1.0.0: ", Assert.Single(catalog.Issues));
        Assert.Equal("echo", Assert.Single(host.Sent).Type);
        Assert.Throws<InvalidOperationException>(() => catalog.Load(new("damaged.app", "1.0.0")));
    }
}
