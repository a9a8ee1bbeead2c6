/*
 * Immutable record pairing a package manifest with a directory path, compared by value.
 */
namespace Melvivex.Runtime;

public sealed record InstalledPackage(PackageManifest Manifest, string Directory);
