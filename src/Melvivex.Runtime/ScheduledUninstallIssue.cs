/*
 * Immutable record pairing an app reference with a message string, compared by value.
 */
using Melvivex.AppSdk;

namespace Melvivex.Runtime;

public sealed record ScheduledUninstallIssue(AppReference App, string Message);
