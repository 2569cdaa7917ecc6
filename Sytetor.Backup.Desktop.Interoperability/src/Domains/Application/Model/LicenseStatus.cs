/*
 * Newtonsoft.Json serializes license states as each member's EnumMember string, so WaitForRenewal
 * becomes "wait_for_renewal". Renaming a member keeps that JSON text, but changing an EnumMember
 * value changes what is written and read.
 */
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model;

[JsonConverter(typeof(StringEnumConverter))]
public enum LicenseStatus
{
  [EnumMember(Value = "active")]
  Active,
  [EnumMember(Value = "passive")]
  Passive,
  [EnumMember(Value = "assigned")]
  Assigned,
  [EnumMember(Value = "expired")]
  Expired,
  [EnumMember(Value = "wait_for_renewal")]
  WaitForRenewal,
  [EnumMember(Value = "wait_for_merge")]
  WaitForMerge
}
