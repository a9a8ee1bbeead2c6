/*
 * Tests that start the example host as a separate process and drive the plug-in through typed
 * commands and JSON lines posted as if from web views, then wait for the host's log lines with
 * regular expressions. Each test builds packages or source folders with TestPackages, opens the
 * panel to get the landing web view's number and, where needed, opens the sample app to get its
 * web view and session id. Because WaitFor only looks past the last matched line, the waits in
 * each test must follow the order in which the host writes its output.
 */
using System.Text.RegularExpressions;
using Melvivex.Rhino;
using Xunit;

namespace Melvivex.Tests;

/// <summary>The plug-in's jobs, driven through the example host as a user would drive them.</summary>
public class HostTests
{
    /// <summary>
    /// Format pattern for a catalog message shown in one web view; {0} takes the view number, and
    /// callers append the fields they expect after it.
    /// </summary>
    private const string Catalog = @"^\[web {0}\] .*""type"":""catalog"".*";

    /// <summary>Starts the host with the sample app in its inbox and opens the panel; gives the landing web view.</summary>
    private static int OpenPanel(HostProcess host)
    {
        // The "Melvivex" command opens the panel, whose landing page is served from a local port
        // chosen at run time, hence the \d+ in the URL pattern.
        host.Send("Melvivex");
        int landing = host.WebView(@"http://127\.0\.0\.1:\d+/index\.html");
        // Either status is accepted, so the helper works whether or not an app is already
        // installed.
        host.WaitFor(string.Format(Catalog, landing) + @"""status"":""(Choose an installed app|Install an app)");
        return landing;
    }

    /// <summary>Opens the sample app from the landing view; gives its web view and session id.</summary>
    private static (int Web, string Session) OpenApp(HostProcess host, int landing, string version = "1.0.0")
    {
        // The version defaults to 1.0.0, the version that TestPackages.Manifest writes.
        host.Send(Shell(landing, "openApp", $$$"""{"id":"sample.app","version":"{{{version}}}"}"""));
        int web = host.WebView(@"http://127\.0\.0\.1:\d+/index\.html");
        // Posts uiReady as the app's page would; SampleApp answers it with a ready message.
        host.Send($$$"""web {{{web}}} {"type":"uiReady","protocolVersion":1}""");
        // The session id is read from the ready reply and must be sent with every later message
        // from this web view.
        return (web, host.WaitFor($@"^\[web {web}\] .*""type"":""ready"".*""sessionId"":""(\w+)""").Groups[1].Value);
    }

    /// <summary>A message that the landing or account page in web view web posts.</summary>
    private static string Shell(int web, string type, string payload = "{}") =>
        $$$"""web {{{web}}} {"type":"{{{type}}}","payload":{{{payload}}}}""";

    /// <summary>Adds the folder as a source through the folder dialog; gives the source id.</summary>
    private static string AddSource(HostProcess host, int landing, string folder)
    {
        // Sent before addSource so that the folder dialog opened by addSource is answered with
        // this folder.
        host.Send($"choose {folder}");
        host.Send(Shell(landing, "addSource"));
        // Matches the state published after the add, with an enabled source and a non-empty
        // available list, and captures the source id.
        return host.WaitFor(@"""sources"":\[\{""id"":""(\w+)"",.*""enabled"":true\}\],""available"":\[\{").Groups[1].Value;
    }

    /// <summary>
    /// Builds the full app message envelope with requestId, protocolVersion 1 and the session id;
    /// request defaults to 1.
    /// </summary>
    private static string Message(int web, string session, string type, string payload, int request = 1) =>
        $$$"""web {{{web}}} {"type":"{{{type}}}","requestId":{{{request}}},"payload":{{{payload}}},"protocolVersion":1,"sessionId":"{{{session}}}"}""";

    [Fact]
    public void StartUpOpensThePanelSignedOutWithTheInboxImported()
    {
        using HostProcess host = new();
        // The package is placed in the inbox before bootstrap, so the import that runs at start-up
        // can find it.
        TestPackages.Build(host.Inbox, TestPackages.Manifest());
        host.Send("MelvivexBootstrap");
        host.WaitFor("bootstrap command ran for doc #1");

        host.Send("Melvivex");
        int landing = host.WebView(@"http://127\.0\.0\.1:\d+/index\.html");

        host.WaitFor(string.Format(Catalog, landing) + @"""state"":""SignedOut"".*""apps"":\[\{""id"":""sample.app"",""version"":""1.0.0""");
        // Installing an entitled release while signed out is refused with a prompt to reconnect.
        host.Send(Shell(landing, "installEntitledRelease", """{"id":"sample.app","version":"2.0.0"}"""));
        host.WaitFor("Reconnect your organisation before installing.");
        host.Quit();
    }

    [Fact]
    public void InstallsFromASourceThenOpensTheAppAndExchangesMessages()
    {
        using HostProcess host = new();
        // A second app is installed from the inbox with a ui/main.html entry point, so it can
        // later be told apart from sample.app by its page URL.
        TestPackages.Build(host.Inbox, TestPackages.Manifest("other.app") with { UiEntry = "ui/main.html" }, ("ui/main.html", "<html></html>"));
        string source = TestPackages.Source(TestPackages.Manifest());
        int landing = OpenPanel(host);
        string sourceId = AddSource(host, landing, source);
        // A request without a version is refused, and only the next request with a version
        // installs.
        host.Send(Shell(landing, "installRelease", $$$"""{"sourceId":"{{{sourceId}}}","id":"sample.app"}"""));
        host.WaitFor("Invalid release.");
        host.Send(Shell(landing, "installRelease", $$$"""{"sourceId":"{{{sourceId}}}","id":"sample.app","version":"1.0.0"}"""));
        host.WaitFor("sample.app 1.0.0 is installed");

        (int web, string session) = OpenApp(host, landing);
        // echo is not a type SampleApp handles, so its default case sends the payload back with
        // request id 5.
        host.Send(Message(web, session, "echo", """{"text":"hello"}""", 5));
        host.WaitFor($@"^\[web {web}\] .*""type"":""echo"",""requestId"":5,""payload"":{{""text"":""hello""}}");
        // Only one app can be open at a time, so opening other.app now is refused.
        host.Send(Shell(landing, "openApp", """{"id":"other.app","version":"1.0.0"}"""));
        host.WaitFor("Close the current app before opening another one.");
        // host.closeApp disposes the session, and SampleApp's Dispose writes the "[sample] session
        // … closed" line.
        host.Send(Message(web, session, "host.closeApp", "{}"));
        host.WaitFor($@"^\[sample\] session {session} closed");
        host.Send(Shell(landing, "openApp", """{"id":"other.app","version":"1.0.0"}"""));
        host.WebView(@"http://127\.0\.0\.1:\d+/main\.html$");
        // 9.0.0 was never installed, so the open is refused.
        host.Send(Shell(landing, "openApp", """{"id":"sample.app","version":"9.0.0"}"""));
        host.WaitFor("That app release is no longer installed.");
        host.Quit();
    }

    [Fact]
    public void ASourceIsAddedRenamedDisabledAndRemoved()
    {
        using HostProcess host = new();
        int landing = OpenPanel(host);
        string id = AddSource(host, landing, TestPackages.Source(TestPackages.Manifest()));

        host.Send(Shell(landing, "renameSource", $$$"""{"sourceId":"{{{id}}}","name":"Team apps"}"""));
        host.WaitFor($@"""sources"":\[\{{""id"":""{id}"",""name"":""Team apps""");
        host.Send(Shell(landing, "enableSource", $$$"""{"sourceId":"{{{id}}}","enabled":false}"""));
        // Once the source is disabled its releases drop out of the available list.
        host.WaitFor(@"""enabled"":false\}\],""available"":\[\]");
        host.Send(Shell(landing, "removeSource", $$$"""{"sourceId":"{{{id}}}"}"""));
        host.WaitFor(@"""busy"":false,""sources"":\[\]");
        host.Quit();
    }

    [Fact]
    public void AppStateSavedInTheDocumentSurvivesSaveAndOpen()
    {
        using HostProcess host = new();
        TestPackages.Build(host.Inbox, TestPackages.Manifest());
        string file = Path.Combine(host.Data, "model.3dm");
        int landing = OpenPanel(host);
        (int web, string session) = OpenApp(host, landing);
        // SampleApp passes the payload {"count":42} to SaveState, which stores it with the active
        // document, doc #1.
        host.Send(Message(web, session, "save", """{"count":42}"""));
        host.WaitFor("app host saving sample.app 1.0.0, doc #1");
        host.Send(Message(web, session, "edit", "{}", 2));
        // SampleApp replies to edit with the edited document's serial number, here 1.
        host.WaitFor($@"^\[web {web}\] .*""type"":""edited"",""requestId"":2,""payload"":1,");

        host.Send($"save {file}");
        host.WaitFor("Saved #1");
        host.Send($"open {file}");
        // Opening the saved file creates doc #2 and restores the one saved app session with schema
        // 1.
        host.WaitFor("returned 1 app session");
        host.WaitFor("restored doc #2: sample.app 1.0.0, schema 1");
        landing = OpenPanel(host);
        (web, session) = OpenApp(host, landing);
        host.Send(Message(web, session, "load", "{}", 3));

        // After the panel and app are reopened, load returns the state saved before the save and
        // open.
        host.WaitFor($@"^\[web {web}\] .*""type"":""state"",""requestId"":3,""payload"":{{""count"":42}}");
        host.Quit();
    }

    [Fact]
    public void UninstallIsScheduledThenAppliedOnTheNextStart()
    {
        string data;
        using (HostProcess host = new())
        {
            data = host.Data;
            TestPackages.Build(host.Inbox, TestPackages.Manifest());
            int landing = OpenPanel(host);
            host.Send(Shell(landing, "uninstallApp", """{"id":"sample.app","version":"1.0.0"}"""));
            // Uninstall is only scheduled; the installed files stay until the next start.
            host.WaitFor("Files clear on the next Melvivex start.");
            host.Quit();
        }
        string installed = Path.Combine(data, "Melvivex", "Packages", "Installed");
        // Checked after Quit, so the scheduled uninstall is confirmed not to have run in the first
        // session.
        Assert.True(Directory.Exists(Path.Combine(installed, "sample.app", "1.0.0")));

        using HostProcess restarted = new(data);
        restarted.WaitFor("plugin loading");
        restarted.Quit();
        // The whole app folder is gone, not just its 1.0.0 version folder.
        Assert.False(Directory.Exists(Path.Combine(installed, "sample.app")));
    }

    [Fact]
    public void TheAccountViewHoldsScriptsUntilItsPageLoadsAndBrokersTheCredential()
    {
        string site = TestPackages.Folder();
        using LocalUiServer server = new(site);
        using HostProcess host = new(site: $"https://apps-cloud.example=http://127.0.0.1:{server.Port}");
        int account = host.WebView("https://apps-cloud.example/auth.html");
        host.WaitFor($@"^\[web {account}\] could not load");
        int landing = OpenPanel(host);
        // The account page reports ready before its page has loaded.
        host.Send(Shell(account, "authReady"));

        File.WriteAllText(Path.Combine(site, "auth.html"), "<!doctype html><title>Sign in</title>");
        host.Send(Shell(landing, "showAccount"));
        // The configure and showProfile scripts reach the account view only after auth.html exists
        // and showAccount is sent.
        host.WaitFor($@"^\[web {account}\] window.melvivexAuthDispatch\?\.\({{""type"":""configure""");
        host.WaitFor($@"^\[web {account}\] window.melvivexAuthDispatch\?\.\({{""type"":""showProfile""");
        host.Send(Shell(account, "closeProfile"));
        host.Send(Shell(account, "authChanged"));
        // The credential request id is captured so the posted credential answers that request.
        string request = host.WaitFor($@"^\[web {account}\] .*""requestCredential"",""payload"":{{""requestId"":""(\w+)""").Groups[1].Value;
        host.Send(Shell(account, "credential", $$$"""{"requestId":"{{{request}}}","credential":{"state":"signedIn","token":"token"}}"""));

        // The entitlement server is not reachable here, so the token is tried and access turns stale.
        host.WaitFor(string.Format(Catalog, landing) + @"""entitlementStatus"":{""state"":""Stale""");
        host.Quit();
    }

    [Fact]
    public void ClosingTheDocumentClosesItsAppSession()
    {
        using HostProcess host = new();
        TestPackages.Build(host.Inbox, TestPackages.Manifest());
        int landing = OpenPanel(host);
        (_, string session) = OpenApp(host, landing);
        host.Send("new");
        // The new document, #2, becomes active while the app session stays with doc #1.
        host.WaitFor("active document is now #2");

        host.Send("activate 1");
        host.Send("close");

        // Closing doc #1 closes the session that belongs to it, and doc #2 becomes the active
        // document again.
        host.WaitFor($@"^\[sample\] session {session} closed");
        host.WaitFor("active document is now #2");
        host.Quit();
    }
}
