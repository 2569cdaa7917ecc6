/*
 * A generic lookup row that supplies names, values and enumeration keys grouped by GroupId. Other
 * entities point at it for status and type values.
 */
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Base;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model
{
    public class Lookup : BaseEntity<long>
    {
        public string Name { get; set; }
        public string Value { get; set; }
        public string DataType { get; set; }
        public int GroupId { get; set; }
        public string EnumerationKey { get; set; }

        /// <summary>
        /// Joins Id and EnumerationKey with a hyphen. For example, Id 5 and key "X" give "5-X".
        /// </summary>
        public override string ToString()
        {
            return $"{Id}-{EnumerationKey}";
        }
    }
}
