/*
 * Turns an object into a JsonDocument by serializing it to a JSON string with the given options
 * and then parsing that string.
 */
using System;
using System.Text.Json;

namespace SolbeRa.Compat;

internal static class JsonCompat
{
    internal static JsonDocument SerializeToDocument(object value, JsonSerializerOptions options)
    {
        if (value == null) throw new ArgumentNullException(nameof(value));
        if (options == null) throw new ArgumentNullException(nameof(options));
        // The returned JsonDocument is IDisposable, so the caller owns it and should dispose it.
        return JsonDocument.Parse(JsonSerializer.Serialize(value, options));
    }
}
