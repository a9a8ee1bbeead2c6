/*
 * Immutable record pairing an archive string with a message string, compared by value.
 */
namespace Melvivex.Runtime;

public sealed record PackageImportIssue(string Archive, string Message);
