/*
 * A single feature setting as a string key and string value.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.Policy
{
    public class FeaturesInfo
    {
        public string Key { get; set; }
        public string Value { get; set; }
    }
}
