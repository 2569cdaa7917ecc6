/*
 * Reads and writes JSON, and flattens objects into configuration keys joined by colons. Whole
 * objects go through Newtonsoft with the shared configuration settings. The Utf8JsonReader helpers
 * read single tokens leniently, so numbers and booleans written as strings also parse. The key
 * builders turn a member-access lambda into a path such as Root:Outer:Inner.
 * SerializeAsConfiguration walks an object's public properties recursively and emits one
 * ConfigurationItem per leaf value. Property attributes can skip a value or store it as JSON, and
 * a security-critical marker sends the value through the static encryption manager first.
 */
using System.Collections;
using System.Globalization;
using System.Linq.Expressions;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Sytetor.Backup.Desktop.Interoperability.Base.Configuration;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Tools;
using Sytetor.Backup.Desktop.Interoperability.Domains.Security.Attribute;

namespace Sytetor.Backup.Desktop.Interoperability.Extensions
{
    // -----------------------------------------------------------------------------------------
    // Serialization Extensions

    public static class SerializationExtensions
    {
        // -----------------------------------------------------------------------------------------
        // methods

        #region JSON

        /// <summary>
        /// Serializes the subject as json.
        /// </summary>
        /// <param name="subject">The subject.</param>
        /// <param name="formatting">The json formatting.</param>
        /// <returns>The json string.</returns>
        public static string JsonSerialize(this object subject, Formatting formatting = Formatting.None)
        {
            // is null check must be tied to the outer caller - to fail the operation as a whole if subject is null.
            return JsonConvert.SerializeObject(subject, formatting, JsonSerializerSettingsForConfiguration);
        }

        /// <summary>
        /// Deserializes the json string.
        /// </summary>
        /// <typeparam name="TTarget">The type of the target.</typeparam>
        /// <param name="jsonString">The json string.</param>
        public static TTarget? JsonDeserialize<TTarget>(this string jsonString)
        {
            // if required data is not populated, no need to run json deserialization.
            if (string.IsNullOrWhiteSpace(jsonString))
            {
                // if the expected type is array, initialize an empty array.
                var targetType = typeof(TTarget);

                // An empty or whitespace input never reaches Newtonsoft, so callers get a usable
                // value instead of null for arrays and value types. For example, int[] gives a
                // zero-length int array.
                if (targetType.IsArray)
                {
                    // create an empty array for return.
                    return (TTarget?)(object?)Array.CreateInstance(targetType.GetElementType() ?? typeof(object), 0);
                }
                else if (targetType.IsValueType)
                {
                    // A value type gets its default instance, so int gives 0. A Nullable such as
                    // int? boxes to null and so still comes back as null.
                    return (TTarget?)Activator.CreateInstance(typeof(TTarget));
                }

                // Reference types other than arrays come back as null on empty input.
                return default(TTarget);
            }

            // Uses the same settings as JsonSerialize, so dates written as "yyyy-MM-dd HH:mm:ss"
            // read back under the invariant culture.
            return JsonConvert.DeserializeObject<TTarget>(jsonString, JsonSerializerSettingsForConfiguration);
        }

        // Helpers

        public static JsonSerializerOptions JsonSerializerOptions { get; } = new JsonSerializerOptions()
        {
            MaxDepth = 3,
            PropertyNameCaseInsensitive = true,
            Converters =
            {
                new JsonStringTimespanConverter(),
                new JsonStringBooleanConverter(),
                new JsonStringNumberConverter(),
                new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, true),
            }
        };

        /// <summary>
        /// The indented variant of the configuration settings, with the same date format, null
        /// skipping and invariant culture.
        /// </summary>
        public static JsonSerializerSettings JsonSerializerSettings { get; } = new JsonSerializerSettings()
        {
            Formatting = Newtonsoft.Json.Formatting.Indented,
            DateFormatString = "yyyy-MM-dd HH:mm:ss",
            NullValueHandling = NullValueHandling.Ignore,
            Culture = System.Globalization.CultureInfo.InvariantCulture
        };

        /// <summary>
        /// Sets no Formatting, so the formatting argument passed to JsonSerialize decides
        /// indentation.
        /// </summary>
        public static JsonSerializerSettings JsonSerializerSettingsForConfiguration { get; } = new JsonSerializerSettings()
        {
            DateFormatString = "yyyy-MM-dd HH:mm:ss",
            NullValueHandling = NullValueHandling.Ignore,
            Culture = System.Globalization.CultureInfo.InvariantCulture
        };

        /// <summary>
        /// Returns false only when the token is neither Number nor String, or when the target type
        /// is not one of the numeric TypeCodes listed. A value that fails to read still returns
        /// true with zero.
        /// </summary>
        public static bool TryGetNumber(this ref Utf8JsonReader reader, Type numberTypeToConvert, out object? resultValue)
        {
            // Number types:
            // https://learn.microsoft.com/en-us/dotnet/api/system.text.json.utf8jsonreader?view=net-8.0
            if (reader.TokenType == JsonTokenType.Number)
            {
                // Each arm boxes the value as the requested CLR type, so callers can cast the
                // object straight to that type.
                resultValue = Type.GetTypeCode(numberTypeToConvert) switch
                {
                    TypeCode.Byte => reader.TryGetByte(out var valueByte) ? valueByte : (byte)0x00,
                    TypeCode.SByte => reader.TryGetSByte(out var valueSByte) ? valueSByte : (sbyte)0x00,
                    TypeCode.UInt16 => reader.TryGetUInt16(out var valueUInt16) ? valueUInt16 : (ushort)0x00,
                    TypeCode.UInt32 => (uint)(reader.TryGetUInt32(out var valueUInt32) ? valueUInt32 : 0x00),
                    TypeCode.UInt64 => (ulong)(reader.TryGetUInt64(out var valueUInt64) ? (long)valueUInt64 : 0x00),
                    TypeCode.Int16 => reader.TryGetInt16(out var valueInt16) ? valueInt16 : (short)0x00,
                    TypeCode.Int32 => reader.TryGetInt32(out var valueInt32) ? valueInt32 : 0x00,
                    TypeCode.Int64 => reader.TryGetInt64(out var valueInt64) ? valueInt64 : 0x00,
                    TypeCode.Decimal => reader.TryGetDecimal(out var valueDecimal) ? valueDecimal : decimal.Zero,
                    TypeCode.Double => reader.TryGetDouble(out var valueDouble) ? valueDouble : 0.0,
                    TypeCode.Single => reader.TryGetSingle(out var valueSingle) ? valueSingle : 0,

                    _ => null
                };
            }
            else if (reader.TokenType == JsonTokenType.String)
            {
                // Parsing uses the invariant culture, matching the JSON settings, so "1.5" reads
                // the same on every machine.
                var valueString = reader.GetString();
                // For example, the string "abc" read as Int32 gives 0 and the method returns true.
                // "1,234.5" read as Double gives 1234.5, because thousands separators are allowed.
                resultValue = Type.GetTypeCode(numberTypeToConvert) switch
                {
                    TypeCode.Byte => byte.TryParse(valueString, NumberStyles.Integer, CultureInfo.InvariantCulture, out var valueByte) ? valueByte : (byte)0x00,
                    TypeCode.SByte => sbyte.TryParse(valueString, NumberStyles.Integer, CultureInfo.InvariantCulture, out var valueSByte) ? valueSByte : (sbyte)0x00,
                    TypeCode.UInt16 => ushort.TryParse(valueString, NumberStyles.Integer, CultureInfo.InvariantCulture, out var valueUInt16) ? valueUInt16 : (ushort)0x00,
                    TypeCode.UInt32 => (uint)(uint.TryParse(valueString, NumberStyles.Integer, CultureInfo.InvariantCulture, out var valueUInt32) ? valueUInt32 : 0x00),
                    TypeCode.UInt64 => (ulong)(ulong.TryParse(valueString, NumberStyles.Integer, CultureInfo.InvariantCulture, out var valueUInt64) ? (long)valueUInt64 : 0x00),
                    TypeCode.Int16 => short.TryParse(valueString, NumberStyles.Integer, CultureInfo.InvariantCulture, out var valueInt16) ? valueInt16 : (short)0x00,
                    TypeCode.Int32 => int.TryParse(valueString, NumberStyles.Integer, CultureInfo.InvariantCulture, out var valueInt32) ? valueInt32 : 0x00,
                    TypeCode.Int64 => long.TryParse(valueString, NumberStyles.Integer, CultureInfo.InvariantCulture, out var valueInt64) ? valueInt64 : 0x00,
                    TypeCode.Decimal => decimal.TryParse(valueString, NumberStyles.Number, CultureInfo.InvariantCulture, out var valueDecimal) ? valueDecimal : decimal.Zero,
                    TypeCode.Double => double.TryParse(valueString, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var valueDouble) ? valueDouble : 0.0,
                    TypeCode.Single => float.TryParse(valueString, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var valueSingle) ? valueSingle : 0,

                    _ => null
                };
            }
            else
            {
                // Tokens such as True, StartObject or Null give no number.
                resultValue = null;
            }

            // Success depends only on whether a boxed value was produced, not on whether the
            // underlying read or parse succeeded.
            return resultValue != null;
        }

        public static bool TryGetString(this ref Utf8JsonReader reader, out string? value)
        {
            try
            {
                // GetString only accepts String, PropertyName and Null tokens and throws for the
                // rest. Those throws, and the throw for unknown tokens, fall into the catch and
                // give false. An integral Number such as 42 becomes "42" through the Int64 path.
                value = reader.TokenType switch
                {
                    JsonTokenType.None => null,
                    JsonTokenType.StartObject => reader.GetString(),
                    JsonTokenType.EndObject => reader.GetString(),
                    JsonTokenType.StartArray => reader.GetString(),
                    JsonTokenType.EndArray => reader.GetString(),
                    JsonTokenType.PropertyName => reader.GetString(),
                    JsonTokenType.Comment => reader.GetString(),
                    JsonTokenType.String => reader.GetString(),
                    JsonTokenType.Number => reader.TryGetNumber(typeof(long), out var valueNumeric) ? valueNumeric.ToString() : null,
                    JsonTokenType.True => "true",
                    JsonTokenType.False => "false",
                    JsonTokenType.Null => null,
                    _ => throw new ArgumentOutOfRangeException(),
                };
            }
            catch (Exception)
            {
                // Any exception is turned into a plain false result, so the caller never sees it.
                value = null;
            }

            return value != null;
        }

        /// <summary>
        /// Accepts JSON literals and strings. Null and empty strings give false.
        /// </summary>
        public static bool TryGetBoolean(this ref Utf8JsonReader reader)
        {
            if (reader.TokenType == JsonTokenType.True)
            {
                return true;
            }
            else if (reader.TokenType == JsonTokenType.False)
            {
                return false;
            }

            // Trimming and lower-casing make " TRUE " compare equal to "true".
            var valueString = reader.GetString()?.Trim().ToLowerInvariant();
            // "1" and "true" give true. Any other string, such as "yes" or "0", fails
            // bool.TryParse or parses as false, so it gives false.
            return !string.IsNullOrWhiteSpace(valueString) && new[] { "1", "true" }.Contains(valueString) || bool.TryParse(valueString, out var value) && value;
        }

        #endregion

        // Serialization
        private static string GenerateConfigurationItemKeyForType(Type type) => $"[{type.FullName?.ToUpper()}]"; // make upper-case for case-insensitiveness
        /// <summary>
        /// For x =&gt; x.Outer.Inner on a source of type Options the result is
        /// "Options:Outer:Inner". A customRootKey of "NONE" drops the root and gives "Outer:Inner".
        /// </summary>
        public static string GetSerializationKey<TSource, TProperty>(this TSource source, Expression<Func<TSource, TProperty>> expression, string? customRootKey = null)
        {
            // A lambda that boxes or casts a value member, such as x => (object)x.Count, wraps the
            // member in a Convert node. Unwrapping it lets the walk still find the member chain.
            var body = expression.Body.NodeType switch
            {
                ExpressionType.Convert => ((expression.Body as UnaryExpression)?.Operand as MemberExpression),
                ExpressionType.ConvertChecked => ((expression.Body as UnaryExpression)?.Operand as MemberExpression),
                _ => expression.Body as MemberExpression
            };

            var pathSegments = new List<string>();
            // The walk runs from the innermost member outward and stops at the lambda parameter,
            // because that is not a MemberExpression.
            while (body != null)
            {
                pathSegments.Add(body.Member.Name);
                body = body.Expression as MemberExpression;
            }

            // "NONE" is a sentinel that leaves out the root segment. Null falls back to the source
            // type's name.
            if (customRootKey != "NONE")
                pathSegments.Add(customRootKey ?? typeof(TSource).Name);
            // Segments were gathered leaf-first, so reversing them puts the root first.
            pathSegments.Reverse();
            return string.Join(':', pathSegments);
        }
        /// <summary>
        /// Builds the same key as GetSerializationKey, except that the root segment is always
        /// added. It pairs that key with the member's current value formatted as text.
        /// </summary>
        public static KeyValuePair<string, string> GenerateConfigurationItem<TSource, TProperty>(this TSource source, Expression<Func<TSource, TProperty>> expression, string? customRootKey = null, string? customValue = null)
        {
            var body = expression.Body.NodeType switch
            {
                ExpressionType.Convert => ((expression.Body as UnaryExpression)?.Operand as MemberExpression),
                ExpressionType.ConvertChecked => ((expression.Body as UnaryExpression)?.Operand as MemberExpression),
                _ => expression.Body as MemberExpression
            };

            var pathSegments = new List<string>();
            while (body != null)
            {
                pathSegments.Add(body.Member.Name);
                body = body.Expression as MemberExpression;
            }

            pathSegments.Add(customRootKey ?? typeof(TSource).Name);

            // Compiles the lambda and runs it against source on each call, so a member chain that
            // passes through a null reference throws here.
            var value = expression.Compile()(source);
            // A customValue wins over the evaluated value. Arrays are joined with ';', so new[] {
            // "a", "b" } becomes "a;b". Other values use ToString.
            var valueString = customValue ?? value switch
            {
                // string
                string stringValue => stringValue,

                // collection
                string[] stringArrayValue => string.Join(';', stringArrayValue),
                Array arrayValue => string.Join(';', arrayValue.Cast<object>()),

                // other values
                _ => value?.ToString(),
            };

            pathSegments.Reverse();
            return new KeyValuePair<string, string>(string.Join(':', pathSegments), valueString);
        }
        /// <summary>
        /// Returns null for a null source and otherwise a list, which may be empty. A
        /// serializationDepth of 0 means no depth limit.
        /// </summary>
        public static IEnumerable<ConfigurationItem>? SerializeAsConfiguration(this object source, int serializationDepth = 0, string? customRootKey = null, ILogger? logger = null)
        {
            if (source == null)
                return null;

            // collect items
            var dumpOutput = new List<ConfigurationItem>();

            // -----------------------------------------------------------------------------------------
            // local functions

            // local add
            void AddConfigurationItem(string key, string? value, bool isValid, string description)
            {
                // Captures dumpOutput, so every recursive call adds to the single list that is
                // returned.
                dumpOutput.Add(new ConfigurationItem
                {
                    Key = key,
                    Value = value,
                    IsValid = isValid,
                    Description = description,
                });
            }

            // local json dump
            void DumpObjectTreeLocal(object? innerSource, int currentLevel, string keyPrefix)
            {
                // Levels start at 1 for the root. With serializationDepth 2, the root's and its
                // children's leaf properties are written, and objects at level 3 add nothing.
                if (innerSource == null || (serializationDepth > 0 && currentLevel > serializationDepth))
                    return;

                // Indexed properties are skipped, because GetValue is called without an index.
                var propertyInfo = innerSource.GetType().GetProperties(
                    BindingFlags.Instance | BindingFlags.Static
                    | BindingFlags.Public | BindingFlags.FlattenHierarchy);

                // serialize property values
                foreach (var property in propertyInfo)
                {
                    // Indexers such as this[int] would need arguments for GetValue, so they are
                    // left out.
                    if (property.GetIndexParameters().Length > 0)
                        continue;

                    // generate key
                    var key = $"{keyPrefix}:{property.Name}";
                    // Stays empty for null values, so a null property is still written with an
                    // empty value.
                    var formattedValue = string.Empty;

                    // get value
                    var value = property.GetValue(property.GetGetMethod()!.IsStatic ? null : innerSource);

                    // get attributes
                    var attribute = property.GetCustomAttribute<SerializationInstructionsAttribute>();

                    // NoSerialization
                    if (attribute == null || attribute.SerializeAs != SerializationType.NoSerialize)
                    {
                        // null-default
                        if (value == null)
                        {
                            // Null values are recorded as valid entries with an empty value rather
                            // than being left out.
                            AddConfigurationItem(key, formattedValue, true, string.Empty);
                            continue;
                        }

                        // Json
                        if (attribute != null && attribute.SerializeAs == SerializationType.Json)
                        {
                            // A property marked for JSON is written as one Newtonsoft string and
                            // its members are not walked.
                            formattedValue = value.JsonSerialize();
                            AddConfigurationItem(key, formattedValue, true, string.Empty);
                            continue;
                        }

                        // IsPrimitive, String || Enum
                        if (value.GetType().IsPrimitive || value is string || value is DateTime || value is TimeSpan || value is Enum || value is decimal || value is Guid)
                        {
                            // Leaf types are written with ToString, and the walk goes no deeper.
                            formattedValue = value.ToString();

                            // SecurityCriticalAttribute
                            var attributeSecurityCritical = property.GetCustomAttribute<SecurityCriticalAttribute>();
                            // Only non-blank values are encrypted, so an empty secret is stored as
                            // it is.
                            if (attributeSecurityCritical != null && !string.IsNullOrWhiteSpace(formattedValue))
                            {
                                // The encryption manager is process-wide static state and must be
                                // ready before a security-critical value can be written.
                                if (!StaticContext.EncryptionManager.IsReady)
                                {
                                    // When encryption is not ready, the value is kept unencrypted
                                    // but flagged invalid with a reason, so callers can tell it
                                    // apart.
                                    AddConfigurationItem(key, formattedValue, false,
                                        $"Encryption manager is not ready! Unable to encrypt the security critical value!");

                                    continue;
                                }

                                // The stored value is the encrypted text, not the original.
                                formattedValue = StaticContext.EncryptionManager.EncryptData(formattedValue);
                            }

                            AddConfigurationItem(key, formattedValue, true, string.Empty);
                            continue;
                        }

                        // IsArray
                        if (value.GetType().IsArray)
                        {
                            // Array elements are joined with ';' using ToString, so { 1, 2, 3 }
                            // becomes "1;2;3".
                            formattedValue = string.Join(';', (value as Array)!.Cast<object>().Select(p => p.ToString()));
                            // Arrays stop the walk here, and their elements are never walked as
                            // objects.
                            AddConfigurationItem(key, formattedValue, true, string.Empty);
                            // Any other value, including collections that are not arrays, is
                            // walked by its public properties one level deeper.
                            continue;
                        }

                        // drill-down
                        DumpObjectTreeLocal(value, currentLevel + 1, $"{keyPrefix}:{property.Name}");
                    }
                }
            }

            // -----------------------------------------------------------------------------------------

            // starter
            DumpObjectTreeLocal(source, 1, customRootKey ?? source.GetType().Name);

            // -------------------------

            // return
            return dumpOutput;
        }
    }
}
