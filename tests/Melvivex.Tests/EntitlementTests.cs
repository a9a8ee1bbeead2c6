/*
 * These tests drive EntitlementSession and EntitlementClient against an in-memory HTTP handler.
 * Each test picks the answer, a token and sometimes the clock, then checks the resulting state,
 * whether installs are allowed and how many requests went out. The install test also builds a real
 * package archive and serves its bytes as the download.
 */
using System.Net;
using System.Net.Http.Json;
using Melvivex.AppSdk;
using Melvivex.Runtime;
using Xunit;

namespace Melvivex.Tests;

public class EntitlementTests
{
    /// <summary>
    /// The handler answers every request from the given function and keeps each request, so tests
    /// can count them and read their headers. Nothing goes to the network.
    /// </summary>
    private sealed class Handler(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
    {
        public List<HttpRequestMessage> Requests { get; } = [];

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellation)
        {
            Requests.Add(request);
            return Task.FromResult(answer(request));
        }
    }

    private static readonly Uri Endpoint = new("https://entitlements.test/api/entitlement");

    /// <summary>
    /// This builds an OK entitlement body with one sample.app release that expires in an hour. The
    /// hash defaults to 64 'a' characters and issuedAt defaults to now.
    /// </summary>
    private static HttpResponseMessage Snapshot(string sha256 = "", DateTimeOffset? issuedAt = null) => new(HttpStatusCode.OK)
    {
        Content = JsonContent.Create(new
        {
            userId = "user", orgId = "org", issuedAt = issuedAt ?? DateTimeOffset.UtcNow,
            releases = new[] { new { appId = "sample.app", releaseId = "1.0.0", downloadUrl = "https://downloads.test/sample.melvivexapp",
                sha256 = sha256.Length == 0 ? new string('a', 64) : sha256, expiresAt = DateTimeOffset.UtcNow.AddHours(1) } },
        }, options: AppJson.Options),
    };

    /// <summary>
    /// Dispatch runs inline, and the credential callback yields the given token, so a null token
    /// stands for a signed-out user.
    /// </summary>
    private static EntitlementSession Session(Handler handler, string? token = "token", Func<DateTimeOffset>? now = null) =>
        new(new EntitlementClient(Endpoint, handler), action => action(), now)
        {
            RequestCredential = _ => Task.FromResult(new BrowserCredential("signedIn", token)),
        };

    [Fact]
    public async Task ASnapshotMakesTheSessionCurrentWithTheCredentialsToken()
    {
        Handler handler = new(_ => Snapshot());
        using EntitlementSession session = Session(handler);

        await session.RefreshAsync();

        Assert.Equal(EntitlementState.Current, session.Status.State);
        Assert.True(session.Status.CanInstall);
        Assert.Equal(new AppReference("sample.app", "1.0.0"), Assert.Single(session.Status.Snapshot!.Releases).App);
        Assert.Equal("Bearer token", Assert.Single(handler.Requests).Headers.Authorization!.ToString());
    }

    /// <summary>
    /// Answers 401, 403 and 409 each map to their own state; the single recorded request shows that
    /// none of them is retried.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.Unauthorized, EntitlementState.SignedOut)]
    [InlineData(HttpStatusCode.Forbidden, EntitlementState.Revoked)]
    [InlineData(HttpStatusCode.Conflict, EntitlementState.ChooseOrganisation)]
    public async Task AccessAnswersSetTheirStateWithoutRetrying(HttpStatusCode status, EntitlementState state)
    {
        Handler handler = new(_ => new HttpResponseMessage(status));
        using EntitlementSession session = Session(handler);

        await session.RefreshAsync();

        Assert.Equal(state, session.Status.State);
        Assert.Null(session.Status.Snapshot);
        Assert.Single(handler.Requests);
    }

    [Fact]
    public async Task NoTokenMeansSignedOutWithoutAsking()
    {
        Handler handler = new(_ => Snapshot());
        using EntitlementSession session = Session(handler, token: null);

        await session.RefreshAsync();

        Assert.Equal(EntitlementState.SignedOut, session.Status.State);
        Assert.Empty(handler.Requests);
    }

    [Fact]
    public async Task TransientFailuresDegradeThenTurnStalePastTheGrace()
    {
        DateTimeOffset now = DateTimeOffset.UtcNow;
        bool online = true;
        Handler handler = new(_ => online ? Snapshot() : new HttpResponseMessage(HttpStatusCode.ServiceUnavailable));
        using EntitlementSession session = Session(handler, now: () => now);
        await session.RefreshAsync();

        online = false;
        await session.RefreshAsync();
        // The first refresh succeeded with one request. After going offline, the second refresh
        // sends three more, so a 503 is retried and the count reaches 4.
        Assert.Equal(4, handler.Requests.Count);
        Assert.Equal(EntitlementState.Degraded, session.Status.State);
        // A failed refresh keeps the last snapshot usable, so Degraded still allows installs.
        Assert.True(session.Status.CanInstall);

        // Only the clock moves here, with no new refresh, so Status is expected to turn Stale from
        // the elapsed time alone once OfflineGrace has passed.
        now += EntitlementSession.OfflineGrace;
        Assert.Equal(EntitlementState.Stale, session.Status.State);
        Assert.False(session.Status.CanInstall);
    }

    [Fact]
    public async Task InstallsAnEntitledReleaseAndRefusesWhenItCannotInstall()
    {
        string archive = TestPackages.Build(TestPackages.Folder(), TestPackages.Manifest());
        Handler downloads = new(request => new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(File.ReadAllBytes(archive)) });
        PackageStore store = new(TestPackages.Folder(), () => downloads);
        AppReference app = new("sample.app", "1.0.0");
        // The snapshot's hash is the archive's real SHA-256, which the install is expected to
        // match against the downloaded bytes.
        using (EntitlementSession session = Session(new(_ => Snapshot(TestPackages.Sha256(archive)))))
        {
            InstalledPackage installed = await session.InstallAsync(app, store);
            Assert.Equal("sample.app", installed.Manifest.Id);
            Assert.Equal("https://downloads.test/sample.melvivexapp", Assert.Single(downloads.Requests).RequestUri!.AbsoluteUri);
        }
        using EntitlementSession refused = Session(new(_ => new HttpResponseMessage(HttpStatusCode.Forbidden)));
        await Assert.ThrowsAsync<InvalidOperationException>(() => refused.InstallAsync(app, store));
    }

    [Fact]
    public async Task ClientRefusesAPlainEndpointAndAReplayedSnapshot()
    {
        // A plain http endpoint is refused, and a snapshot issued an hour ago is rejected as a
        // replay.
        Assert.Throws<ArgumentException>(() => new EntitlementClient(new Uri("http://entitlements.test/api")));
        using EntitlementClient client = new(Endpoint, new Handler(_ => Snapshot(issuedAt: DateTimeOffset.UtcNow.AddHours(-1))));
        await Assert.ThrowsAsync<InvalidDataException>(() => client.GetAsync("token"));
    }
}
