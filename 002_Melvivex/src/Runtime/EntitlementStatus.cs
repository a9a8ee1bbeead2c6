namespace Melvivex.Runtime;
public sealed record EntitlementStatus(EntitlementState State,EntitlementSnapshot? Snapshot,DateTimeOffset? LastSuccess,string Message)
{
    /// <summary>
    /// Only Entitled and Online allow installing. Every other state blocks it, even when a Snapshot
    /// is present.
    /// </summary>
    public bool CanInstall=>State is EntitlementState.Entitled or EntitlementState.Online;
}
