/*
 * Seven states; their declaration order sets the underlying values 0 through 6.
 */
namespace Melvivex.Runtime;

public enum EntitlementState
{
  SignedOut,
  ChooseOrganisation,
  Current,
  Degraded,
  Stale,
  Revoked,
  Unavailable,
}
