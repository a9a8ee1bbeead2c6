/*
 * Immutable records for app identity, messages with raw JSON payloads, and documents whose state
 * carries a schema version.
 */
using System.Text.Json;

namespace Melvivex.AppSdk;

public sealed record AppReference(string Id, string Version);

public sealed record AppMessage(string Type, long RequestId, JsonElement Payload, int ProtocolVersion = 0, string? SessionId = null);

public sealed record AppDocument(AppReference App, int SchemaVersion, JsonElement State);
