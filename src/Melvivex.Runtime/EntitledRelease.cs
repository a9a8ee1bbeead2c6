using Melvivex.AppSdk;

namespace Melvivex.Runtime;

/// <summary>
/// One release the organisation is entitled to; the landing page names it by App, that is AppId
/// with ReleaseId as its version.
/// </summary>
public sealed record EntitledRelease(string AppId, string ReleaseId, Uri DownloadUrl, string Sha256, DateTimeOffset ExpiresAt)
{
    public AppReference App => new(AppId, ReleaseId);
}
