/*
 * Fetches an organisation's entitlement snapshot over HTTPS and validates it before returning it.
 * The constructor checks the endpoint and builds one HttpClient with a 30-second timeout, and
 * GetAsync reuses that client. GetAsync posts the bearer token and maps access-related status
 * codes to EntitlementAccessException. It then checks the snapshot and each release, and Dispose
 * releases the client.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.RegularExpressions;
using Melvivex.AppSdk;
namespace Melvivex.Runtime;
public sealed record EntitlementSnapshot(string UserId,string OrgId,DateTimeOffset IssuedAt,IReadOnlyList<EntitledRelease> Releases);
public sealed class EntitlementAccessException(EntitlementState state):Exception("Organisation access requires attention."){public EntitlementState State{get;}=state;}
public sealed class EntitlementClient:IDisposable
{
    private readonly Uri _endpoint;private readonly HttpClient _client;
    public EntitlementClient(Uri endpoint,HttpMessageHandler? handler=null)
    {
        // Refusing a query or fragment means requests go to exactly the configured path, and
        // credentials embedded in the URI are refused.
        if(!endpoint.IsAbsoluteUri||endpoint.Scheme!="https"||endpoint.UserInfo.Length!=0||endpoint.Query.Length!=0||endpoint.Fragment.Length!=0)throw new ArgumentException("The entitlement endpoint must be HTTPS without credentials, query or fragment.");
        _endpoint=endpoint;
        // Redirects are off only for the default handler, and a caller-supplied handler keeps its
        // own redirect behaviour.
        _client=new((handler??new HttpClientHandler{AllowAutoRedirect=false}))
        {
            Timeout=TimeSpan.FromSeconds(30)
        };
    }
    public async Task<EntitlementSnapshot>GetAsync(string token,CancellationToken cancellation=default)
    {
        // The 32768-character cap bounds the size of the Authorization header.
        if(string.IsNullOrWhiteSpace(token)||token.Length>32768)throw new ArgumentException("A session token is required.");
        using var request=new HttpRequestMessage(HttpMethod.Post,_endpoint);
        request.Headers.Authorization=new AuthenticationHeaderValue("Bearer",token);
        using var response=await _client.SendAsync(request,cancellation).ConfigureAwait(false);
        // Statuses 401, 403 and 409 carry SignedOut, Revoked or ChooseOrganisation in State for
        // callers to act on.
        if(response.StatusCode==System.Net.HttpStatusCode.Unauthorized)throw new EntitlementAccessException(EntitlementState.SignedOut);
        if(response.StatusCode==System.Net.HttpStatusCode.Forbidden)throw new EntitlementAccessException(EntitlementState.Revoked);
        if(response.StatusCode==System.Net.HttpStatusCode.Conflict)throw new EntitlementAccessException(EntitlementState.ChooseOrganisation);
        // Server errors and 429 raise HttpRequestException, unlike the InvalidDataException thrown
        // for any other non-200 status.
        if((int)response.StatusCode>=500||response.StatusCode==System.Net.HttpStatusCode.TooManyRequests)throw new HttpRequestException("Organisation access is temporarily unavailable.");
        if(response.StatusCode!=System.Net.HttpStatusCode.OK)throw new InvalidDataException("Unexpected entitlement response.");
        var snapshot=await response.Content.ReadFromJsonAsync<EntitlementSnapshot>(AppJson.Options,cancellation).ConfigureAwait(false);
        // IssuedAt must lie within five minutes of the local clock either way, so a snapshot
        // stamped ten minutes ago is rejected.
        if(snapshot is null||string.IsNullOrWhiteSpace(snapshot.UserId)||string.IsNullOrWhiteSpace(snapshot.OrgId)||snapshot.Releases is null||snapshot.Releases.Count>1000||snapshot.IssuedAt==default||snapshot.IssuedAt>DateTimeOffset.UtcNow.AddMinutes(5)||snapshot.IssuedAt<DateTimeOffset.UtcNow.AddMinutes(-5))throw new InvalidDataException("Invalid entitlement snapshot.");
        // A second release with the same App makes Add return false, which fails validation.
        var apps=new HashSet<AppReference>();
        // Each release needs a lowercase app id, a release id without slashes, an HTTPS URL
        // without credentials or fragment, 64 hex digits and an expiry after IssuedAt.
        foreach(var release in snapshot.Releases)
            if(release is null||!Regex.IsMatch(release.AppId??"","^[a-z0-9][a-z0-9.-]*$")||string.IsNullOrWhiteSpace(release.ReleaseId)||release.ReleaseId.IndexOfAny(['/','\\'])>=0||release.DownloadUrl is null||!release.DownloadUrl.IsAbsoluteUri||release.DownloadUrl.Scheme!="https"||release.DownloadUrl.UserInfo.Length!=0||release.DownloadUrl.Fragment.Length!=0||!Regex.IsMatch(release.Sha256??"","^[a-fA-F0-9]{64}$")||release.ExpiresAt<=snapshot.IssuedAt||!apps.Add(release.App))throw new InvalidDataException("Invalid entitled release.");
        // ToArray copies the releases, so the returned list no longer shares the deserialized
        // collection.
        return snapshot with{Releases=Array.AsReadOnly(snapshot.Releases.ToArray())};
    }
    public void Dispose()=>_client.Dispose();
}
