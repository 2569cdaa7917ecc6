/*
 * Newtonsoft.Json's StringEnumConverter reads and writes bucket states as the lowercase EnumMember
 * strings, such as "active", and not as numbers.
 */
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model;

[JsonConverter(typeof(StringEnumConverter))]
public enum BucketStatus
{
  [EnumMember(Value = "active")]
  Active,
  [EnumMember(Value = "passive")]
  Passive,
  [EnumMember(Value = "expired")]
  Expired
}
