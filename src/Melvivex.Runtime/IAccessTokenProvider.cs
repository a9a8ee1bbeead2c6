/*
 * Contract for getting an access token string asynchronously, cancellable by the caller.
 */
namespace Melvivex.Runtime;

public interface IAccessTokenProvider
{
  Task<string> GetAccessTokenAsync(CancellationToken cancellation);
}
