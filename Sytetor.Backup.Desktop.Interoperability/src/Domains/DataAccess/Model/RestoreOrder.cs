/*
 * A database restore order. It stores the database name, server address and credentials, start and
 * end dates, status, type, description, and download, database and overall progress as persisted
 * integers. Per-state database counts are run-time only, and the order owns a collection of
 * restore order items.
 */
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Base;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models;
using System.ComponentModel.DataAnnotations.Schema;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model
{
    public class RestoreOrder : BaseEntity<long>
    {
        [Column(Order = 1)]
        public string DatabaseName { get; set; }

        [Column(Order = 3)]
        public string ServerAddress { get; set; }

        [Column(Order = 4)]
        public string UserName { get; set; }

        [Column(Order = 5)]
        public string Password { get; set; }

        [Column(Order = 6)]
        public DateTime StartDate { get; set; }

        /// <summary>
        /// Nullable, so an order still in progress can carry no end date.
        /// </summary>
        [Column(Order = 7)]
        public DateTime? EndDate { get; set; }

        [Column(Order = 8)]
        public RestoreOrderStatus Status { get; set; }

        [Column(Order = 9)]
        public UsnRestoreOrderType Type { get; set; }

        [Column(Order = 10)]
        public string Description { get; set; }

        /// <summary>
        /// DownloadProgress, DatabaseProgress and OverallProgress are stored as whole numbers, so
        /// any fraction is lost when they are saved.
        /// </summary>
        [Column(Order = 11)]
        public int DownloadProgress{ get; set; }

        [Column(Order = 12)]
        public int DatabaseProgress { get; set; }
        
        [Column(Order = 13)]
        public int OverallProgress { get; set; }

        /// <summary>
        /// The database counts are NotMapped. After a reload they are zero until code fills them,
        /// for example from RestoreOrderItems.
        /// </summary>
        [NotMapped]
        public int TotalDbCount { get; set; }

        [NotMapped]
        public int WaitingDbCount { get; set; }

        [NotMapped]
        public int InProgressDbCount { get; set; }

        [NotMapped]
        public int SuccessDbCount { get; set; }

        [NotMapped]
        public int FailDbCount { get; set; }

        /// <summary>
        /// Virtual, so EF Core can load the items lazily when lazy-loading proxies are in use.
        /// </summary>
        public virtual ICollection<RestoreOrderItem> RestoreOrderItems { get; set; }
    }
}
