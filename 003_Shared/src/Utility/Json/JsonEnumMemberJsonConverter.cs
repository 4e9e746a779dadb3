/*
 * Maps enum values to JSON strings and back, using each public static enum field's
 * JsonPropertyName when it has one and the field name otherwise. The constructor builds both
 * lookup tables once by reflection. Read looks up incoming strings without regard to case. Write
 * looks up outgoing values and falls back to the enum's own ToString for values that have no
 * field.
 */
using System.Collections.Generic;
using System;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Shared.Utility.Json;

public class JsonEnumMemberJsonConverter<T> : JsonConverter<T> where T : struct, Enum
{
    private readonly Dictionary<T, string> _enumToString = new();
    /// <summary>
    /// Keys ignore case, so "Active" and "active" read as the same member.
    /// </summary>
    private readonly Dictionary<string, T> _stringToEnum = new(StringComparer.OrdinalIgnoreCase);

    public JsonEnumMemberJsonConverter()
    {
        foreach (FieldInfo field in typeof(T).GetFields(BindingFlags.Public | BindingFlags.Static))
        {
            if (field.GetValue(null) is not T enumValue)
            {
                continue;
            }

            string value = field.GetCustomAttribute<JsonPropertyNameAttribute>()?.Name ?? field.Name;
            // If two fields share a value, or have names that differ only by case, the later field
            // overwrites the earlier entry, so the last declared one wins.
            _enumToString[enumValue] = value;
            _stringToEnum[value] = enumValue;
        }
    }

    public override T Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        string value = reader.GetString();
        if (value != null && _stringToEnum.TryGetValue(value, out T result))
        {
            return result;
        }

        // A JSON null token gives a null value, so it ends up here as a JsonException, the same as
        // an unknown name.
        throw new JsonException($"Unable to convert \"{value}\" to enum {typeof(T)}");
    }

    public override void Write(Utf8JsonWriter writer, T value, JsonSerializerOptions options)
    {
        // A value with no declared field is written as ToString gives it; for example, an
        // undeclared 7 is written as "7".
        writer.WriteStringValue(_enumToString.TryGetValue(value, out string str) ? str : value.ToString());
    }
}
