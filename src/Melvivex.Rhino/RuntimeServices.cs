/*
 * A static hub holding the process-wide package store, app catalog, release sources, user settings
 * and entitlement session, with files rooted under LocalApplicationData/Melvivex. The plug-in
 * calls ApplyScheduledUninstalls first, and the issues it records seed a one-time bootstrap
 * reached through InitializeAsync. The bootstrap imports bundled apps and inbox packages, keeps
 * one release per app id, publishes BootstrapIssues, then refreshes the catalog and release
 * sources. RefreshAsync repeats this pipeline. StartEntitlements connects the auth browser to the
 * entitlement session and starts it off the UI thread.
 */
using System.Linq;
using Melvivex.AppSdk;
using Melvivex.RhinoSdk;
using Melvivex.Runtime;

namespace Melvivex.Rhino;

internal static class RuntimeServices
{
  /// <summary>
  /// Lazy makes the package bootstrap run once. Every InitializeAsync caller awaits the same task,
  /// even after it has faulted.
  /// </summary>
  private static readonly Lazy<Task> Bootstrap = new(InitializePackagesAsync);
  private static IReadOnlyList<string> _scheduledUninstallIssues = Array.Empty<string>();

  private static object DescribeRuntime()
  {
    var assembly = typeof(RuntimeServices).Assembly;
    var informationalVersion = assembly
      .GetCustomAttributes(typeof(System.Reflection.AssemblyInformationalVersionAttribute), false)
      .OfType<System.Reflection.AssemblyInformationalVersionAttribute>()
      .FirstOrDefault()
      ?.InformationalVersion;
    // The informational version is preferred, then the assembly version, then "Unknown". The split
    // on '+' below removes build metadata, so "1.4.0+abc" becomes "1.4.0".
    var version = informationalVersion ?? assembly.GetName().Version?.ToString() ?? "Unknown";
    var location = assembly.Location;
    var locationKey = location.Replace('\\', '/');
    // Backslashes are normalised first, and the checks run in order: a Debug path wins over a
    // packages path, which wins over a Release path.
    var deployment = locationKey.Contains(
      "/bin/Debug/",
      StringComparison.OrdinalIgnoreCase
    )
      ? "Local debug"
      : locationKey.Contains(
          "/Rhinoceros/packages/",
          StringComparison.OrdinalIgnoreCase
        )
        ? "Package Manager"
        : locationKey.Contains("/bin/Release/", StringComparison.OrdinalIgnoreCase)
          ? "Local release"
          : "Other location";
    return new
    {
      Version = version.Split('+')[0],
      Deployment = deployment,
      Location = location,
    };
  }

  public static object RuntimeIdentity { get; } = DescribeRuntime();
  public static AuthBrowser? Account { get; private set; }

  public static string? ClerkPublishableKey =>
    Environment.GetEnvironmentVariable("MELVIVEX_CLERK_PUBLISHABLE_KEY");

  public static Task InitializeAsync() => Bootstrap.Value;

  public static void StartEntitlements()
  {
    // ??= reuses one browser across repeated calls. Its RequestAsync becomes the session's
    // credential source.
    Account ??= new AuthBrowser(new Uri("https://apps-cloud.example/auth.html"));
    Entitlements.RequestCredential = Account.RequestAsync;
    // Started on the thread pool without being awaited, so failures inside StartAsync are not
    // observed here.
    _ = Task.Run(() => Entitlements.StartAsync());
  }

  public static void ApplyScheduledUninstalls()
  {
    try
    {
      _scheduledUninstallIssues = Store
        .ApplyScheduledUninstalls()
        .Select(issue => $"Could not finish removing {issue.App.Id} {issue.App.Version}: {issue.Message}")
        .ToArray();
    }
    catch (Exception exception)
    {
      // If the store cannot be read, a single message replaces the whole list.
      _scheduledUninstallIssues = [$"Could not read scheduled removals: {exception.Message}"];
    }
  }

  private static async Task InitializePackagesAsync()
  {
    var bundledPackages = Path.Combine(
      Path.GetDirectoryName(typeof(RuntimeServices).Assembly.Location)!,
      "apps"
    );
    // Starts from the uninstall issues, so they appear only in the first bootstrap's
    // BootstrapIssues. RefreshAsync starts from an empty list.
    var issues = new List<string>(_scheduledUninstallIssues);
    foreach (var issue in await Store
      .ImportDirectoryAsync(bundledPackages)
      .ConfigureAwait(false))
    {
      issues.Add($"Could not install bundled app {issue.Archive}: {issue.Message}");
    }
    // Only the bootstrap passes ReplaceLocalDevelopmentPackages when importing the inbox.
    foreach (var issue in await Store
      .ImportDirectoryAsync(PackageInbox, default, ReplaceLocalDevelopmentPackages)
      .ConfigureAwait(false))
    {
      issues.Add($"Could not import local app {issue.Archive}: {issue.Message}");
    }
    // Runs after both imports so that newly imported releases take part in the one-per-id
    // selection.
    await EnforceOneInstalledReleaseAsync().ConfigureAwait(false);
    BootstrapIssues = issues.ToArray();
    // Catalog.Refresh is synchronous, so it runs on the thread pool.
    await Task.Run(Catalog.Refresh).ConfigureAwait(false);
    await Releases.RefreshAsync().ConfigureAwait(false);
  }

  public static async Task RefreshAsync()
  {
    var bundledPackages = Path.Combine(
      Path.GetDirectoryName(typeof(RuntimeServices).Assembly.Location)!,
      "apps"
    );
    var issues = new List<string>();
    foreach (var issue in await Store
      .ImportDirectoryAsync(bundledPackages)
      .ConfigureAwait(false))
    {
      issues.Add($"Could not install bundled app {issue.Archive}: {issue.Message}");
    }
    foreach (var issue in await Store.ImportDirectoryAsync(PackageInbox).ConfigureAwait(false))
    {
      issues.Add($"Could not import local app {issue.Archive}: {issue.Message}");
    }
    await EnforceOneInstalledReleaseAsync().ConfigureAwait(false);
    BootstrapIssues = issues.ToArray();
    await Task.Run(Catalog.Refresh).ConfigureAwait(false);
    await Releases.RefreshAsync().ConfigureAwait(false);
  }

  public static string Root { get; } =
    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Melvivex");
  public static string PackageRoot { get; } = Path.Combine(Root, "Packages");
  /// <summary>
  /// Static initializers run in textual order. ResolvePackageInbox reads PackageRoot, so it must
  /// stay declared below it. A relative path in the environment variable throws during type
  /// initialization, which breaks every later use of RuntimeServices.
  /// </summary>
  public static string PackageInbox { get; } = ResolvePackageInbox();
  /// <summary>
  /// Only the exact value "1" turns this on.
  /// </summary>
  public static bool ReplaceLocalDevelopmentPackages { get; } = string.Equals(
    Environment.GetEnvironmentVariable("MELVIVEX_DEV_REPLACE_LOCAL_PACKAGES"),
    "1",
    StringComparison.Ordinal
  );
  public static PackageStore Store { get; } = new(Path.Combine(PackageRoot, "Installed"));
  public static ReleaseSources Releases { get; } = new(Path.Combine(Root, "sources.json"));
  public static RuntimeUserSettings UserSettings { get; } =
    new(Path.Combine(Root, "user-settings.json"));
  public static AppCatalog Catalog { get; } = new(
    Store,
    typeof(IRhinoAppHost).Assembly,
    typeof(global::Rhino.RhinoDoc).Assembly,
    typeof(Eto.Forms.Panel).Assembly,
    typeof(System.Drawing.Bitmap).Assembly
  );
  public static EntitlementSession Entitlements { get; } = new(
    new EntitlementClient(new Uri("https://apps-cloud.example/api/entitlement")),
    action =>
    {
      // The session's dispatcher: the action runs directly when already on Rhino's UI thread, and
      // is marshalled there otherwise.
      if (global::Rhino.RhinoApp.InvokeRequired)
      {
        global::Rhino.RhinoApp.InvokeOnUiThread(action);
        return;
      }
      action();
    }
  );
  public static IReadOnlyList<string> BootstrapIssues { get; private set; } = Array.Empty<string>();

  private static string ResolvePackageInbox()
  {
    var configured = Environment.GetEnvironmentVariable("MELVIVEX_PACKAGE_INBOX");
    if (string.IsNullOrWhiteSpace(configured))
    {
      // When unset or blank, the inbox defaults to <Root>/Packages/Inbox.
      return Path.Combine(PackageRoot, "Inbox");
    }
    if (!Path.IsPathFullyQualified(configured))
    {
      throw new InvalidOperationException("MELVIVEX_PACKAGE_INBOX must be an absolute path.");
    }
    return Path.GetFullPath(configured);
  }

  private static async Task EnforceOneInstalledReleaseAsync()
  {
    var groups = Store
      .InstalledDirectories()
      .Select(Store.Verify)
      .GroupBy(package => package.Manifest.Id, StringComparer.Ordinal);
    foreach (var group in groups)
    {
      // For each app id, the highest version not scheduled for uninstall is kept. If every version
      // is scheduled, the highest overall is kept. For example, with 1.0 and 2.0 installed and 2.0
      // scheduled, 1.0 is kept.
      var selected = group
        .Where(package => !Store.IsUninstallScheduled(
          new AppReference(package.Manifest.Id, package.Manifest.Version)
        ))
        .OrderByDescending(package => package.Manifest.Version, ReleaseVersionComparer.Instance)
        .FirstOrDefault() ?? group
        .OrderByDescending(package => package.Manifest.Version, ReleaseVersionComparer.Instance)
        .First();
      // Every other installed release of that id is scheduled for removal, not deleted
      // immediately.
      await Store
        .ScheduleUninstallOtherReleasesAsync(
          new AppReference(selected.Manifest.Id, selected.Manifest.Version)
        )
        .ConfigureAwait(false);
    }
  }
}
