/*
 * Two kinds of statistics generation: Automatic (0) and Manual (1).
 */
namespace Sytetor.Backup.Desktop.Interoperability.Base.Audit
{

    public enum StatisticsGenerationType
    {
        Automatic,
        Manual
    }
}
