/*
 * Version update that also carries a chain id and a native version number.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.UsnFile
{
    public class UsnVersionUpdateWithChainApiContract : UsnVersionUpdateApiContract
    {
        public string ChainId { get; set; }
        public int NativeVersionNumber { get; set; }
    }
}
