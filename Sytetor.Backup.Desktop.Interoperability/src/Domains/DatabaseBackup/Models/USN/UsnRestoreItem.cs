/*
 * One file to restore: file id and optional version, overwrite and path choice flags, an MDF path
 * and a folder path; two unmapped properties hold download operations and a MetaPath.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.File;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models.USN;

public class UsnRestoreItem
{
    public long FileId { get; set; }
    public bool Overwrite { get; set; }
    public bool UseOriginalPath { get; set; }
    public bool UseActualPath { get; set; }
    public string MdfPath { get; set; }
    public int? Version { get; set; }
    public string FolderPath { get; set; }

    /// <summary>
    /// [NotMapped] leaves these two properties out of the database mapping.
    /// </summary>
    [NotMapped] public IEnumerable<UsnFileDownloadOperation> Operation { get; set; }
    [NotMapped] public string MetaPath { get; set; }


    public string GetLdfPath()
    {
        // A null or empty MdfPath yields null rather than a path.
        if (string.IsNullOrEmpty(MdfPath))
            return null;

        // Replaces every case-sensitive ".mdf" occurrence: "data/Sales.mdf" becomes
        // "data/Sales_log.ldf", while "data/Sales.MDF" comes back unchanged.
        return MdfPath.Replace(".mdf", "_log.ldf");
    }
}
