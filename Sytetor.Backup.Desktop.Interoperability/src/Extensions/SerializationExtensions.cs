/*
 * Converts objects to and from JSON with Newtonsoft.Json, adds System.Text.Json reader helpers
 * that coerce tokens into numbers, strings and booleans, and flattens object graphs into
 * colon-separated configuration key/value items. JsonDeserialize answers blank input with an empty
 * array, a default struct or null instead of parsing. TryJsonDeserialize wraps JsonDeserialize and
 * turns any exception into a logged warning and a default result. GetSerializationKey and
 * GenerateConfigurationItem build "Root:Member:Member" keys from a member-access lambda, the same
 * shape SerializeAsConfiguration builds as it recurses. SerializeAsConfiguration reads
 * SerializationInstructionsAttribute to skip a property or store it as JSON. It encrypts
 * SecurityCriticalAttribute values through StaticContext.EncryptionManager, which must report
 * IsReady before that works.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Base.Configuration;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Tools;
using Sytetor.Backup.Desktop.Interoperability.Domains.Security.Attribute;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component.Tools;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using JsonConverter = System.Text.Json.Serialization.JsonConverter;
using JsonSerializerOptions = System.Text.Json.JsonSerializerOptions;
using JsonStringEnumConverter = System.Text.Json.Serialization.JsonStringEnumConverter;

namespace Sytetor.Backup.Desktop.Interoperability.Extensions;

public static class SerializationExtensions
{
    #region Services

    // System.Text.Json serializer
    public static JsonSerializerOptions JsonSerializerOptions { get; } = new()
    {
        MaxDepth = 3,
        PropertyNameCaseInsensitive = true,
        Converters =
        {
            new JsonStringTimespanConverter(),
            new JsonStringBooleanConverter(),
            new JsonStringNumberConverter(),
            new JsonStringEnumConverter(System.Text.Json.JsonNamingPolicy.CamelCase, true)
        }
    };

    /// <summary>
    /// Indented Newtonsoft settings with an invariant culture, a fixed date format and null
    /// properties left out; the JSON helpers below use JsonSerializerSettingsForConfiguration
    /// instead.
    /// </summary>
    public static JsonSerializerSettings JsonSerializerSettings { get; } = new()
    {
        Formatting = Newtonsoft.Json.Formatting.Indented,
        DateFormatString = "yyyy-MM-dd HH:mm:ss",
        NullValueHandling = NullValueHandling.Ignore,
        Culture = CultureInfo.InvariantCulture,
        Converters =
                    {
                                new DateTimeOffsetNewtonsoftConverter(),
                                new NullableDateTimeOffsetNewtonsoftConverter()
                            }
    };

    /// <summary>
    /// Same as JsonSerializerSettings but with no Formatting set; JsonSerialize and JsonDeserialize
    /// both use it, and JsonSerialize passes its own formatting argument on each call.
    /// </summary>
    public static JsonSerializerSettings JsonSerializerSettingsForConfiguration { get; } = new()
    {
        DateFormatString = "yyyy-MM-dd HH:mm:ss",
        NullValueHandling = NullValueHandling.Ignore,
        Culture = CultureInfo.InvariantCulture,
        Converters =
                    {
                                new DateTimeOffsetNewtonsoftConverter(),
                                new NullableDateTimeOffsetNewtonsoftConverter()
                            }
    };

    #endregion Services

    #region Json

    // Serialization
    public static string JsonSerialize(this object subject, Newtonsoft.Json.Formatting formatting = Newtonsoft.Json.Formatting.None)
    {
        // With the default formatting of None the output is a single line, and properties whose
        // value is null are omitted.
        return JsonConvert.SerializeObject(subject, formatting, JsonSerializerSettingsForConfiguration);
    }

    // Deserialization
    public static TTarget? JsonDeserialize<TTarget>(this string jsonString)
    {
        // Blank or whitespace-only input never reaches the parser: with "" an int[] target gets an
        // empty int[], an int target gets 0, and a class target gets null.
        if (string.IsNullOrWhiteSpace(jsonString))
        {
            Type targetType = typeof(TTarget);

            // Check if the type is an array
            if (targetType.IsArray)
            {
                // Create an empty array of the element type
                Type elementType = targetType.GetElementType() ?? typeof(object);
                // The cast goes through object because C# cannot convert an Array straight to an
                // unconstrained type parameter.
                return (TTarget)(object)Array.CreateInstance(elementType, 0);
            }

            // Check if the type is a value type (struct)
            if (targetType.IsValueType)
            {
                // Return the default value for structs
                return Activator.CreateInstance<TTarget>();
            }

            // Return null for reference types
            return default;
        }

        // Malformed JSON throws from here; TryJsonDeserialize is the variant that catches it.
        return JsonConvert.DeserializeObject<TTarget>(jsonString, JsonSerializerSettingsForConfiguration);
    }

    /// <summary>
    ///     Attempts to deserialize a JSON string into an object of the specified type.
    /// </summary>
    /// <typeparam name="TTarget"> The type of object to deserialize the JSON string into. </typeparam>
    /// <param name="jsonString"> The JSON string to be deserialized. </param>
    /// <param name="failed"> Indicates whether the deserialization process failed. </param>
    /// <param name="logger"> An optional logger to log warnings if deserialization fails. </param>
    /// <param name="sectionKey"> An optional custom key for logging the corrupt section. </param>
    /// <returns>
    ///     The deserialized object if successful; otherwise, the default value of <typeparamref name="TTarget" /> when the
    ///     deserialization fails.
    /// </returns>
    public static TTarget? TryJsonDeserialize<TTarget>(this string jsonString, out bool failed, ILogger? logger = null, string? sectionKey = null)
    {
        // Catching every exception means any failure inside JsonDeserialize ends as a warning plus
        // a default value, never a thrown error.
        try
        {
            TTarget? result = JsonDeserialize<TTarget>(jsonString);
            failed = false;
            return result;
        }
        catch (Exception exception)
        {
            failed = true;
            // The section name falls back to the short type Name, without its namespace, when no
            // sectionKey is given.
            logger?.LogWarning(
                "Configuration section '{Section}' is corrupt and was reset to default. {Message}",
                sectionKey ?? typeof(TTarget).Name,
                exception.Message
            );

            // For array targets this returns null, unlike the blank-input path in JsonDeserialize,
            // which returns an empty array.
            return default;
        }
    }

    /// <summary>
    ///     Attempts to deserialize a JSON string into an object of the specified type.
    /// </summary>
    /// <typeparam name="TTarget"> The type of object to deserialize the JSON string into. </typeparam>
    /// <param name="jsonString"> The JSON string to be deserialized. </param>
    /// <param name="logger"> An optional logger to log warnings if deserialization fails. </param>
    /// <param name="sectionKey"> An optional custom key for logging the corrupt section. </param>
    /// <returns>
    ///     The deserialized object if successful; otherwise, the default value of <typeparamref name="TTarget" /> when the
    ///     deserialization fails.
    /// </returns>
    public static TTarget? TryJsonDeserialize<TTarget>(this string jsonString, ILogger? logger = null, string? sectionKey = null)
    {
        // The failure flag is discarded, so a caller cannot tell a parse failure from JSON that is
        // literally null.
        return TryJsonDeserialize<TTarget>(jsonString, out _, logger, sectionKey);
    }

    #endregion Json

    #region Json Converter

    /// <summary>
    /// Reads the current token as the requested numeric type from either a number token or a quoted
    /// number. A value that does not fit still returns true: token 300 read as Byte fails
    /// TryGetByte, boxes (byte)0 and succeeds. False comes only from other token kinds or
    /// unsupported type codes.
    /// </summary>
    public static bool TryGetNumber(this ref System.Text.Json.Utf8JsonReader reader, Type numberTypeToConvert, out object? resultValue)
    {
        switch (reader.TokenType)
        {
            case System.Text.Json.JsonTokenType.Number:
                {
                    // Type.GetTypeCode gives Object for Nullable<T>, so nullable numeric types
                    // fall to the null arm and yield false.
                    resultValue = Type.GetTypeCode(numberTypeToConvert) switch
                    {
                        TypeCode.Byte => reader.TryGetByte(out byte byteValue) ? byteValue : default(byte),
                        TypeCode.SByte => reader.TryGetSByte(out sbyte sbyteValue) ? sbyteValue : default(sbyte),
                        TypeCode.UInt16 => reader.TryGetUInt16(out ushort uint16Value) ? uint16Value : default(ushort),
                        TypeCode.UInt32 => reader.TryGetUInt32(out uint uint32Value) ? uint32Value : default(uint),
                        TypeCode.UInt64 => reader.TryGetUInt64(out ulong uint64Value) ? uint64Value : default(ulong),
                        TypeCode.Int16 => reader.TryGetInt16(out short int16Value) ? int16Value : default(short),
                        TypeCode.Int32 => reader.TryGetInt32(out int int32Value) ? int32Value : default,
                        TypeCode.Int64 => reader.TryGetInt64(out long int64Value) ? int64Value : default(long),
                        TypeCode.Decimal => reader.TryGetDecimal(out decimal decimalValue) ? decimalValue : default(decimal),
                        TypeCode.Double => reader.TryGetDouble(out double doubleValue) ? doubleValue : default(double),
                        TypeCode.Single => reader.TryGetSingle(out float singleValue) ? singleValue : default(float),
                        _ => null
                    };
                }
                break;

            // The string goes through the type's TryParse with the current culture; text like
            // "abc" still gives the boxed default and true.
            case System.Text.Json.JsonTokenType.String:
                {
                    // Assuming "1" or "0" is in the Utf8JsonReader as a string.
                    var stringValue = reader.GetString();

                    resultValue = Type.GetTypeCode(numberTypeToConvert) switch
                    {
                        TypeCode.Byte => byte.TryParse(stringValue, out byte byteValue) ? byteValue : default(byte),
                        TypeCode.SByte => sbyte.TryParse(stringValue, out sbyte sbyteValue) ? sbyteValue : default(sbyte),
                        TypeCode.UInt16 => ushort.TryParse(stringValue, out ushort uint16Value) ? uint16Value : default(ushort),
                        TypeCode.UInt32 => uint.TryParse(stringValue, out uint uint32Value) ? uint32Value : default(uint),
                        TypeCode.UInt64 => ulong.TryParse(stringValue, out ulong uint64Value) ? uint64Value : default(ulong),
                        TypeCode.Int16 => short.TryParse(stringValue, out short int16Value) ? int16Value : default(short),
                        TypeCode.Int32 => int.TryParse(stringValue, out int int32Value) ? int32Value : default,
                        TypeCode.Int64 => long.TryParse(stringValue, out long int64Value) ? int64Value : default(long),
                        TypeCode.Decimal => decimal.TryParse(stringValue, out decimal decimalValue) ? decimalValue : default(decimal),
                        TypeCode.Double => double.TryParse(stringValue, out double doubleValue) ? doubleValue : default(double),
                        TypeCode.Single => float.TryParse(stringValue, out float singleValue) ? singleValue : default(float),
                        _ => null
                    };
                }
                break;

            // Null, boolean, object and array tokens give no value.
            default:
                resultValue = null;
                break;
        }

        // True means some value was boxed, not that the token converted without loss.
        return resultValue is not null;
    }

    /// <summary>
    /// Returns the current token as text, or false for tokens that have none.
    /// </summary>
    public static bool TryGetString(this ref System.Text.Json.Utf8JsonReader reader, out string? value)
    {
        try
        {
            // Utf8JsonReader.GetString throws for object, array and comment tokens, so those end
            // in the catch below. Number tokens are read as long, so 1.5 fails TryGetInt64 and
            // becomes "0". Boolean tokens become lowercase "true" and "false".
            value = reader.TokenType switch
            {
                System.Text.Json.JsonTokenType.None => null,

                System.Text.Json.JsonTokenType.StartObject => reader.GetString(),

                System.Text.Json.JsonTokenType.EndObject => reader.GetString(),

                System.Text.Json.JsonTokenType.StartArray => reader.GetString(),

                System.Text.Json.JsonTokenType.EndArray => reader.GetString(),

                System.Text.Json.JsonTokenType.PropertyName => reader.GetString(),

                System.Text.Json.JsonTokenType.Comment => reader.GetString(),

                System.Text.Json.JsonTokenType.String => reader.GetString(),

                System.Text.Json.JsonTokenType.Number => TryGetNumber(ref reader, typeof(long), out var numberValue) ? numberValue!.ToString() : null,

                System.Text.Json.JsonTokenType.True => "true",

                System.Text.Json.JsonTokenType.False => "false",

                System.Text.Json.JsonTokenType.Null => null,

                _ => throw new ArgumentOutOfRangeException()
            };
        }
        catch (Exception)
        {
            // Any throw from GetString or the fallback arm gives null and false, never an
            // exception.
            value = null;
            return false;
        }

        // None and Null tokens map to null, so they return false without throwing.
        return value is not null;
    }

    /// <summary>
    /// Returns the boolean itself rather than a success flag, so false covers both a real false and
    /// text that is not recognised.
    /// </summary>
    public static bool TryGetBoolean(this ref System.Text.Json.Utf8JsonReader reader)
    {
        switch (reader.TokenType)
        {
            // Directly supported tokens
            case System.Text.Json.JsonTokenType.True:
                return true;

            case System.Text.Json.JsonTokenType.False:
                return false;
        }

        // Normalize text input
        var stringValue = reader.GetString()
                                ?.Trim()
                                .ToLowerInvariant();

        // After trimming and lowercasing, only "1" and "true" count as true: " TRUE " gives true,
        // while "yes", "0" and a null token give false.
        if (!string.IsNullOrWhiteSpace(stringValue)
            && ((new[] { "1", "true" }.Contains(stringValue))
            || (bool.TryParse(stringValue, out var boolValue) && boolValue)))
        {
            return true;
        }

        return false;
    }

    #endregion Json Converter

    #region Serialize Into Configuration

    /// <summary>
    /// Builds a bracketed, upper-cased full type name, e.g. typeof(System.String) gives
    /// "[SYSTEM.STRING]"; a type whose FullName is null gives "[]".
    /// </summary>
    private static string GenerateConfigurationItemKeyForType(Type type)
    {
        return "[" + type.FullName?.ToUpper() + "]";
    }

    public static string GetSerializationKey<TSource, TProperty>(this TSource source, Expression<Func<TSource, TProperty>> expression, string? customRootKey = null)
    {
        MemberExpression? propertyExpression = null;
        // A lambda returning a value type as object wraps its body in a Convert node, which must
        // be unwrapped to reach the member access.
        switch (expression.Body.NodeType)
        {
            case ExpressionType.Convert:
            case ExpressionType.ConvertChecked:
                propertyExpression = ((UnaryExpression)expression.Body).Operand as MemberExpression;
                break;

            default:
                propertyExpression = expression.Body as MemberExpression;
                break;
        }

        var mapList = new List<string>();
        // Walks from the outermost member back toward the lambda parameter, collecting names in
        // reverse. It stops at the parameter or at any node that is not a member access, such as a
        // method call.
        while (propertyExpression is not null)
        {
            mapList.Add(propertyExpression.Member.Name);
            propertyExpression = propertyExpression.Expression as MemberExpression;
        }

        // "NONE" drops the root segment. For s => s.Backup.Target the list ["Target","Backup"]
        // gains the TSource name and reverses to "Source:Backup:Target", or becomes
        // "Backup:Target" with "NONE".
        if (customRootKey != "NONE") mapList.Add(customRootKey ?? typeof(TSource).Name);
        mapList.Reverse();

        return string.Join(':', mapList);
    }

    /// <summary>
    /// Builds its key the same way as GetSerializationKey, except that "NONE" is not special here
    /// and becomes a literal root segment.
    /// </summary>
    public static KeyValuePair<string, string> GenerateConfigurationItem<TSource, TProperty>(this TSource source, Expression<Func<TSource, TProperty>> expression, string? customRootKey = null, string? customValue = null)
    {
        // Check the input expression
        MemberExpression? propertyExpression = null;

        switch (expression.Body.NodeType)
        {
            case ExpressionType.Convert:
            case ExpressionType.ConvertChecked:
                propertyExpression = ((UnaryExpression)expression.Body).Operand as MemberExpression;
                break;

            default:
                propertyExpression = expression.Body as MemberExpression;
                break;
        }

        var mapList = new List<string>();

        // Construct the map key
        while (propertyExpression is not null)
        {
            mapList.Add(propertyExpression.Member.Name);
            propertyExpression = propertyExpression.Expression as MemberExpression;
        }

        mapList.Add(customRootKey ?? typeof(TSource).Name);
        // The lambda is compiled and run against source on every call; a null object partway along
        // the member chain throws NullReferenceException.
        TProperty dynamicValue = expression.Compile().Invoke(source);

        // customValue replaces the evaluated value outright. Arrays are joined with ';', so new[]
        // { 1, 2 } gives "1;2", and string[] is matched before the general Array arm.
        var value = customValue ?? (dynamicValue switch
        {
            string stringValue => stringValue,
            string[] stringArray => string.Join(';', stringArray),
            Array arrayInstance => string.Join(';', arrayInstance.Cast<object>()),
            _ => dynamicValue?.ToString()
        });

        mapList.Reverse();

        // A null value is stored as an empty string.
        return new KeyValuePair<string, string>(string.Join(':', mapList) ?? string.Empty, value ?? string.Empty);
    }

    /// <summary>
    /// A serializationDepth of 0 means no limit. With 2, root properties sit at level 1 and nested
    /// objects' properties at level 2, while objects found at level 2 are not expanded.
    /// </summary>
    public static IEnumerable<ConfigurationItem>? SerializeAsConfiguration(this object source, int serializationDepth = 0, string? customRootKey = null, ILogger? logger = null)
    {
        // A null source returns null rather than an empty sequence.
        if (source is null) return null;
        var dumpOutput = new List<ConfigurationItem>();

        void AddConfigurationItem(
            string key,
            string value,
            bool isValid,
            string description)
        {
            // Every recursive call appends to the same captured list, so items come out
            // depth-first in reflection property order.
            dumpOutput.Add(new ConfigurationItem
            {
                Key = key,
                Value = value,
                IsValid = isValid,
                Description = description
            });
        }

        void DumpObjectTreeLocal(object innerSource, int currentLevel, string keyPrefix)
        {
            if (innerSource is null || serializationDepth > 0 && currentLevel > serializationDepth) return;

            // Static and FlattenHierarchy include public static properties, those of base types
            // too, and each such property is read as well.
            foreach (PropertyInfo pi in innerSource.GetType()
                                                   .GetProperties(
                                                                  BindingFlags.Instance
                                                                | BindingFlags.Static
                                                                | BindingFlags.Public
                                                                | BindingFlags.FlattenHierarchy
                                                                 ))
            {
                // Keys grow one segment per level, e.g. "Settings:Backup:Path".
                var mapKey = keyPrefix + ":" + pi.Name;
                var data = string.Empty;
                // Indexers are skipped. Every other public property needs a public getter;
                // otherwise this line throws. Static getters are invoked without an instance.
                if (pi.GetIndexParameters().Length > 0) continue;
                object? value = pi.GetValue(pi.GetGetMethod()!.IsStatic ? null : innerSource, null);

                var serializationInstructionsAttribute = pi.GetCustomAttribute<SerializationInstructionsAttribute>();
                // SerializationType.None excludes the property entirely, so it gets no item even
                // when its value is null.
                if (serializationInstructionsAttribute is not null && serializationInstructionsAttribute.SerializeAs is SerializationType.None) continue;

                if (value is null)
                {
                    // Null values produce an empty but valid item, before any JSON or encryption
                    // handling.
                    AddConfigurationItem(mapKey, data, true, string.Empty);
                }
                else if (serializationInstructionsAttribute is not null && serializationInstructionsAttribute.SerializeAs is SerializationType.Json)
                {
                    // Json-marked values become one-line JSON in a single item, skipping scalar
                    // handling, array joining, recursion and encryption.
                    data = value.JsonSerialize();
                    AddConfigurationItem(mapKey, data, true, string.Empty);
                }
                else if ((value.GetType().IsPrimitive)
                         || (value is string)
                         || (value is DateTime)
                         || (value is TimeSpan)
                         || (value is decimal)
                         || (value is Guid)
                         || (value is DateTimeOffset)
                         || value is Enum)
                {
                    // Scalars use their default ToString, so a bool gives "True" and DateTime and
                    // decimal values follow the current culture.
                    data = value.ToString()!;

                    var securityCriticalAttribute = pi.GetCustomAttribute<SecurityCriticalAttribute>();
                    // Empty or whitespace values are stored as they are, without encryption.
                    if (securityCriticalAttribute is not null && !string.IsNullOrWhiteSpace(data))
                    {
                        if (!StaticContext.EncryptionManager.IsReady)
                        {
                            // The unencrypted text is kept in Value with IsValid false, and
                            // continue skips the normal valid item.
                            AddConfigurationItem(mapKey, data, false, "Encryption manager is not ready! Unable to encrypt the security critical value!");
                            continue;
                        }

                        data = StaticContext.EncryptionManager.EncryptData(data);
                    }

                    AddConfigurationItem(mapKey, data, true, string.Empty);
                }
                else if (value.GetType().IsArray)
                {
                    // Each element goes through ToString rather than recursion; null elements
                    // become empty segments, so { "a", null, "b" } gives "a;;b".
                    var arrayValues = ((Array)value).Cast<object>().Select(input => input?.ToString()).ToArray();
                    data = string.Join(';', arrayValues);

                    AddConfigurationItem(mapKey, data, true, string.Empty);
                }
                else
                {
                    // Any other object recurses one level deeper, using its property key as the
                    // new prefix.
                    DumpObjectTreeLocal(value, currentLevel + 1, keyPrefix + ":" + pi.Name);
                }
            }
        }

        // The root segment is customRootKey or the runtime type's short name, and counting starts
        // at level 1.
        DumpObjectTreeLocal(source, 1, customRootKey ?? source.GetType()
                                                              .Name);

        return dumpOutput;
    }

    #endregion
}
