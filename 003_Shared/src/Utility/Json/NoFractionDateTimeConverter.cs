/*
 * Reads DateTime values with the reader's own ISO 8601 parsing. Writes them in the round-trip 'O'
 * form with the seven fractional digits cut to three, by formatting into a scratch buffer and
 * copying around the four dropped digits.
 */
using System.Buffers;
using System.Buffers.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System;

namespace Shared.Utility.Json;

public class NoFractionDateTimeConverter : JsonConverter<DateTime>
{
    public override DateTime Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (typeToConvert != typeof(DateTime))
        {
            throw new FormatException();
        }

        // Any string the reader cannot parse as a DateTime throws FormatException here instead of
        // JsonException.
        if (reader.TryGetDateTime(out DateTime value))
        {
            return value;
        }

        throw new FormatException();
    }

    public override void Write(Utf8JsonWriter writer, DateTime value, JsonSerializerOptions options)
    {
        // The 'O' form takes 27 bytes before any zone marker, so 28 bytes leaves room for one
        // trailing 'Z'.
        byte[] result = new byte[28];

        if (!Utf8Formatter.TryFormat(value, result, out int written, new StandardFormat('O')))
        {
            throw new FormatException();
        }

        // This is the formatted length minus the four dropped digits; a 28-byte UTC result becomes
        // 24 bytes.
        byte[] output = new byte[written - 4];
        // Keeps the first 23 bytes plus any trailing zone marker, giving "2024-01-02T03:04:05.123Z"
        // for UTC values and "2024-01-02T03:04:05.123" for unspecified ones.
        Buffer.BlockCopy(result, 0, output, 0, 23);
        // Bytes 23 to 26 hold the last four fractional digits; copying resumes at byte 27 with
        // whatever zone marker follows them.
        Buffer.BlockCopy(result, 27, output, 23, written - 27);

        writer.WriteStringValue(output);
    }
}
