/*
 * Contract for listing source releases asynchronously, with cancellation optional.
 */
namespace Melvivex.Runtime;

public interface IAppReleaseSource
{
  Task<IReadOnlyList<SourceRelease>> ListAsync(
    CancellationToken cancellation = default
  );
}
