/*
 * Direction of a measured transfer; None marks neither read nor write.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Base.Audit
{

    public enum DataTransferStatisticsType
    {
        None,
        Read,
        Write
    }

}
