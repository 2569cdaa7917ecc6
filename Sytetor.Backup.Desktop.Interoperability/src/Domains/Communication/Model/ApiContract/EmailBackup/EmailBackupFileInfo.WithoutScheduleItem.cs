/*
 * Names an email backup file with its path and two lengths, Length and RealLength.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.EmailBackup;

public class EmailBackupFileInfo
{
    public string Name { get; set; }
    public long Length { get; set; }
    public long RealLength { get; set; }
    public string Path { get; set; }
}
