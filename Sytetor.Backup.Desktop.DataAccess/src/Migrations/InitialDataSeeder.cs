/*
 * Defines Lookup rows that mirror three enumerations, each in its own group: 0 for
 * DatabaseServerType, 1 for TaskType and 2 for DatabaseBackupStatus. The instance method declares
 * them as model seed data through HasData with explicit sequential Ids. The static method writes
 * only the missing ones straight into a DefaultDbContext. Both store the enum's integer value as
 * the row's Value and its member name as EnumerationKey, so a row is identified by its GroupId and
 * Value.
 */
using Microsoft.EntityFrameworkCore;
using Sytetor.Backup.Desktop.DataAccess.DatabaseContext;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.TaskScheduling.Models;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using System.Diagnostics.CodeAnalysis;

namespace Sytetor.Backup.Desktop.DataAccess.Migrations;

[ExcludeFromCodeCoverage]
public class InitialDataSeeder
{
    /// <summary>
    /// Ids run on across groups rather than restarting, because HasData needs a distinct key for
    /// every seeded row; the method always returns true.
    /// </summary>
    public bool SeedLookup(ModelBuilder modelBuilder)
    {
        //groupId : 0
        var databaseServerTypeCounter = 0;
        DatabaseServerType.Unknown.GetAll().ToList().ForEach(enumItem =>
        {
            modelBuilder.Entity<Lookup>().HasData(new Lookup
            {
                Id = ++databaseServerTypeCounter,
                Name = $"{nameof(DatabaseServerType)} {enumItem} Lookup",
                DataType = "String",
                Value = ((int)enumItem).ToString(),
                GroupId = 0,
                EnumerationKey = enumItem.ToString(),
            }
            );
        });

        //groupId : 1
        var taskTypeCounter = databaseServerTypeCounter;
        // Starts from the last Id used by group 0, so with three server types the task types would
        // take Ids 4, 5 and onward.
        TaskType.DatabaseBackupTask.GetAll().ToList().ForEach(enumItem =>
        {
            modelBuilder.Entity<Lookup>().HasData(new Lookup
            {
                Id = ++taskTypeCounter,
                Name = $"{nameof(TaskType)} {enumItem} Lookup",
                DataType = "String",
                Value = ((int)enumItem).ToString(),
                GroupId = 1,
                EnumerationKey = enumItem.ToString(),
            }
            );
        });

        //groupId : 2
        var taskStatusCounter = taskTypeCounter;
        DatabaseBackupStatus.Active.GetAll().ToList().ForEach(enumItem =>
        {
            modelBuilder.Entity<Lookup>().HasData(new Lookup
            {
                Id = ++taskStatusCounter,
                Name = $"{nameof(TaskStatus)} {enumItem} Lookup",
                DataType = "String",
                Value = ((int)enumItem).ToString(),
                GroupId = 2,
                EnumerationKey = enumItem.ToString(),
            }
            );
        });

        return true;
    }
    /// <summary>
    /// Adds only the rows not already stored, so running it again after a successful save adds
    /// nothing; Ids are left unset here, unlike the HasData seed.
    /// </summary>
    public static async Task<bool> SeedLookup(DefaultDbContext defaultDbContext)
    {

        var dbSet = defaultDbContext.Set<Lookup>();
        // Loads every existing Lookup once; all three filters below check against this snapshot,
        // not against rows added earlier in this call.
        var existingLookups = dbSet.AsEnumerable().ToList();
        await dbSet.AddRangeAsync(

            //groupId : 0
            DatabaseServerType.Unknown.GetAll().Where(enumItem =>
            {
                // A row counts as present when its GroupId matches and its Value parses to the
                // enum's integer; a stored Value that is not an integer makes int.Parse throw and
                // stops the whole seed.
                return !existingLookups.Any(lookup => int.Parse(lookup.Value) == (int)enumItem &&
                                                      lookup.GroupId == 0);
            }).Select(enumItem => new Lookup()
            {
                Name = $"{nameof(DatabaseServerType)} {enumItem} Lookup",
                DataType = "String",
                Value = ((int)enumItem).ToString(),
                GroupId = 0,
                EnumerationKey = enumItem.ToString(),
            })

            );

        await dbSet.AddRangeAsync(

            //groupId : 1
            TaskType.DatabaseBackupTask.GetAll().Where(enumItem =>
            {
                return !existingLookups.Any(lookup => int.Parse(lookup.Value) == (int)enumItem &&
                                                      lookup.GroupId == 1);
            }).Select(enumItem => new Lookup()
            {
                Name = $"{nameof(TaskType)} {enumItem} Lookup",
                DataType = "String",
                Value = ((int)enumItem).ToString(),
                GroupId = 1,
                EnumerationKey = enumItem.ToString(),
            })

            );

        await dbSet.AddRangeAsync(

            //groupId : 2
            DatabaseBackupStatus.Active.GetAll().Where(enumItem =>
            {
                return !existingLookups.Any(lookup => int.Parse(lookup.Value) == (int)enumItem &&
                                                      lookup.GroupId == 2);
            }).Select(enumItem => new Lookup()
            {
                Name = $"{nameof(TaskStatus)} {enumItem} Lookup",
                DataType = "String",
                Value = ((int)enumItem).ToString(),
                GroupId = 2,
                EnumerationKey = enumItem.ToString(),
            })

            );

        // AddRangeAsync only tracks the new rows; none of them reach the database until this call
        // saves them.
        await defaultDbContext.SaveChangesAsync();

        return true;
    }
}
