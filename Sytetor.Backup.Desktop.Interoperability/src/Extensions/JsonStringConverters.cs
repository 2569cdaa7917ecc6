/*
 * Converters for System.Text.Json that write TimeSpan, bool, numeric and DateTime values as JSON
 * strings and read them back; the TimeSpan and DateTime readers return MinValue for text they
 * cannot parse instead of throwing.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
#pragma warning disable CS8769

namespace Sytetor.Backup.Desktop.Interoperability.Extensions;

public class JsonStringTimespanConverter : JsonConverter<TimeSpan>
{
    public override TimeSpan Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // When no string comes back or it is blank, MinValue is returned.
        if (!reader.TryGetString(out var readString) || string.IsNullOrWhiteSpace(readString))
        {
            return TimeSpan.MinValue;
        }

        // Formats are tried in array order and the first that parses wins; e.g. "1.02:03" fails
        // the first two and matches "d\.hh\:mm", giving 1 day, 2 hours and 3 minutes.
        var parsedResult = _timeSpanFormatStrings
            .Select(tsfs => (result: TimeSpan.TryParseExact(readString, tsfs, null, out var timespan), timespan))
            .FirstOrDefault(parsedResult => parsedResult.result);

        // When no format matched, FirstOrDefault yields the default tuple (false, zero), which
        // this pattern detects.
        if (parsedResult is { result: false })
        {
            if (TimeSpan.TryParse(readString, out var fallbackTimespan))
            {
                return fallbackTimespan;
            }

            // As a last resort the token is read as a whole number of seconds.
            return reader.TryGetNumber(typeof(long), out var secondsValue) ? TimeSpan.FromSeconds((long)secondsValue!) : TimeSpan.MinValue;
        }

        return parsedResult.timespan;
    }

    private readonly string[] _timeSpanFormatStrings = new[]
    {
            "d\\.hh\\:mm\\:ss\\:fff",
            "d\\.hh\\:mm\\:ss",
            "d\\.hh\\:mm",
            "d\\.hh",
            "hh\\:mm\\:ss\\:fff",
            "mm\\:ss\\:fff",
            "ss\\:fff",
            "fff"
        };

    public override void Write(Utf8JsonWriter writer, TimeSpan value, JsonSerializerOptions options)
    {
        // The first and most complete format is written, so 1 day 2:03:04.005 becomes
        // "1.02:03:04:005", which the reader's first format parses back.
        var ts = value.ToString(_timeSpanFormatStrings[0]) ?? "";
        writer.WriteStringValue(ts);
    }
}

public class JsonStringBooleanConverter : JsonConverter<bool>
{
    public override bool Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        return reader.TryGetBoolean();
    }

    public override void Write(Utf8JsonWriter writer, bool value, JsonSerializerOptions options)
    {
        // bool.ToString produces "True" or "False".
        writer.WriteStringValue(value.ToString());
    }
}

public class JsonStringNumberConverter : JsonConverter<object?>
{
    public override bool CanConvert(Type typeToConvert)
    {
        // Enums are excluded because Type.GetTypeCode reports an enum's underlying integer type.
        return !typeToConvert.IsEnum && Type.GetTypeCode(typeToConvert) switch
        {
            TypeCode.Byte or TypeCode.SByte or TypeCode.UInt16 or TypeCode.UInt32 or TypeCode.UInt64 or TypeCode.Int16 or TypeCode.Int32 or TypeCode.Int64 or TypeCode.Decimal or TypeCode.Double or TypeCode.Single => true,
            _ => false
        };
    }

    public override object? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        return reader.TryGetNumber(typeToConvert, out var numValue) ? numValue : null;
    }

    public override void Write(Utf8JsonWriter writer, object? value, JsonSerializerOptions options)
    {
        writer.WriteStringValue(value!.ToString());
    }
}

public class JsonStringDateTimeConverter : JsonConverter<DateTime>
{
    public override DateTime Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // Parsing uses the current culture, and a value written with the trailing Z comes back
        // converted to local time.
        return DateTime.TryParse(reader.GetString(), out var actualDateTime) ? actualDateTime : DateTime.MinValue;
    }

    public override void Write(Utf8JsonWriter writer, DateTime value, JsonSerializerOptions options)
    {
        // The value is converted to UTC before the trailing Z is written literally.
        writer.WriteStringValue(value.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ssZ"));
    }
}
#pragma warning restore CS8769
