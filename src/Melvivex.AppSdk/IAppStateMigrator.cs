/*
 * Converts a saved document's state to a target app and schema version.
 */
using System.Text.Json;

namespace Melvivex.AppSdk;

public interface IAppStateMigrator
{
    JsonElement MigrateDocumentState(AppDocument source, AppReference targetApp, int targetSchemaVersion);
}
