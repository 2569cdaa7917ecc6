/*
 * Describes one item of a restore order, stored as a row whose columns follow the Column Order
 * values that come after Id.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Base;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;

public class RestoreOrderItem : BaseEntity<long>
{
    /// <summary>
    /// By Entity Framework naming convention, RestoreOrderId is the foreign key for the
    /// RestoreOrder navigation below.
    /// </summary>
    [Column(Order = 1)]
    public long RestoreOrderId { get; set; }

    public RestoreOrder RestoreOrder { get; set; }

    [Column(Order = 2)]
    public long CloudFileId { get; set; }

    [Column(Order = 3)]
    public DateTime StartDate { get; set; }

    /// <summary>
    /// Unlike StartDate, EndDate is nullable, so a stored item may have no end time.
    /// </summary>
    [Column(Order = 4)]
    public DateTime? EndDate { get; set; }

    [Column(Order = 5)]
    public RestoreOrderStatus Status { get; set; }

    [Column(Order = 6)]
    public string FolderPath { get; set; }

    [Column(Order = 7)]
    public string MdfPath { get; set; }

    [Column(Order = 8)]
    public string LdfPath { get; set; }

    [Column(Order = 9)]
    public string Description { get; set; }

    [Column(Order = 10)]
    public int Progress { get; set; }

    /// <summary>
    /// NotMapped keeps DatabaseName and MetaPath out of the table, so they hold values only in
    /// memory and are empty again when the item is reloaded from the database.
    /// </summary>
    [NotMapped]
    public string DatabaseName { get; set; }

    [NotMapped]
    public string MetaPath { get; set; }
}
