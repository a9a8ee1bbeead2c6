/*
 * Holds one shared serializer options object with web defaults: camelCase names, case-insensitive
 * reading.
 */
using System.Text.Json;

namespace Melvivex.AppSdk;

public static class AppJson
{
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);
}
