namespace Melvivex.Runtime;
public sealed record EntitlementStatus(EntitlementState State,EntitlementSnapshot? Snapshot,DateTimeOffset? LastSuccess,string Message)
{
    /// <summary>
    /// Only Current and Degraded allow installing. Every other state blocks it, even when a Snapshot
    /// is present.
    /// </summary>
    public bool CanInstall=>State is EntitlementState.Current or EntitlementState.Degraded;
}
