/*
 * Chooses whether a transfer request tracks each file, one, or none.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.CloudOperations
{
    public enum TrackingBehaviour
    {
        TrackEach,
        TrackOne,
        NoTracking
    }
}
