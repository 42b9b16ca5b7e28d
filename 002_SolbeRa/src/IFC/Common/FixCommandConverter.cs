using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SolbeRa.IFC.Common
{
    /// <summary>
    /// Polymorphic round-trip of FixCommand. Dispatches on the "command" JSON field:
    ///   "set_parameter" → SetParameterCommand
    ///   "create_shared_parameter" → CreateSharedParameterCommand
    ///   "create_pset" → CreatePsetCommand
    ///   "set_coordinate" → SetCoordinateCommand
    ///   "assign_mssk_code" → AssignMsskCodeCommand
    /// On write, the concrete runtime type is used; the "command" field is included by virtue
    /// of the concrete classes' get-only property emitting it.
    /// </summary>
    public sealed class FixCommandConverter : JsonConverter<FixCommand>
    {
        public override FixCommand Read(
            ref Utf8JsonReader reader,
            Type typeToConvert,
            JsonSerializerOptions options)
        {
            // The whole object is buffered first because the tag may appear anywhere in it, and
            // the reader must then be re-fed from the raw text.
            using var doc = JsonDocument.ParseValue(ref reader);
            var root = doc.RootElement;

            // A missing tag or a non-string tag, such as a number or null, fails here instead of
            // falling through to the unknown-tag branch.
            if (!root.TryGetProperty("command", out var cmdElement) || cmdElement.ValueKind != JsonValueKind.String)
                throw new JsonException("FixCommand JSON missing required 'command' tag.");

            var tag = cmdElement.GetString()!;
            var raw = root.GetRawText();

            // Tags match case-sensitively, so "Set_Parameter" is rejected as unknown.
            return tag switch
            {
                "set_parameter" => JsonSerializer.Deserialize<SetParameterCommand>(raw, options)!,
                "create_shared_parameter" => JsonSerializer.Deserialize<CreateSharedParameterCommand>(raw, options)!,
                "create_pset" => JsonSerializer.Deserialize<CreatePsetCommand>(raw, options)!,
                "set_coordinate" => JsonSerializer.Deserialize<SetCoordinateCommand>(raw, options)!,
                "assign_mssk_code" => JsonSerializer.Deserialize<AssignMsskCodeCommand>(raw, options)!,
                _ => throw new JsonException($"Unknown FixCommand tag: '{tag}'.")
            };
        }

        public override void Write(Utf8JsonWriter writer, FixCommand value, JsonSerializerOptions options)
        {
            // Serializing through the runtime type keeps subclass fields and the "command" tag;
            // serializing as FixCommand would re-enter this converter.
            JsonSerializer.Serialize(writer, value, value.GetType(), options);
        }
    }
}
