/*
 * Stores the last opened app reference as JSON. The file is read once at construction and
 * rewritten under a lock on every change.
 */
using System.Text.Json;
using Melvivex.AppSdk;

namespace Melvivex.Rhino;

internal sealed class RuntimeUserSettings(string file)
{
  private readonly string _file = file;
  /// <summary>
  /// A file that deserializes to null gives empty settings. Malformed JSON makes the constructor
  /// throw.
  /// </summary>
  private Settings _settings = File.Exists(file)
    ? JsonSerializer.Deserialize<Settings>(File.ReadAllText(file), AppJson.Options) ?? new(null)
    : new(null);
  private readonly object _gate = new();

  public AppReference? LastOpenedApp
  {
    get
    {
      lock (_gate)
      {
        return _settings.LastOpenedApp;
      }
    }
  }

  public void SetLastOpened(AppReference app)
  {
    lock (_gate)
    {
      _settings = new(app);
      Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
      var path = _file + ".pending";
      File.WriteAllText(path, JsonSerializer.Serialize(_settings, AppJson.Options));
      // Writing to a .pending file and then moving it over the target replaces the settings file
      // in one step instead of leaving it half written.
      File.Move(path, _file, true);
    }
  }

  private sealed record Settings(AppReference? LastOpenedApp);
}
