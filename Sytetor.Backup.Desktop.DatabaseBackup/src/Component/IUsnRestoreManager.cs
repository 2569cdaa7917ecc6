/*
 * Declares the USN restore component. Restore accepts a USN restore order and returns a bool. The
 * other members are synchronous queries reporting whether a restore is running and which order and
 * order item are current.
 */
using FirebirdSql.Data.FirebirdClient;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models.USN;
using MongoDB.Driver;
using System.IO.Compression;
using MySql.Data.MySqlClient;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Context;
using Npgsql;
using Microsoft.Data.SqlClient;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;

using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Components;

namespace Sytetor.Backup.Desktop.DatabaseBackup.Component;

public interface IUsnRestoreManager : IComponent<IDatabaseBackupContext>
{
    Task<bool> Restore(UsnRestoreOrder usnRestoreOrder);
 
    RestoreOrder GetInProgressRestoreOrder();
 
    RestoreOrderItem GetInProgressRestoreOrderItem();
 
    /// <summary>
    /// Cheap check to make before reading the in-progress order or item.
    /// </summary>
    bool IsRestoreInProgress();
}
