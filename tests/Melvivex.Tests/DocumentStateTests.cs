/*
 * These tests cover DocumentState's save order and its JSON round trip. They also check how a
 * saved entry rates against a target app and schema, and when opening rewrites or migrates the
 * entry.
 */
using System.Text.Json;
using Melvivex.AppSdk;
using Melvivex.Runtime;
using Xunit;

namespace Melvivex.Tests;

public class DocumentStateTests
{
    private sealed class Migrator : IAppStateMigrator
    {
        /// <summary>
        /// The result records the source schema, so a test can see which entry the migrator was
        /// given.
        /// </summary>
        public JsonElement MigrateDocumentState(AppDocument source, AppReference targetApp, int targetSchemaVersion) =>
            JsonSerializer.SerializeToElement(new { from = source.SchemaVersion });
    }

    private static readonly AppReference Saved = new("sample.app", "1.0.0");
    private static readonly JsonElement State = JsonSerializer.SerializeToElement(new { count = 3 });

    [Fact]
    public void RoundTripsThroughItsText()
    {
        DocumentState state = new();
        state.Save(Saved, 1, State);
        state.Save(new("other.app", "2.0.0"), 4, State);
        // The same id at a new version replaces the first entry in place, so the read order stays
        // sample.app, other.app and count reads 4.
        state.Save(new("sample.app", "1.1.0"), 1, JsonSerializer.SerializeToElement(new { count = 4 }));

        DocumentState read = DocumentState.Read(state.Serialize());

        Assert.Equal(["sample.app", "other.app"], read.Apps.Select(app => app.App.Id));
        Assert.Equal(4, read.Find("sample.app")!.State.GetProperty("count").GetInt32());
        // Malformed text fails inside the JSON deserializer itself; Read's InvalidDataException is
        // only for a null result.
        Assert.Throws<JsonException>(() => DocumentState.Read("{"));
    }

    [Fact]
    public void RatesCompatibilityAndRewritesACompatibleEntry()
    {
        DocumentState state = new();
        state.Save(Saved, 1, State);
        AppDocument entry = state.Find("sample.app")!;
        Assert.Equal(AppDocumentCompatibility.Exact, DocumentState.Compatibility(entry, Saved, 1));
        Assert.Equal(AppDocumentCompatibility.Compatible, DocumentState.Compatibility(entry, new("sample.app", "1.1.0"), 1));
        // A schema mismatch outranks an identical app, so schema 1 against schema 2 asks for
        // migration.
        Assert.Equal(AppDocumentCompatibility.MigrationRequired, DocumentState.Compatibility(entry, Saved, 2));

        Assert.Null(state.OpenCompatible(new("missing.app", "1.0.0"), 1, null));
        Assert.Equal(3, state.OpenCompatible(new("sample.app", "1.1.0"), 1, null)!.Value.GetProperty("count").GetInt32());
        // Opening at 1.1.0 returned the 1.0.0 state and rewrote the entry to name 1.1.0.
        Assert.Equal(new AppReference("sample.app", "1.1.0"), state.Find("sample.app")!.App);
    }

    [Fact]
    public void MigratesAnOlderSchemaOnlyWithAMigrator()
    {
        DocumentState state = new();
        state.Save(Saved, 1, State);

        InvalidDataException refused = Assert.Throws<InvalidDataException>(() => state.OpenCompatible(Saved, 2, null));
        Assert.Contains("schema 1", refused.Message);
        Assert.Contains("schema 2", refused.Message);
        Assert.Equal(1, state.OpenCompatible(Saved, 2, new Migrator())!.Value.GetProperty("from").GetInt32());
        // The migrator's { from: 1 } is returned and saved, and the entry now carries schema 2.
        Assert.Equal(2, state.Find("sample.app")!.SchemaVersion);
    }
}
