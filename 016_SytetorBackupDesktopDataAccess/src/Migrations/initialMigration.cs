using Microsoft.EntityFrameworkCore.Migrations;

namespace Sytetor.Backup.Desktop.DataAccess.Migrations
{
    /// <summary>
    /// initial Migration.
    /// </summary>
    public partial class initialMigration : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Drop order matters if foreign keys are enforced: a table must be dropped before any
            // table it references. New tables belong above the tables they point to.
            migrationBuilder.DropTable(
                name: "Configuration");

            migrationBuilder.DropTable(
                name: "DbBackupHistory");

            migrationBuilder.DropTable(
                name: "Installation");

            migrationBuilder.DropTable(
                name: "PartInfo");

            migrationBuilder.DropTable(
                name: "RestoreData");

            migrationBuilder.DropTable(
                name: "TaskParameter");

            migrationBuilder.DropTable(
                name: "TempArchive");

            migrationBuilder.DropTable(
                name: "DatabaseBackupItem");

            migrationBuilder.DropTable(
                name: "UploadTasks");

            migrationBuilder.DropTable(
                name: "RestoreTasks");

            migrationBuilder.DropTable(
                name: "DatabaseBackupTask");

            migrationBuilder.DropTable(
                name: "File");

            // TaskBase is dropped only after UploadTasks, RestoreTasks and DatabaseBackupTask, so
            // keep it below them.
            migrationBuilder.DropTable(
                name: "TaskBase");

            migrationBuilder.DropTable(
                name: "Folder");

            migrationBuilder.DropTable(
                name: "Lookup");

            // TaskSchedule goes last. Moving it earlier could fail the rollback if task tables
            // still reference it.
            migrationBuilder.DropTable(
                name: "TaskSchedule");
        }
    }
}
