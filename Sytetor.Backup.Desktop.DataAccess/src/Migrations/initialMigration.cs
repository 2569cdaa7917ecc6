/*
 * Builds the app's complete SQLite schema on an empty database through Entity Framework Core, and
 * Down removes it again. Up creates 22 tables in an order where every table named as a foreign-key
 * principal already exists when a dependent table refers to it. It adds the indexes only after all
 * tables are in place. Down drops the same 22 tables in reverse dependency order. Deletes either
 * cascade to child rows or follow the default no-action rule, which, while SQLite enforces foreign
 * keys, refuses to delete a row that children still reference.
 */
using System;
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
            // A key/value table whose columns, apart from Id, are all nullable TEXT. DataType is
            // stored as text next to Value in each row. Key has no unique constraint, so the
            // schema alone allows the same key to appear twice.
            migrationBuilder.CreateTable(
                name: "Configuration",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    DataType = table.Column<string>(type: "TEXT", nullable: true),
                    Key = table.Column<string>(type: "TEXT", nullable: true),
                    Value = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    // Every table in the migration has a long INTEGER primary key marked
                    // Sqlite:Autoincrement. In SQLite such a column is the rowid, and
                    // AUTOINCREMENT makes each new id larger than any id issued before. For
                    // example, after deleting row 5 of 5, the next insert gets 6, not 5.
                    table.PrimaryKey("PK_Configuration", x => x.Id);
                });

            // ChangeDate is a DateTime stored as TEXT, which is EF Core's SQLite mapping, and
            // ChangeType is an integer code. FileId has no foreign key, so the database never
            // checks it against File. Deleting a file leaves its history rows in place.
            migrationBuilder.CreateTable(
                name: "FileHistory",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ChangeDate = table.Column<DateTime>(type: "TEXT", nullable: false),
                    ChangeType = table.Column<int>(type: "INTEGER", nullable: false),
                    FileId = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // Lookups by FileId and by ChangeDate rely on the two indexes created near the
                    // end of Up, not on any constraint here.
                    table.PrimaryKey("PK_FileHistory", x => x.Id);
                });

            // ParentId is nullable, and a null marks a root folder. The four status columns are
            // non-null integers. The three Is... flags are booleans stored as INTEGER 0 or 1.
            // CloudId, MonitoredFolderId and every timestamp except CreatedAt may be null.
            migrationBuilder.CreateTable(
                name: "Folder",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Type = table.Column<int>(type: "INTEGER", nullable: false),
                    Path = table.Column<string>(type: "TEXT", nullable: true),
                    Name = table.Column<string>(type: "TEXT", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    ModifiedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    DeletedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    SynchedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    CloudId = table.Column<long>(type: "INTEGER", nullable: true),
                    ParentId = table.Column<long>(type: "INTEGER", nullable: true),
                    MonitoredFolderId = table.Column<long>(type: "INTEGER", nullable: true),
                    ManagedType = table.Column<int>(type: "INTEGER", nullable: false),
                    MonitoringStatus = table.Column<int>(type: "INTEGER", nullable: false),
                    PersistencyStatus = table.Column<int>(type: "INTEGER", nullable: false),
                    SynchronizationStatus = table.Column<int>(type: "INTEGER", nullable: false),
                    IsPolicyFolder = table.Column<bool>(type: "INTEGER", nullable: false),
                    IsKnownFolder = table.Column<bool>(type: "INTEGER", nullable: false),
                    IsServiceFolder = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // Folder is the principal for File.ParentId, ReinstallTasks.FolderId and the
                    // four monitored-folder columns of KnownUserProfile. That is why Up creates it
                    // before those tables and Down drops it after them.
                    table.PrimaryKey("PK_Folder", x => x.Id);
                    // This self-reference has no onDelete, so the no-action default applies. A
                    // folder that still has child folders, or files through
                    // FK_File_Folder_ParentId, cannot be deleted until those rows are removed or
                    // given another parent. MonitoredFolderId has no foreign key at all, only an
                    // index.
                    table.ForeignKey(
                        name: "FK_Folder_Folder_ParentId",
                        column: x => x.ParentId,
                        principalTable: "Folder",
                        principalColumn: "Id");
                });

            // A standalone table with no foreign keys in either direction. CloudId and
            // LicenseCloudId are required longs. InstallationStatus, InstallationType and Platform
            // are integer codes. OverwriteExistingFiles is a boolean stored as INTEGER.
            migrationBuilder.CreateTable(
                name: "Installation",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    CloudId = table.Column<long>(type: "INTEGER", nullable: false),
                    InstallationStatus = table.Column<int>(type: "INTEGER", nullable: false),
                    InstallationType = table.Column<int>(type: "INTEGER", nullable: false),
                    LicenseCloudId = table.Column<long>(type: "INTEGER", nullable: false),
                    LocalUserName = table.Column<string>(type: "TEXT", nullable: true),
                    OverwriteExistingFiles = table.Column<bool>(type: "INTEGER", nullable: false),
                    Platform = table.Column<int>(type: "INTEGER", nullable: false),
                    SaveAsFolder = table.Column<string>(type: "TEXT", nullable: true),
                    User = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Installation", x => x.Id);
                });

            // Four tables point their status, type or server-type columns at Lookup.Id: TaskBase,
            // DatabaseBackupTask, DatabaseBackupItem and DbBackupHistory. GroupId is the only
            // required column besides Id. EnumerationKey, Name, Value and DataType are optional
            // text.
            migrationBuilder.CreateTable(
                name: "Lookup",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    DataType = table.Column<string>(type: "TEXT", nullable: true),
                    EnumerationKey = table.Column<string>(type: "TEXT", nullable: true),
                    GroupId = table.Column<int>(type: "INTEGER", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: true),
                    Value = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    // Seven of the eight references to Lookup cascade. Deleting one lookup row can
                    // therefore remove task, backup-task, backup-item and history rows that point
                    // at it, either directly or through their own cascading parents.
                    table.PrimaryKey("PK_Lookup", x => x.Id);
                });

            // Parent row for RestoreOrderItem. StartDate is required and EndDate may be null.
            // Status and Type are integer codes. Progress is kept in three separate required
            // integer columns: download, database and overall.
            migrationBuilder.CreateTable(
                name: "RestoreOrder",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    DatabaseName = table.Column<string>(type: "TEXT", nullable: true),
                    ServerAddress = table.Column<string>(type: "TEXT", nullable: true),
                    UserName = table.Column<string>(type: "TEXT", nullable: true),
                    Password = table.Column<string>(type: "TEXT", nullable: true),
                    StartDate = table.Column<DateTime>(type: "TEXT", nullable: false),
                    EndDate = table.Column<DateTime>(type: "TEXT", nullable: true),
                    Status = table.Column<int>(type: "INTEGER", nullable: false),
                    Type = table.Column<int>(type: "INTEGER", nullable: false),
                    Description = table.Column<string>(type: "TEXT", nullable: true),
                    DownloadProgress = table.Column<int>(type: "INTEGER", nullable: false),
                    DatabaseProgress = table.Column<int>(type: "INTEGER", nullable: false),
                    OverallProgress = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // Deleting an order also deletes its RestoreOrderItem rows, through the
                    // cascade declared on that child table.
                    table.PrimaryKey("PK_RestoreOrder", x => x.Id);
                });

            // Parent of RestoreData, holding Destination and RootPath as optional text plus three
            // required booleans: IgnoreNewFiles, IsCompleted and Overwrite.
            migrationBuilder.CreateTable(
                name: "RestoreTasks",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Date = table.Column<DateTime>(type: "TEXT", nullable: false),
                    Destination = table.Column<string>(type: "TEXT", nullable: true),
                    IgnoreNewFiles = table.Column<bool>(type: "INTEGER", nullable: false),
                    IsCompleted = table.Column<bool>(type: "INTEGER", nullable: false),
                    Overwrite = table.Column<bool>(type: "INTEGER", nullable: false),
                    RootPath = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_RestoreTasks", x => x.Id);
                });

            // Each row holds a cron expression in CronString and nullable last and next execution
            // times. TaskBase.TaskScheduleId references this table with a cascade. Deleting a
            // schedule therefore deletes every task bound to it, and in turn those tasks'
            // parameters and database-backup tasks.
            migrationBuilder.CreateTable(
                name: "TaskSchedule",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    CloudId = table.Column<long>(type: "INTEGER", nullable: false),
                    CronString = table.Column<string>(type: "TEXT", nullable: true),
                    LastExecutionTime = table.Column<DateTime>(type: "TEXT", nullable: true),
                    NextExecutionTime = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_TaskSchedule", x => x.Id);
                });

            // A second self-referencing tree, where ParentId points at TempArchive.Id and is null
            // for a top-level entry. ArchiveCloudId and CloudParentId are nullable longs with no
            // constraint. IsUploaded is a required boolean.
            migrationBuilder.CreateTable(
                name: "TempArchive",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ParentId = table.Column<long>(type: "INTEGER", nullable: true),
                    ArchiveCloudId = table.Column<long>(type: "INTEGER", nullable: true),
                    CloudParentId = table.Column<long>(type: "INTEGER", nullable: true),
                    IsUploaded = table.Column<bool>(type: "INTEGER", nullable: false),
                    NativePath = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_TempArchive", x => x.Id);
                    // There is no onDelete, so the no-action default keeps a parent entry from
                    // being deleted while child entries reference it. Child rows must be deleted
                    // first, or have ParentId set to null.
                    table.ForeignKey(
                        name: "FK_TempArchive_TempArchive_ParentId",
                        column: x => x.ParentId,
                        principalTable: "TempArchive",
                        principalColumn: "Id");
                });

            // File shares the location, timestamp, cloud-id and status columns with Folder and
            // adds content columns: Extension, a required 64-bit Length, VersionNumber, Hash,
            // three signature columns and VersionLimitingLevel. Uuid is a Guid stored as TEXT.
            migrationBuilder.CreateTable(
                name: "File",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Type = table.Column<int>(type: "INTEGER", nullable: false),
                    Path = table.Column<string>(type: "TEXT", nullable: true),
                    Name = table.Column<string>(type: "TEXT", nullable: true),
                    Extension = table.Column<string>(type: "TEXT", nullable: true),
                    Length = table.Column<long>(type: "INTEGER", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    ModifiedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    DeletedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    SynchedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    CloudId = table.Column<long>(type: "INTEGER", nullable: true),
                    ParentId = table.Column<long>(type: "INTEGER", nullable: true),
                    MonitoredFolderId = table.Column<long>(type: "INTEGER", nullable: true),
                    ManagedType = table.Column<int>(type: "INTEGER", nullable: false),
                    MonitoringStatus = table.Column<int>(type: "INTEGER", nullable: false),
                    PersistencyStatus = table.Column<int>(type: "INTEGER", nullable: false),
                    SynchronizationStatus = table.Column<int>(type: "INTEGER", nullable: false),
                    VersionNumber = table.Column<int>(type: "INTEGER", nullable: false),
                    Hash = table.Column<string>(type: "TEXT", nullable: true),
                    SignatureId = table.Column<string>(type: "TEXT", nullable: true),
                    SignatureHash = table.Column<string>(type: "TEXT", nullable: true),
                    LastBaseSignatureHash = table.Column<string>(type: "TEXT", nullable: true),
                    VersionLimitingLevel = table.Column<int>(type: "INTEGER", nullable: false),
                    FileVersioningType = table.Column<int>(type: "INTEGER", nullable: false, defaultValue: 0),
                    Uuid = table.Column<Guid>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    // File is the principal for FileExceptionHistory, RestoreData, UploadTasks and
                    // DatabaseBackupItem.BackupFileId. Only FileExceptionHistory and UploadTasks
                    // cascade. A file still referenced by a RestoreData or DatabaseBackupItem row
                    // therefore cannot be deleted while those references remain.
                    table.PrimaryKey("PK_File", x => x.Id);
                    // A file's parent is a Folder row, never a File row. ParentId may be null, and
                    // then no parent folder is recorded for the file.
                    table.ForeignKey(
                        name: "FK_File_Folder_ParentId",
                        column: x => x.ParentId,
                        principalTable: "Folder",
                        principalColumn: "Id");
                });

            // Four parallel pairs (Desktop, Documents, Images, Videos) each combine a required
            // boolean switch with a nullable Folder id. The schema does not tie the two together,
            // so a row can have the switch on with a null id, or the reverse. UserName is the only
            // string column in the migration declared NOT NULL.
            migrationBuilder.CreateTable(
                name: "KnownUserProfile",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    CloudId = table.Column<long>(type: "INTEGER", nullable: true),
                    UserDomain = table.Column<string>(type: "TEXT", nullable: true),
                    UserDnsDomain = table.Column<string>(type: "TEXT", nullable: true),
                    UserName = table.Column<string>(type: "TEXT", nullable: false),
                    MonitorDesktopFolder = table.Column<bool>(type: "INTEGER", nullable: false),
                    MonitoredDesktopFolderId = table.Column<long>(type: "INTEGER", nullable: true),
                    MonitorDocumentsFolder = table.Column<bool>(type: "INTEGER", nullable: false),
                    MonitoredDocumentsFolderId = table.Column<long>(type: "INTEGER", nullable: true),
                    MonitorImagesFolder = table.Column<bool>(type: "INTEGER", nullable: false),
                    MonitoredImagesFolderId = table.Column<long>(type: "INTEGER", nullable: true),
                    MonitorVideosFolder = table.Column<bool>(type: "INTEGER", nullable: false),
                    MonitoredVideosFolderId = table.Column<long>(type: "INTEGER", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    DeletedAt = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    // CreatedAt is required and DeletedAt optional. No unique constraint covers
                    // UserName or UserDomain, so the schema allows duplicate profiles.
                    table.PrimaryKey("PK_KnownUserProfile", x => x.Id);
                    // None of the four folder links sets onDelete. A Folder row named by any of
                    // them cannot be deleted while the profile still points at it. Each column
                    // also gets its own index further down.
                    table.ForeignKey(
                        name: "FK_KnownUserProfile_Folder_MonitoredDesktopFolderId",
                        column: x => x.MonitoredDesktopFolderId,
                        principalTable: "Folder",
                        principalColumn: "Id");
                    table.ForeignKey(
                        name: "FK_KnownUserProfile_Folder_MonitoredDocumentsFolderId",
                        column: x => x.MonitoredDocumentsFolderId,
                        principalTable: "Folder",
                        principalColumn: "Id");
                    table.ForeignKey(
                        name: "FK_KnownUserProfile_Folder_MonitoredImagesFolderId",
                        column: x => x.MonitoredImagesFolderId,
                        principalTable: "Folder",
                        principalColumn: "Id");
                    table.ForeignKey(
                        name: "FK_KnownUserProfile_Folder_MonitoredVideosFolderId",
                        column: x => x.MonitoredVideosFolderId,
                        principalTable: "Folder",
                        principalColumn: "Id");
                });

            // FilesPage and FoldersPage are separate required integer counters, Stage is a
            // required integer code and Overwrite is a boolean. FolderId optionally points at a
            // Folder.
            migrationBuilder.CreateTable(
                name: "ReinstallTasks",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    FolderId = table.Column<long>(type: "INTEGER", nullable: true),
                    FilesPage = table.Column<int>(type: "INTEGER", nullable: false),
                    FoldersPage = table.Column<int>(type: "INTEGER", nullable: false),
                    Overwrite = table.Column<bool>(type: "INTEGER", nullable: false),
                    Stage = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ReinstallTasks", x => x.Id);
                    // No cascade here. A folder named by a reinstall task cannot be deleted first;
                    // the task row must be deleted, or its FolderId set to null, beforehand.
                    table.ForeignKey(
                        name: "FK_ReinstallTasks_Folder_FolderId",
                        column: x => x.FolderId,
                        principalTable: "Folder",
                        principalColumn: "Id");
                });

            // Child of RestoreOrder through the required RestoreOrderId. CloudFileId is a plain
            // required long with no constraint. FolderPath, MdfPath and LdfPath are optional text.
            // Progress is an integer, like the order's progress columns.
            migrationBuilder.CreateTable(
                name: "RestoreOrderItem",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    RestoreOrderId = table.Column<long>(type: "INTEGER", nullable: false),
                    CloudFileId = table.Column<long>(type: "INTEGER", nullable: false),
                    StartDate = table.Column<DateTime>(type: "TEXT", nullable: false),
                    EndDate = table.Column<DateTime>(type: "TEXT", nullable: true),
                    Status = table.Column<int>(type: "INTEGER", nullable: false),
                    FolderPath = table.Column<string>(type: "TEXT", nullable: true),
                    MdfPath = table.Column<string>(type: "TEXT", nullable: true),
                    LdfPath = table.Column<string>(type: "TEXT", nullable: true),
                    Description = table.Column<string>(type: "TEXT", nullable: true),
                    Progress = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_RestoreOrderItem", x => x.Id);
                    // The cascade sits on a non-null column, so an item can never exist without
                    // its order. Deleting the order deletes every one of its items in the same
                    // statement.
                    table.ForeignKey(
                        name: "FK_RestoreOrderItem_RestoreOrder_RestoreOrderId",
                        column: x => x.RestoreOrderId,
                        principalTable: "RestoreOrder",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // TaskBase has three required parents, all linked with cascades: two Lookup rows
            // (StatusTypeId and TaskTypeId) and one TaskSchedule. Deleting any of them deletes the
            // task, then its TaskParameter and DatabaseBackupTask rows, and then the items and
            // history beneath those.
            migrationBuilder.CreateTable(
                name: "TaskBase",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    StatusTypeId = table.Column<long>(type: "INTEGER", nullable: false),
                    TaskScheduleId = table.Column<long>(type: "INTEGER", nullable: false),
                    TaskTypeId = table.Column<long>(type: "INTEGER", nullable: false),
                    CloudId = table.Column<long>(type: "INTEGER", nullable: false),
                    Description = table.Column<string>(type: "TEXT", nullable: true),
                    IsEnabled = table.Column<bool>(type: "INTEGER", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_TaskBase", x => x.Id);
                    // Two columns of the same row reference Lookup. Because both cascade, a task
                    // disappears when either its status row or its type row is deleted.
                    table.ForeignKey(
                        name: "FK_TaskBase_Lookup_StatusTypeId",
                        column: x => x.StatusTypeId,
                        principalTable: "Lookup",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_TaskBase_Lookup_TaskTypeId",
                        column: x => x.TaskTypeId,
                        principalTable: "Lookup",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // TaskScheduleId is non-null. Every task must name a TaskSchedule row that
                    // already exists, and a value with no matching row is refused when foreign
                    // keys are enforced.
                    table.ForeignKey(
                        name: "FK_TaskBase_TaskSchedule_TaskScheduleId",
                        column: x => x.TaskScheduleId,
                        principalTable: "TaskSchedule",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Each row records a file-related entry with a required CreatedDate, an optional
            // Description and Path, and an integer Type. FileId is nullable, so an entry can exist
            // without any file, and Path keeps its location as text regardless of File.
            migrationBuilder.CreateTable(
                name: "FileExceptionHistory",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    FileId = table.Column<long>(type: "INTEGER", nullable: true),
                    CreatedDate = table.Column<DateTime>(type: "TEXT", nullable: false),
                    Description = table.Column<string>(type: "TEXT", nullable: true),
                    Path = table.Column<string>(type: "TEXT", nullable: true),
                    Type = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_FileExceptionHistory", x => x.Id);
                    // Deleting a File deletes its exception entries. Rows whose FileId is null are
                    // never reached by a File delete.
                    table.ForeignKey(
                        name: "FK_FileExceptionHistory_File_FileId",
                        column: x => x.FileId,
                        principalTable: "File",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Links a restore task to files. RestoreTaskId is required and FileId optional.
            // Processed, Succeded and RetryCount are required per-row values. VersionNumber here
            // is a 64-bit long, while File.VersionNumber is a 32-bit int.
            migrationBuilder.CreateTable(
                name: "RestoreData",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    FileId = table.Column<long>(type: "INTEGER", nullable: true),
                    Processed = table.Column<bool>(type: "INTEGER", nullable: false),
                    RestoreTaskId = table.Column<long>(type: "INTEGER", nullable: false),
                    RetryCount = table.Column<int>(type: "INTEGER", nullable: false),
                    Succeded = table.Column<bool>(type: "INTEGER", nullable: false),
                    VersionNumber = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_RestoreData", x => x.Id);
                    // No onDelete toward File. The no-action default blocks deleting a File that
                    // any RestoreData row still names.
                    table.ForeignKey(
                        name: "FK_RestoreData_File_FileId",
                        column: x => x.FileId,
                        principalTable: "File",
                        principalColumn: "Id");
                    // Cascade toward RestoreTasks: deleting a restore task deletes all of its
                    // RestoreData rows in one statement.
                    table.ForeignKey(
                        name: "FK_RestoreData_RestoreTasks_RestoreTaskId",
                        column: x => x.RestoreTaskId,
                        principalTable: "RestoreTasks",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Rows here have PartInfo children. CurrentPart and TotalPart are required integers,
            // PartionLength and VersionLength are 64-bit lengths, and Progress is a REAL. Status
            // has a database default of 0, so an INSERT that leaves it out stores 0.
            migrationBuilder.CreateTable(
                name: "UploadTasks",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    FileId = table.Column<long>(type: "INTEGER", nullable: false),
                    CurrentPart = table.Column<int>(type: "INTEGER", nullable: false),
                    FileHash = table.Column<string>(type: "TEXT", nullable: true),
                    OperationId = table.Column<string>(type: "TEXT", nullable: true),
                    OriginalPath = table.Column<string>(type: "TEXT", nullable: true),
                    PartionLength = table.Column<long>(type: "INTEGER", nullable: false),
                    Progress = table.Column<double>(type: "REAL", nullable: false),
                    SignaturePath = table.Column<string>(type: "TEXT", nullable: true),
                    Status = table.Column<int>(type: "INTEGER", nullable: false, defaultValue: 0),
                    TotalPart = table.Column<int>(type: "INTEGER", nullable: false),
                    UploadId = table.Column<string>(type: "TEXT", nullable: true),
                    VersionLength = table.Column<long>(type: "INTEGER", nullable: false),
                    VersionPath = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_UploadTasks", x => x.Id);
                    // FileId is required and cascades. Deleting a File deletes its UploadTasks
                    // rows, and through FK_PartInfo_UploadTasks_TaskId their PartInfo rows as
                    // well.
                    table.ForeignKey(
                        name: "FK_UploadTasks_File_FileId",
                        column: x => x.FileId,
                        principalTable: "File",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Each row hangs off a TaskBase row through the required TaskId. It holds
            // ServerAddress, UserName, Password and DatabaseFilePath as text, along with
            // BackupNewDbs and BackupTempDirectory. CompletedAndTotal is a single text column, not
            // two numbers.
            migrationBuilder.CreateTable(
                name: "DatabaseBackupTask",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ServerTypeId = table.Column<long>(type: "INTEGER", nullable: false),
                    StatusTypeId = table.Column<long>(type: "INTEGER", nullable: false),
                    TaskId = table.Column<long>(type: "INTEGER", nullable: false),
                    BackupNewDbs = table.Column<bool>(type: "INTEGER", nullable: false),
                    BackupTempDirectory = table.Column<string>(type: "TEXT", nullable: true),
                    CloudId = table.Column<long>(type: "INTEGER", nullable: false),
                    CompletedAndTotal = table.Column<string>(type: "TEXT", nullable: true),
                    DatabaseFilePath = table.Column<string>(type: "TEXT", nullable: true),
                    Password = table.Column<string>(type: "TEXT", nullable: true),
                    ServerAddress = table.Column<string>(type: "TEXT", nullable: true),
                    UserName = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_DatabaseBackupTask", x => x.Id);
                    // ServerTypeId and StatusTypeId both point at Lookup with cascades. Deleting
                    // either referenced lookup row deletes this row, its DatabaseBackupItem rows
                    // and their DbBackupHistory rows.
                    table.ForeignKey(
                        name: "FK_DatabaseBackupTask_Lookup_ServerTypeId",
                        column: x => x.ServerTypeId,
                        principalTable: "Lookup",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_DatabaseBackupTask_Lookup_StatusTypeId",
                        column: x => x.StatusTypeId,
                        principalTable: "Lookup",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // No unique constraint covers TaskId, and its index is non-unique, so one
                    // TaskBase row may own several DatabaseBackupTask rows.
                    table.ForeignKey(
                        name: "FK_DatabaseBackupTask_TaskBase_TaskId",
                        column: x => x.TaskId,
                        principalTable: "TaskBase",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Name, Value and DataType are all optional text tied to a TaskBase row. No unique
            // constraint covers TaskBaseId and Name together, so the schema allows the same
            // parameter name twice for one task.
            migrationBuilder.CreateTable(
                name: "TaskParameter",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    DataType = table.Column<string>(type: "TEXT", nullable: true),
                    Name = table.Column<string>(type: "TEXT", nullable: true),
                    TaskBaseId = table.Column<long>(type: "INTEGER", nullable: false),
                    Value = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_TaskParameter", x => x.Id);
                    // The cascade means parameters never outlive their task, whichever parent of
                    // the task triggered the delete.
                    table.ForeignKey(
                        name: "FK_TaskParameter_TaskBase_TaskBaseId",
                        column: x => x.TaskBaseId,
                        principalTable: "TaskBase",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Each row holds a required PartNumber and Length, an optional ETag and an UploadedAt
            // that may stay null. TaskId here points at UploadTasks, not at TaskBase as
            // DatabaseBackupTask.TaskId does.
            migrationBuilder.CreateTable(
                name: "PartInfo",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ETag = table.Column<string>(type: "TEXT", nullable: true),
                    Length = table.Column<long>(type: "INTEGER", nullable: false),
                    PartNumber = table.Column<int>(type: "INTEGER", nullable: false),
                    TaskId = table.Column<long>(type: "INTEGER", nullable: false),
                    UploadedAt = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PartInfo", x => x.Id);
                    // Cascades from UploadTasks, which itself cascades from File. A File delete
                    // therefore reaches these rows through UploadTasks.
                    table.ForeignKey(
                        name: "FK_PartInfo_UploadTasks_TaskId",
                        column: x => x.TaskId,
                        principalTable: "UploadTasks",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Rows belong to a required DatabaseBackupTask. Each holds DbName, OriginalPath,
            // IsBackupEnabled, LastExecutionTime, LastErrorMessage and a required StatusDate.
            // BackupFileId optionally names a File row.
            migrationBuilder.CreateTable(
                name: "DatabaseBackupItem",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    BackupFileId = table.Column<long>(type: "INTEGER", nullable: true),
                    DatabaseBackupTaskId = table.Column<long>(type: "INTEGER", nullable: false),
                    StatusTypeId = table.Column<long>(type: "INTEGER", nullable: false),
                    CloudId = table.Column<long>(type: "INTEGER", nullable: false),
                    DbName = table.Column<string>(type: "TEXT", nullable: true),
                    IsBackupEnabled = table.Column<bool>(type: "INTEGER", nullable: false),
                    LastErrorMessage = table.Column<string>(type: "TEXT", nullable: true),
                    LastExecutionTime = table.Column<DateTime>(type: "TEXT", nullable: true),
                    OriginalPath = table.Column<string>(type: "TEXT", nullable: true),
                    StatusDate = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_DatabaseBackupItem", x => x.Id);
                    // Cascade from the backup task. The full chain from a Lookup or TaskSchedule
                    // delete runs TaskBase, then DatabaseBackupTask, then DatabaseBackupItem, then
                    // DbBackupHistory.
                    table.ForeignKey(
                        name: "FK_DatabaseBackupItem_DatabaseBackupTask_DatabaseBackupTaskId",
                        column: x => x.DatabaseBackupTaskId,
                        principalTable: "DatabaseBackupTask",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // No onDelete. A File used as BackupFileId cannot be deleted while this row
                    // references it, unlike the cascading links to the task and the status lookup.
                    table.ForeignKey(
                        name: "FK_DatabaseBackupItem_File_BackupFileId",
                        column: x => x.BackupFileId,
                        principalTable: "File",
                        principalColumn: "Id");
                    table.ForeignKey(
                        name: "FK_DatabaseBackupItem_Lookup_StatusTypeId",
                        column: x => x.StatusTypeId,
                        principalTable: "Lookup",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // StartTime, Duration and Length are required, and Progress is a REAL. The two Lookup
            // links differ: RowStatusTypeId is required and cascades, while StatusTypeId is
            // optional and uses the no-action default.
            migrationBuilder.CreateTable(
                name: "DbBackupHistory",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    DatabaseBackupItemId = table.Column<long>(type: "INTEGER", nullable: false),
                    RowStatusTypeId = table.Column<long>(type: "INTEGER", nullable: false),
                    StatusTypeId = table.Column<long>(type: "INTEGER", nullable: true),
                    CloudId = table.Column<long>(type: "INTEGER", nullable: false),
                    Description = table.Column<string>(type: "TEXT", nullable: true),
                    Duration = table.Column<long>(type: "INTEGER", nullable: false),
                    Length = table.Column<long>(type: "INTEGER", nullable: false),
                    Progress = table.Column<double>(type: "REAL", nullable: false),
                    StartTime = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_DbBackupHistory", x => x.Id);
                    // Deleting a DatabaseBackupItem deletes its history. Removing a TaskBase row
                    // therefore clears the whole branch down to these rows.
                    table.ForeignKey(
                        name: "FK_DbBackupHistory_DatabaseBackupItem_DatabaseBackupItemId",
                        column: x => x.DatabaseBackupItemId,
                        principalTable: "DatabaseBackupItem",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_DbBackupHistory_Lookup_RowStatusTypeId",
                        column: x => x.RowStatusTypeId,
                        principalTable: "Lookup",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // StatusTypeId can be left null. When it is set, no cascade applies, so its
                    // Lookup row cannot be deleted on its own while this history row remains.
                    table.ForeignKey(
                        name: "FK_DbBackupHistory_Lookup_StatusTypeId",
                        column: x => x.StatusTypeId,
                        principalTable: "Lookup",
                        principalColumn: "Id");
                });

            // Index creation starts only after every table exists. Each foreign-key column gets a
            // non-unique index, because SQLite does not index child columns by itself. Without
            // them, parent deletes and cascades would scan the whole child table.
            migrationBuilder.CreateIndex(
                name: "IX_DatabaseBackupItem_BackupFileId",
                table: "DatabaseBackupItem",
                column: "BackupFileId");

            migrationBuilder.CreateIndex(
                name: "IX_DatabaseBackupItem_DatabaseBackupTaskId",
                table: "DatabaseBackupItem",
                column: "DatabaseBackupTaskId");

            migrationBuilder.CreateIndex(
                name: "IX_DatabaseBackupItem_StatusTypeId",
                table: "DatabaseBackupItem",
                column: "StatusTypeId");

            migrationBuilder.CreateIndex(
                name: "IX_DatabaseBackupTask_ServerTypeId",
                table: "DatabaseBackupTask",
                column: "ServerTypeId");

            migrationBuilder.CreateIndex(
                name: "IX_DatabaseBackupTask_StatusTypeId",
                table: "DatabaseBackupTask",
                column: "StatusTypeId");

            migrationBuilder.CreateIndex(
                name: "IX_DatabaseBackupTask_TaskId",
                table: "DatabaseBackupTask",
                column: "TaskId");

            migrationBuilder.CreateIndex(
                name: "IX_DbBackupHistory_DatabaseBackupItemId",
                table: "DbBackupHistory",
                column: "DatabaseBackupItemId");

            migrationBuilder.CreateIndex(
                name: "IX_DbBackupHistory_RowStatusTypeId",
                table: "DbBackupHistory",
                column: "RowStatusTypeId");

            migrationBuilder.CreateIndex(
                name: "IX_DbBackupHistory_StatusTypeId",
                table: "DbBackupHistory",
                column: "StatusTypeId");

            // A composite index on (DeletedAt, SynchedAt). It serves filters that fix DeletedAt
            // first, for example DeletedAt IS NULL, and then narrow on SynchedAt. A filter on
            // SynchedAt alone cannot use it, since SynchedAt is not the leading column.
            migrationBuilder.CreateIndex(
                name: "IX_File_DeletedAt_SynchedAt",
                table: "File",
                columns: new[] { "DeletedAt", "SynchedAt" });

            // The index is on Id, the same column as the primary key, which SQLite already reaches
            // through the rowid. IX_Folder_Id further down does the same for Folder.
            migrationBuilder.CreateIndex(
                name: "IX_File_Id",
                table: "File",
                column: "Id");

            // MonitoredFolderId has no foreign key on File or on Folder, so these two indexes are
            // its only schema support. Its values are never checked against Folder.
            migrationBuilder.CreateIndex(
                name: "IX_File_MonitoredFolderId",
                table: "File",
                column: "MonitoredFolderId");

            migrationBuilder.CreateIndex(
                name: "IX_File_ParentId",
                table: "File",
                column: "ParentId");

            migrationBuilder.CreateIndex(
                name: "IX_FileExceptionHistory_FileId",
                table: "FileExceptionHistory",
                column: "FileId");

            // ChangeDate is TEXT, so the index orders values by string comparison. That matches
            // time order only while every value is written in the same format.
            migrationBuilder.CreateIndex(
                name: "IX_FileHistory_ChangeDate",
                table: "FileHistory",
                column: "ChangeDate");

            // FileHistory.FileId is indexed but unconstrained. Lookups by file are fast, but
            // nothing ties the value to an existing File.
            migrationBuilder.CreateIndex(
                name: "IX_FileHistory_FileId",
                table: "FileHistory",
                column: "FileId");

            migrationBuilder.CreateIndex(
                name: "IX_Folder_Id",
                table: "Folder",
                column: "Id");

            migrationBuilder.CreateIndex(
                name: "IX_Folder_MonitoredFolderId",
                table: "Folder",
                column: "MonitoredFolderId");

            // Serves both finding a folder's child folders and the no-action check that runs when
            // a folder is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_Folder_ParentId",
                table: "Folder",
                column: "ParentId");

            // The four KnownUserProfile indexes match its four folder links one to one, so the
            // no-action check on a Folder delete can find referencing profiles without a scan.
            migrationBuilder.CreateIndex(
                name: "IX_KnownUserProfile_MonitoredDesktopFolderId",
                table: "KnownUserProfile",
                column: "MonitoredDesktopFolderId");

            migrationBuilder.CreateIndex(
                name: "IX_KnownUserProfile_MonitoredDocumentsFolderId",
                table: "KnownUserProfile",
                column: "MonitoredDocumentsFolderId");

            migrationBuilder.CreateIndex(
                name: "IX_KnownUserProfile_MonitoredImagesFolderId",
                table: "KnownUserProfile",
                column: "MonitoredImagesFolderId");

            migrationBuilder.CreateIndex(
                name: "IX_KnownUserProfile_MonitoredVideosFolderId",
                table: "KnownUserProfile",
                column: "MonitoredVideosFolderId");

            // Serves PartInfo lookups by upload task and the cascade that runs when an UploadTasks
            // row is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_PartInfo_TaskId",
                table: "PartInfo",
                column: "TaskId");

            migrationBuilder.CreateIndex(
                name: "IX_ReinstallTasks_FolderId",
                table: "ReinstallTasks",
                column: "FolderId");

            migrationBuilder.CreateIndex(
                name: "IX_RestoreData_FileId",
                table: "RestoreData",
                column: "FileId");

            migrationBuilder.CreateIndex(
                name: "IX_RestoreData_RestoreTaskId",
                table: "RestoreData",
                column: "RestoreTaskId");

            migrationBuilder.CreateIndex(
                name: "IX_RestoreOrderItem_RestoreOrderId",
                table: "RestoreOrderItem",
                column: "RestoreOrderId");

            // TaskBase gets three single-column indexes rather than one composite index. Each one
            // backs one of the table's three cascading links.
            migrationBuilder.CreateIndex(
                name: "IX_TaskBase_StatusTypeId",
                table: "TaskBase",
                column: "StatusTypeId");

            migrationBuilder.CreateIndex(
                name: "IX_TaskBase_TaskScheduleId",
                table: "TaskBase",
                column: "TaskScheduleId");

            migrationBuilder.CreateIndex(
                name: "IX_TaskBase_TaskTypeId",
                table: "TaskBase",
                column: "TaskTypeId");

            migrationBuilder.CreateIndex(
                name: "IX_TaskParameter_TaskBaseId",
                table: "TaskParameter",
                column: "TaskBaseId");

            // Backs the TempArchive self-reference: finding an entry's children, and checking for
            // them before a parent is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_TempArchive_ParentId",
                table: "TempArchive",
                column: "ParentId");

            // The last index, on UploadTasks.FileId, serves the cascade from a File delete into
            // its upload tasks.
            migrationBuilder.CreateIndex(
                name: "IX_UploadTasks_FileId",
                table: "UploadTasks",
                column: "FileId");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Drops tables children first. Every table is dropped before any table it references,
            // for example DbBackupHistory before DatabaseBackupItem, which goes before
            // DatabaseBackupTask and File. Indexes are not dropped one by one, since SQLite
            // removes them together with their table.
            migrationBuilder.DropTable(
                name: "KnownUserProfile");

            migrationBuilder.DropTable(
                name: "ReinstallTasks");

            migrationBuilder.DropTable(
                name: "RestoreOrderItem");

            // RestoreOrder can go here because its only dependent, RestoreOrderItem, was dropped
            // just before it.
            migrationBuilder.DropTable(
                name: "RestoreOrder");

            migrationBuilder.DropTable(
                name: "FileExceptionHistory");

            // FileHistory, Configuration and Installation have no foreign keys at all, so any
            // position in this sequence would work for them.
            migrationBuilder.DropTable(
                name: "FileHistory");

            migrationBuilder.DropTable(
                name: "Configuration");

            // DbBackupHistory must go before DatabaseBackupItem and Lookup, both of which it
            // references.
            migrationBuilder.DropTable(
                name: "DbBackupHistory");

            migrationBuilder.DropTable(
                name: "Installation");

            // PartInfo goes before UploadTasks, its principal. RestoreData and TaskParameter
            // likewise go before RestoreTasks, File and TaskBase.
            migrationBuilder.DropTable(
                name: "PartInfo");

            migrationBuilder.DropTable(
                name: "RestoreData");

            migrationBuilder.DropTable(
                name: "TaskParameter");

            // TempArchive references only itself, so it can be dropped at any point.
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

            // File can only go after FileExceptionHistory, RestoreData, UploadTasks and
            // DatabaseBackupItem, each of which references it.
            migrationBuilder.DropTable(
                name: "File");

            // TaskBase goes after its two dependents, TaskParameter and DatabaseBackupTask.
            migrationBuilder.DropTable(
                name: "TaskBase");

            // Folder goes after File, KnownUserProfile and ReinstallTasks. Lookup and TaskSchedule
            // close the sequence because all of their dependents are already gone.
            migrationBuilder.DropTable(
                name: "Folder");

            migrationBuilder.DropTable(
                name: "Lookup");

            migrationBuilder.DropTable(
                name: "TaskSchedule");
        }
    }
}
