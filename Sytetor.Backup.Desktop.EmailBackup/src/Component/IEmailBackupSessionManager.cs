using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Domains.EmailBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.CloudOperations;
using File = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File;

namespace Sytetor.Backup.Desktop.EmailBackup.Component
{
    /// <summary>
    /// One e-mail backup run against the cloud's PST schedule: started with the files to back up,
    /// each file's schedule item updated from its upload result, and ended with the shadow copies.
    /// </summary>
    public interface IEmailBackupSessionManager : IComponent<IEmailBackupContext>
    {
        Task StartSessionAsync(IEnumerable<FileTransferItem> emailFilesToBackup);

        Task EndSessionAsync();

        void ReleaseVssSessions();

        Task UpdatePstScheduleItemAsync(File file, bool isSucceded, Exception exception);
    }
}
