using System;
using System.Globalization;
using Newtonsoft.Json;

namespace Sytetor.Backup.Desktop.Interoperability.Extensions;

/// <summary>
/// Writes a DateTimeOffset as ISO 8601 with its offset, which the settings' DateFormatString
/// would drop, and reads it back from a date or a string.
/// </summary>
public class DateTimeOffsetNewtonsoftConverter : JsonConverter<DateTimeOffset>
{
    public override void WriteJson(JsonWriter writer, DateTimeOffset value, JsonSerializer serializer)
        => writer.WriteValue(value.ToString("o", CultureInfo.InvariantCulture));

    public override DateTimeOffset ReadJson(JsonReader reader, Type objectType, DateTimeOffset existingValue,
        bool hasExistingValue, JsonSerializer serializer)
        => Read(reader) ?? throw new JsonSerializationException($"A date is expected, not {reader.TokenType}.");

    internal static DateTimeOffset? Read(JsonReader reader) => reader.Value switch
    {
        DateTimeOffset dateTimeOffset => dateTimeOffset,
        DateTime dateTime => new DateTimeOffset(dateTime),
        string text when !string.IsNullOrWhiteSpace(text) => DateTimeOffset.Parse(text, CultureInfo.InvariantCulture),
        _ => null
    };
}

/// <summary>
/// The same for DateTimeOffset?, with null and empty strings read as null.
/// </summary>
public class NullableDateTimeOffsetNewtonsoftConverter : JsonConverter<DateTimeOffset?>
{
    public override void WriteJson(JsonWriter writer, DateTimeOffset? value, JsonSerializer serializer)
    {
        if (value is null)
            writer.WriteNull();
        else
            writer.WriteValue(value.Value.ToString("o", CultureInfo.InvariantCulture));
    }

    public override DateTimeOffset? ReadJson(JsonReader reader, Type objectType, DateTimeOffset? existingValue,
        bool hasExistingValue, JsonSerializer serializer)
        => DateTimeOffsetNewtonsoftConverter.Read(reader);
}
