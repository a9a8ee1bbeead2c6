/*
 * Builds the list of installed packages that pass the store's verification, with one message for
 * each that fails, and starts a chosen release. Load searches only the Apps list from the last
 * Refresh, so Refresh must run first. Each Load makes a new load context for the package
 * directory. That context hands back the host's copy of any shared assembly and loads other
 * references from DLLs in the package folder.
 */
using System.Reflection;
using System.Runtime.Loader;
using Melvivex.AppSdk;

namespace Melvivex.Runtime;

/// <summary>
/// The verified installed releases, and the loader that starts one of them. Each app loads in a
/// context of its own; the shared assemblies and the app SDK come from the host.
/// </summary>
public sealed class AppCatalog(PackageStore store, params Assembly[] shared)
{
    /// <summary>
    /// The SDK is always shared so that IMelvivexApp inside the app is the host's own type; with a
    /// private copy, the cast in Load would give null.
    /// </summary>
    private readonly Assembly[] _shared = [.. shared, typeof(IMelvivexApp).Assembly];

    public IReadOnlyList<InstalledPackage> Apps { get; private set; } = [];
    public IReadOnlyList<string> Issues { get; private set; } = [];

    public void Refresh()
    {
        List<InstalledPackage> apps = [];
        List<string> issues = [];
        foreach (string directory in store.InstalledDirectories())
        {
            try { apps.Add(store.Verify(directory)); }
            catch (Exception exception)
            {
                // The path is relative to the store root and uses forward slashes on every
                // platform.
                issues.Add($"{Path.GetRelativePath(store.Root, directory).Replace('\\', '/')}: {exception.Message}");
            }
        }
        // Both lists are replaced together after the loop rather than filled in place.
        Apps = apps;
        Issues = issues;
    }

    public IMelvivexApp Load(AppReference app)
    {
        // SingleOrDefault also throws when two verified entries share the id and version.
        InstalledPackage package = Apps.SingleOrDefault(installed =>
                installed.Manifest.Id == app.Id && installed.Manifest.Version == app.Version)
            ?? throw new InvalidOperationException($"{app.Id} {app.Version} is not installed.");
        PackageLoadContext context = new(package.Directory, _shared);
        Type type = context.LoadFromAssemblyPath(
                PackageManifest.SafePath(package.Directory, package.Manifest.EntryAssembly))
            .GetType(package.Manifest.EntryType, throwOnError: true)!;
        // The entry type needs a public parameterless constructor.
        return Activator.CreateInstance(type) as IMelvivexApp
            ?? throw new InvalidDataException($"{package.Manifest.EntryType} is not a Melvivex app.");
    }

    private sealed class PackageLoadContext(string directory, Assembly[] shared)
        : AssemblyLoadContext($"Melvivex app {directory}")
    {
        protected override Assembly? Load(AssemblyName name)
        {
            // Matching uses the simple name only, so the host's version is used whatever version
            // the app references.
            Assembly? host = shared.FirstOrDefault(assembly =>
                string.Equals(assembly.GetName().Name, name.Name, StringComparison.OrdinalIgnoreCase));
            if (host != null) return host;
            string path = Path.Combine(directory, name.Name + ".dll");
            // Anything else, the framework among it, falls back to the default context.
            return File.Exists(path) ? LoadFromAssemblyPath(path) : null;
        }
    }
}
