using System.Text.Json;
using Melvivex.AppSdk;

namespace Melvivex.Runtime;

/// <summary>
/// The app state kept in one document: one AppDocument per app id, in the order first saved.
/// </summary>
public sealed class DocumentState
{
    private readonly List<AppDocument> _apps = [];

    public IReadOnlyList<AppDocument> Apps => _apps;

    public AppDocument? Find(string id) => _apps.Find(entry => entry.App.Id == id);

    /// <summary>
    /// Replaces that app's entry, whatever its version, with a clone of state.
    /// </summary>
    public void Save(AppReference app, int schema, JsonElement state)
    {
        AppDocument entry = new(app, schema, state.Clone());
        int index = _apps.FindIndex(saved => saved.App.Id == app.Id);
        if (index < 0) _apps.Add(entry);
        else _apps[index] = entry;
    }

    public static AppDocumentCompatibility Compatibility(AppDocument saved, AppReference target, int schema) =>
        saved.SchemaVersion != schema ? AppDocumentCompatibility.MigrationRequired
        : saved.App == target ? AppDocumentCompatibility.Exact
        : AppDocumentCompatibility.Compatible;

    /// <summary>
    /// Gives the saved state for app at schema, rewriting the entry when it came from another
    /// version or schema; null when the document holds nothing for the app.
    /// </summary>
    public JsonElement? OpenCompatible(AppReference app, int schema, IAppStateMigrator? migrator)
    {
        if (Find(app.Id) is not { } entry) return null;
        switch (Compatibility(entry, app, schema))
        {
            case AppDocumentCompatibility.Exact:
                return entry.State;
            case AppDocumentCompatibility.Compatible:
                Save(app, schema, entry.State);
                return entry.State;
            default:
                if (migrator is null)
                    throw new InvalidDataException(
                        $"{app.Id} cannot open state saved with schema {entry.SchemaVersion}; it needs schema {schema} and has no migration.");
                JsonElement migrated = migrator.MigrateDocumentState(entry, app, schema);
                Save(app, schema, migrated);
                return migrated;
        }
    }

    public string Serialize() => JsonSerializer.Serialize(_apps, AppJson.Options);

    public static DocumentState Read(string text)
    {
        DocumentState state = new();
        state._apps.AddRange(JsonSerializer.Deserialize<AppDocument[]>(text, AppJson.Options)
            ?? throw new InvalidDataException("Document app state is empty."));
        return state;
    }
}
