using System.Buffers;
using System.Buffers.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System;

namespace Shared.Utility.Json;

/// <summary>
/// Writes DateTime in round-trip form trimmed to whole milliseconds.
/// </summary>
public class NoFractionDateTimeConverter : JsonConverter<DateTime>
{
    public override DateTime Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (typeToConvert != typeof(DateTime))
        {
            throw new FormatException();
        }

        if (Utf8Parser.TryParse(reader.ValueSpan, out DateTime value, out int _, 'O'))
        {
            return value;
        }

        throw new FormatException();
    }

    public override void Write(Utf8JsonWriter writer, DateTime value, JsonSerializerOptions options)
    {
        // 'O' output is at most 28 bytes, e.g. "2024-01-02T03:04:05.1234567Z"; a local time's
        // offset does not fit, so TryFormat fails and this throws.
        byte[] result = new byte[28];

        if (!Utf8Formatter.TryFormat(value, result, out int _, new StandardFormat('O')))
        {
            throw new FormatException();
        }

        byte[] output = new byte[24];
        // Keeps the first 23 bytes plus the last byte, giving "2024-01-02T03:04:05.123Z"; the
        // result is only correct for UTC values ending in 'Z'.
        Buffer.BlockCopy(result, 0, output, 0, 23);
        Buffer.BlockCopy(result, result.Length - 1, output, output.Length - 1, 1);

        writer.WriteStringValue(output);
    }
}
