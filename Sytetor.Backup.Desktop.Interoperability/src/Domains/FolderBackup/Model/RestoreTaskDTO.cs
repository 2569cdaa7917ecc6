/*
 * Transfer object describing a restore task: its id, date and completion flag, the options it was
 * started with, the root path, and progress counts.
 */
using System;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Model
{
	public class RestoreTaskDTO
	{
        public long Id
        {
			get;
			set;
		}

        public DateTime Date
        {
            get;
            set;
        }

        public bool IsCompleted
        {
			get;
			set;
		}

        public string Destination
        {
            get;
            set;
        }

        public bool Overwrite
        {
            get;
            set;
        }

        public bool IgnoreNewFiles
        {
            get;
            set;
        }

        public string RootPath
        {
            get;
            set;
        }

        /// <summary>
        /// ProcessedFileCount, SuccessCount and TotalFileCount are set independently; nothing here
        /// keeps them consistent with one another.
        /// </summary>
        public int ProcessedFileCount
        {
            get;
            set;
        }

        public int SuccessCount
        {
            get;
            set;
        }

        public int TotalFileCount
        {
            get;
            set;
        }
    }
}
