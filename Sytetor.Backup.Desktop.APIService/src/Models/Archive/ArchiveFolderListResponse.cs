/*
 * One archived folder entry: its id, folder path, archive date and a PanelLink string.
 */
using System;

namespace Sytetor.Backup.Desktop.APIService.Models.Archive
{
    public class ArchiveFolderListResponse
    {
        public long Id { set; get; }
        public string FolderPath { set; get; }
        public DateTime ArchiveDate { set; get; }
        public string PanelLink { get; set; }
    }
}
