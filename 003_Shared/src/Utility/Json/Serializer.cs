/*
 * Extension methods that serialize and deserialize with shared System.Text.Json defaults:
 * camelCase names, the Populate creation handling, and a resolver modifier that drops null
 * assignments. The ToObject overloads all go through DeserializeCore, so a JsonException comes out
 * as a FormatException that carries the input. ToArray skips that step and lets JsonException
 * through.
 */
using System.Text;
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Collections.Generic;
using System.Text.Json.Serialization.Metadata;

namespace Shared.Utility.Json;

public static class Serializer
{
    private static readonly JsonSerializerOptions DefaultSettings = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PreferredObjectCreationHandling = JsonObjectCreationHandling.Populate,
        TypeInfoResolver = new DefaultJsonTypeInfoResolver { Modifiers = { InterceptNullSetter } }
    };

    /// <summary>
    /// Sets only indentation: passed to ToJson, it uses declared property casing and does not
    /// intercept null setters.
    /// </summary>
    public static readonly JsonSerializerOptions IndentedJson = new JsonSerializerOptions { WriteIndented = true };

    public static string ToJson(this object data, JsonSerializerOptions customOptions = null)
    {
        return JsonSerializer.Serialize(data, customOptions ?? DefaultSettings);
    }

    public static T ToObject<T>(this string jsonString, JsonSerializerOptions customOptions = null)
    {
        // The raw string is quoted into the error text, so malformed input appears in full in the
        // exception message.
        return DeserializeCore<T>(() => JsonSerializer.Deserialize<T>(jsonString, customOptions ?? DefaultSettings), $"'{jsonString}'");
    }

    public static T ToObject<T>(this byte[] jsonBytes, JsonSerializerOptions customOptions = null)
    {
        // The whole array is decoded as UTF-8 for the error text before deserializing, even when
        // parsing then succeeds.
        return DeserializeCore<T>(() => JsonSerializer.Deserialize<T>(jsonBytes, customOptions ?? DefaultSettings), Encoding.UTF8.GetString(jsonBytes));
    }

    public static T ToObject<T>(this Stream stream, JsonSerializerOptions customOptions = null)
    {
        return DeserializeCore<T>(() => JsonSerializer.Deserialize<T>(stream, customOptions ?? DefaultSettings), "stream");
    }

    public static List<T> ToArray<T>(this string jsonString)
    {
        return JsonSerializer.Deserialize<List<T>>(jsonString, DefaultSettings);
    }

    private static T DeserializeCore<T>(Func<T> deserialize, string errorContext)
    {
        try
        {
            return deserialize();
        }
        catch (JsonException ex)
        {
            throw new FormatException($"Json not formatted correctly: {errorContext}", ex);
        }
    }

    private static void InterceptNullSetter(JsonTypeInfo typeInfo)
    {
        foreach (JsonPropertyInfo prop in typeInfo.Properties)
        {
            // The original setter is captured first, so the wrapper calls it rather than calling
            // itself.
            Action<object, object> setProperty = prop.Set;
            // Properties with no setter, such as read-only ones, are left as they are.
            if (setProperty != null)
            {
                prop.Set = (obj, value) => { if (value != null) { setProperty(obj, value); } };
            }
        }
    }
}
