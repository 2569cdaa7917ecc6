/*
 * Adds one nullable duration column to the DatabaseBackupTask table of the DefaultDbContext
 * database, and removes it again when the migration is rolled back. Up and Down mirror each other.
 * Up creates LastExecutionDuration as a TEXT column that allows NULL, and Down drops that same
 * column by table and column name. BuildTargetModel never touches the database. It describes,
 * through string-named entity types and their column settings, the whole model as it stands once
 * Up has run: every table, key, index and foreign key. Property blocks for all entities come
 * first, then their relationship blocks, then the collection navigations on the principal side.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Sytetor.Backup.Desktop.DataAccess.DatabaseContext;
using System;

#nullable disable

namespace Sytetor.Backup.Desktop.DataAccess.Migrations
{
    /// <summary>
    /// Binds this migration to DefaultDbContext, so EF Core applies it only to that context's
    /// database. The Migration attribute beside it gives the id under which EF Core records the
    /// migration as applied and by which it sorts migrations, so a changed id would make EF Core
    /// treat it as a new, unapplied migration.
    /// </summary>
    [DbContext(typeof(DefaultDbContext))]
    [Migration("20250509091912_DatabaseTask_LastExecutionDuration")]
    public class DatabaseTask_LastExecutionDuration : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable is what lets this run on a table that already has rows: each existing
            // DatabaseBackupTask row gets NULL here rather than needing a default value. Code
            // reading the column must handle NULL for any task that was never given a duration.
            // The TimeSpan is held in TEXT, unlike DbBackupHistory.Duration further down, which is
            // a long in INTEGER, so the two durations cannot be compared in SQL without converting
            // one of them.
            migrationBuilder.AddColumn<TimeSpan>(
                name: "LastExecutionDuration",
                table: "DatabaseBackupTask",
                type: "TEXT",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Reverses Up by naming the same table and column. Any durations stored in the column
            // are lost. Running Down while the entity class still maps LastExecutionDuration
            // leaves EF Core querying a column that no longer exists.
            migrationBuilder.DropColumn(
                name: "LastExecutionDuration",
                table: "DatabaseBackupTask");
        }

        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            modelBuilder.HasAnnotation("ProductVersion", "7.0.20");

            // Entity types are named by full type-name strings rather than typeof, so this
            // description of the model stays fixed even if the classes change later. Each Id in
            // the model is a long primary key stored as INTEGER and marked ValueGeneratedOnAdd, so
            // the database assigns it on insert. HasColumnOrder(0) places it first only when a
            // table is created.
            modelBuilder.Entity("Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.Configuration", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasColumnOrder(0);

                    // Key, Value and DataType are plain nullable TEXT columns with no index or
                    // unique constraint, so nothing in the schema stops two Configuration rows
                    // from sharing the same Key.
                    b.Property<string>("DataType")
                        .HasColumnType("TEXT");

                    b.Property<string>("Key")
                        .HasColumnType("TEXT");

                    b.Property<string>("Value")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.ToTable("Configuration");
                });

            // A DatabaseBackupItem row belongs to a DatabaseBackupTask through
            // DatabaseBackupTaskId, may point to a File through BackupFileId, and takes its status
            // from Lookup through StatusTypeId. The three indexes further down cover exactly these
            // three foreign keys.
            modelBuilder.Entity("Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.DatabaseBackupItem", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasColumnOrder(0);

                    // BackupFileId is long? and therefore optional, so an item can exist without a
                    // backup File row. Its relationship further down sets no delete behavior, so
                    // EF Core's default for optional links applies: when a File is deleted, the
                    // key is set to null on tracked items instead of the items being deleted.
                    b.Property<long?>("BackupFileId")
                        .HasColumnType("INTEGER");

                    b.Property<long>("CloudId")
                        .HasColumnType("INTEGER");

                    b.Property<long>("DatabaseBackupTaskId")
                        .HasColumnType("INTEGER");

                    b.Property<string>("DbName")
                        .HasColumnType("TEXT");

                    b.Property<bool>("IsBackupEnabled")
                        .HasColumnType("INTEGER");

                    b.Property<string>("LastErrorMessage")
                        .HasColumnType("TEXT");

                    // DateTime values are stored in TEXT columns throughout this model.
                    // LastExecutionTime is nullable, while StatusDate below is not, so every item
                    // row carries a StatusDate even if it has never run.
                    b.Property<DateTime?>("LastExecutionTime")
                        .HasColumnType("TEXT");

                    b.Property<string>("OriginalPath")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("StatusDate")
                        .HasColumnType("TEXT");

                    b.Property<long>("StatusTypeId")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex("BackupFileId");

                    b.HasIndex("DatabaseBackupTaskId");

                    b.HasIndex("StatusTypeId");

                    b.ToTable("DatabaseBackupItem");
                });

            // This is the table the migration changes. Besides its own key, each row links to a
            // TaskBase through TaskId and to two Lookup rows through ServerTypeId and
            // StatusTypeId. All three links are required and cascade on delete, as set in the
            // relationship block further down.
            modelBuilder.Entity("Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.DatabaseBackupTask", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasColumnOrder(0);

                    b.Property<bool>("BackupNewDbs")
                        .HasColumnType("INTEGER");

                    b.Property<string>("BackupTempDirectory")
                        .HasColumnType("TEXT");

                    b.Property<long>("CloudId")
                        .HasColumnType("INTEGER");

                    b.Property<string>("CompletedAndTotal")
                        .HasColumnType("TEXT");

                    b.Property<string>("DatabaseFilePath")
                        .HasColumnType("TEXT");

                    // This is the property added by Up, kept in step with that AddColumn call:
                    // both declare a nullable TimeSpan stored as TEXT on DatabaseBackupTask. It
                    // sits between DatabaseFilePath and Password because, in this entity's
                    // listing, the properties after Id follow name order rather than column
                    // position.
                    b.Property<TimeSpan?>("LastExecutionDuration")
                        .HasColumnType("TEXT");

                    b.Property<string>("Password")
                        .HasColumnType("TEXT");

                    b.Property<string>("ServerAddress")
                        .HasColumnType("TEXT");

                    b.Property<long>("ServerTypeId")
                        .HasColumnType("INTEGER");

                    b.Property<long>("StatusTypeId")
                        .HasColumnType("INTEGER");

                    b.Property<long>("TaskId")
                        .HasColumnType("INTEGER");

                    b.Property<string>("UserName")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("ServerTypeId");

                    b.HasIndex("StatusTypeId");

                    b.HasIndex("TaskId");

                    b.ToTable("DatabaseBackupTask");
                });

            // Each history row belongs to a DatabaseBackupItem. DatabaseBackupItemId and
            // RowStatusTypeId are required longs, while StatusTypeId is long? and optional. That
            // is why only the first two get cascading relationships further down, and all three
            // are indexed.
            modelBuilder.Entity("Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.DbBackupHistory", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasColumnOrder(0);

                    b.Property<long>("CloudId")
                        .HasColumnType("INTEGER");

                    b.Property<long>("DatabaseBackupItemId")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Description")
                        .HasColumnType("TEXT");

                    // Duration is a plain long in INTEGER, and the schema does not carry its unit.
                    // Any code that moves values between it and the task's TimeSpan-based
                    // LastExecutionDuration has to agree on one.
                    b.Property<long>("Duration")
                        .HasColumnType("INTEGER");

                    b.Property<long>("Length")
                        .HasColumnType("INTEGER");

                    // Progress is a double stored as REAL, so it keeps fractional values.
                    // RestoreOrder and RestoreOrderItem keep their progress fields as ints
                    // instead.
                    b.Property<double>("Progress")
                        .HasColumnType("REAL");

                    b.Property<long>("RowStatusTypeId")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime>("StartTime")
                        .HasColumnType("TEXT");

                    b.Property<long?>("StatusTypeId")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex("DatabaseBackupItemId");

                    b.HasIndex("RowStatusTypeId");

                    b.HasIndex("StatusTypeId");

                    b.ToTable("DbBackupHistory");
                });

            // Unlike most entities here, File fixes each column's position with HasColumnOrder.
            // That setting only takes effect when the File table is created; adding or changing an
            // order later does not rearrange an existing table. Code that reads columns by
            // position therefore cannot rely on these numbers matching the live table.
            modelBuilder.Entity("Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasColumnOrder(0);

                    b.Property<long?>("CloudId")
                        .HasColumnType("INTEGER")
                        .HasColumnOrder(10);

                    b.Property<DateTime>("CreatedAt")
                        .HasColumnType("TEXT")
                        .HasColumnOrder(6);

                    b.Property<DateTime?>("DeletedAt")
                        .HasColumnType("TEXT")
                        .HasColumnOrder(8);

                    b.Property<string>("Extension")
                        .HasColumnType("TEXT")
                        .HasColumnOrder(4);

                    // With ValueGeneratedOnAdd and a database default of 0, EF Core leaves this
                    // column out of the INSERT when the property holds the CLR default. So a value
                    // of 0 and an unset value both end up as 0 from the database default, while
                    // any other value, such as 2, is written as given.
                    b.Property<int>("FileVersioningType")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(0)
                        .HasColumnOrder(26);

                    b.Property<string>("Hash")
                        .HasColumnType("TEXT")
                        .HasColumnOrder(18);

                    b.Property<string>("LastBaseSignatureHash")
                        .HasColumnType("TEXT")
                        .HasColumnOrder(21);

                    b.Property<long>("Length")
                        .HasColumnType("INTEGER")
                        .HasColumnOrder(5);

                    // ManagedType, MonitoringStatus, PersistencyStatus and SynchronizationStatus
                    // are ints with no foreign key to Lookup, unlike the StatusTypeId columns of
                    // the backup and task tables. The schema therefore does not restrict which
                    // numbers they may hold.
                    b.Property<int>("ManagedType")
                        .HasColumnType("INTEGER")
                        .HasColumnOrder(13);

                    b.Property<DateTime?>("ModifiedAt")
                        .HasColumnType("TEXT")
                        .HasColumnOrder(7);

                    // MonitoredFolderId is indexed further down but has no HasOne block, so the
                    // schema has no foreign key on it, and a stored value is not checked against
                    // any table.
                    b.Property<long?>("MonitoredFolderId")
                        .HasColumnType("INTEGER")
                        .HasColumnOrder(12);

                    b.Property<int>("MonitoringStatus")
                        .HasColumnType("INTEGER")
                        .HasColumnOrder(14);

                    b.Property<string>("Name")
                        .HasColumnType("TEXT")
                        .HasColumnOrder(3);

                    // ParentId links a file to its containing Folder, not to another File, as the
                    // relationship further down sets. Null means the file has no parent folder
                    // row.
                    b.Property<long?>("ParentId")
                        .HasColumnType("INTEGER")
                        .HasColumnOrder(11);

                    b.Property<string>("Path")
                        .HasColumnType("TEXT")
                        .HasColumnOrder(2);

                    b.Property<int>("PersistencyStatus")
                        .HasColumnType("INTEGER")
                        .HasColumnOrder(15);

                    b.Property<string>("SignatureHash")
                        .HasColumnType("TEXT")
                        .HasColumnOrder(20);

                    b.Property<string>("SignatureId")
                        .HasColumnType("TEXT")
                        .HasColumnOrder(19);

                    b.Property<DateTime?>("SynchedAt")
                        .HasColumnType("TEXT")
                        .HasColumnOrder(9);

                    b.Property<int>("SynchronizationStatus")
                        .HasColumnType("INTEGER")
                        .HasColumnOrder(16);

                    b.Property<int>("Type")
                        .HasColumnType("INTEGER")
                        .HasColumnOrder(1);

                    b.Property<Guid?>("Uuid")
                        .HasColumnType("TEXT")
                        .HasColumnOrder(27);

                    b.Property<int>("VersionLimitingLevel")
                        .HasColumnType("INTEGER")
                        .HasColumnOrder(25);

                    b.Property<int>("VersionNumber")
                        .HasColumnType("INTEGER")
                        .HasColumnOrder(17);

                    b.HasKey("Id");

                    b.HasIndex("Id");

                    b.HasIndex("MonitoredFolderId");

                    b.HasIndex("ParentId");

                    // This composite index has DeletedAt as its leading column. It serves lookups
                    // that filter on DeletedAt, or on DeletedAt and SynchedAt together, but a
                    // filter on SynchedAt alone cannot use it through that leading column.
                    b.HasIndex("DeletedAt", "SynchedAt");

                    b.ToTable("File");
                });

            // FileId is optional, yet its relationship further down cascades. Deleting a File
            // removes its exception rows, while rows with a null FileId belong to no file and are
            // untouched. Path is a column of its own, so a row keeps a location even without a
            // File link.
            modelBuilder.Entity("Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.FileExceptionHistory", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasColumnOrder(0);

                    b.Property<DateTime>("CreatedDate")
                        .HasColumnType("TEXT");

                    b.Property<string>("Description")
                        .HasColumnType("TEXT");

                    b.Property<long?>("FileId")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Path")
                        .HasColumnType("TEXT");

                    b.Property<int>("Type")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex("FileId");

                    b.ToTable("FileExceptionHistory");
                });

            // FileId is a required long, but FileHistory has no relationship block further down,
            // so the model holds no foreign key from it to File. Both FileId and ChangeDate are
            // indexed, which suits queries by file or by change time.
            modelBuilder.Entity("Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.FileHistory", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasColumnOrder(0);

                    b.Property<DateTime>("ChangeDate")
                        .HasColumnType("TEXT");

                    b.Property<int>("ChangeType")
                        .HasColumnType("INTEGER");

                    b.Property<long>("FileId")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex("ChangeDate");

                    b.HasIndex("FileId");

                    b.ToTable("FileHistory");
                });

            // Folder repeats File's layout for the columns they share, with the same names at the
            // same orders (for example Path at 2, CreatedAt at 6, CloudId at 10). Its folder-only
            // columns take orders 17 to 21. Its ParentId points to another Folder, forming a tree
            // whose roots have a null ParentId.
            modelBuilder.Entity("Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.Folder", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasColumnOrder(0);

                    b.Property<long?>("CloudId")
                        .HasColumnType("INTEGER")
                        .HasColumnOrder(10);

                    b.Property<DateTime>("CreatedAt")
                        .HasColumnType("TEXT")
                        .HasColumnOrder(6);

                    b.Property<DateTime?>("DeletedAt")
                        .HasColumnType("TEXT")
                        .HasColumnOrder(8);

                    b.Property<bool>("IsKnownFolder")
                        .HasColumnType("INTEGER")
                        .HasColumnOrder(18);

                    b.Property<bool>("IsPolicyFolder")
                        .HasColumnType("INTEGER")
                        .HasColumnOrder(17);

                    b.Property<bool>("IsServiceFolder")
                        .HasColumnType("INTEGER")
                        .HasColumnOrder(20);

                    b.Property<string>("KnownFolderPath")
                        .HasColumnType("TEXT")
                        .HasColumnOrder(19);

                    b.Property<DateTime?>("LastModifiedAt")
                        .HasColumnType("TEXT")
                        .HasColumnOrder(21);

                    b.Property<int>("ManagedType")
                        .HasColumnType("INTEGER")
                        .HasColumnOrder(13);

                    b.Property<DateTime?>("ModifiedAt")
                        .HasColumnType("TEXT")
                        .HasColumnOrder(7);

                    b.Property<long?>("MonitoredFolderId")
                        .HasColumnType("INTEGER")
                        .HasColumnOrder(12);

                    b.Property<int>("MonitoringStatus")
                        .HasColumnType("INTEGER")
                        .HasColumnOrder(14);

                    b.Property<string>("Name")
                        .HasColumnType("TEXT")
                        .HasColumnOrder(3);

                    b.Property<long?>("ParentId")
                        .HasColumnType("INTEGER")
                        .HasColumnOrder(11);

                    b.Property<string>("Path")
                        .HasColumnType("TEXT")
                        .HasColumnOrder(2);

                    b.Property<int>("PersistencyStatus")
                        .HasColumnType("INTEGER")
                        .HasColumnOrder(15);

                    b.Property<DateTime?>("SynchedAt")
                        .HasColumnType("TEXT")
                        .HasColumnOrder(9);

                    b.Property<int>("SynchronizationStatus")
                        .HasColumnType("INTEGER")
                        .HasColumnOrder(16);

                    b.Property<int>("Type")
                        .HasColumnType("INTEGER")
                        .HasColumnOrder(1);

                    b.HasKey("Id");

                    b.HasIndex("Id");

                    b.HasIndex("MonitoredFolderId");

                    b.HasIndex("ParentId");

                    b.ToTable("Folder");
                });

            // Installation has no foreign keys and no indexes besides its key. InstallationStatus,
            // InstallationType and Platform are stored as ints, and CloudId and LicenseCloudId are
            // required longs.
            modelBuilder.Entity("Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.Installation", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasColumnOrder(0);

                    b.Property<long>("CloudId")
                        .HasColumnType("INTEGER");

                    b.Property<int>("InstallationStatus")
                        .HasColumnType("INTEGER");

                    b.Property<int>("InstallationType")
                        .HasColumnType("INTEGER");

                    b.Property<long>("LicenseCloudId")
                        .HasColumnType("INTEGER");

                    b.Property<string>("LocalUserName")
                        .HasColumnType("TEXT");

                    b.Property<bool>("OverwriteExistingFiles")
                        .HasColumnType("INTEGER");

                    b.Property<int>("Platform")
                        .HasColumnType("INTEGER");

                    b.Property<string>("SaveAsFolder")
                        .HasColumnType("TEXT");

                    b.Property<string>("User")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.ToTable("Installation");
                });

            // Each of five folders (desktop, documents, images, music, videos) is held twice: as a
            // path string and as an optional Folder id. Each id is indexed and tied to Folder by
            // its own optional relationship further down, so a path may be set while its Folder
            // link is still null.
            modelBuilder.Entity("Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.KnownUserProfile", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasColumnOrder(0);

                    b.Property<long?>("CloudId")
                        .HasColumnType("INTEGER")
                        .HasColumnOrder(1);

                    b.Property<DateTime>("CreatedAt")
                        .HasColumnType("TEXT")
                        .HasColumnOrder(15);

                    b.Property<DateTime?>("DeletedAt")
                        .HasColumnType("TEXT")
                        .HasColumnOrder(16);

                    b.Property<long?>("DesktopFolderId")
                        .HasColumnType("INTEGER")
                        .HasColumnOrder(6);

                    b.Property<string>("DesktopPath")
                        .HasColumnType("TEXT")
                        .HasColumnOrder(5);

                    b.Property<long?>("DocumentsFolderId")
                        .HasColumnType("INTEGER")
                        .HasColumnOrder(8);

                    b.Property<string>("DocumentsPath")
                        .HasColumnType("TEXT")
                        .HasColumnOrder(7);

                    b.Property<long?>("ImagesFolderId")
                        .HasColumnType("INTEGER")
                        .HasColumnOrder(10);

                    b.Property<string>("ImagesPath")
                        .HasColumnType("TEXT")
                        .HasColumnOrder(9);

                    b.Property<long?>("MusicFolderId")
                        .HasColumnType("INTEGER")
                        .HasColumnOrder(14);

                    b.Property<string>("MusicPath")
                        .HasColumnType("TEXT")
                        .HasColumnOrder(13);

                    b.Property<string>("UserDnsDomain")
                        .HasColumnType("TEXT")
                        .HasColumnOrder(3);

                    b.Property<string>("UserDomain")
                        .HasColumnType("TEXT")
                        .HasColumnOrder(2);

                    // UserName is the only property of this entity marked IsRequired, so it is the
                    // one TEXT column of KnownUserProfile created NOT NULL. A profile with a null
                    // UserName cannot be saved.
                    b.Property<string>("UserName")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnOrder(4);

                    b.Property<long?>("VideosFolderId")
                        .HasColumnType("INTEGER")
                        .HasColumnOrder(12);

                    b.Property<string>("VideosPath")
                        .HasColumnType("TEXT")
                        .HasColumnOrder(11);

                    b.HasKey("Id");

                    b.HasIndex("DesktopFolderId");

                    b.HasIndex("DocumentsFolderId");

                    b.HasIndex("ImagesFolderId");

                    b.HasIndex("MusicFolderId");

                    b.HasIndex("VideosFolderId");

                    b.ToTable("KnownUserProfile");
                });

            // Lookup is the shared principal for the StatusTypeId, ServerTypeId, TaskTypeId and
            // RowStatusTypeId keys in this model. The schema does not tie a key to a particular
            // GroupId, so a status column can point at any Lookup row.
            modelBuilder.Entity("Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.Lookup", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasColumnOrder(0);

                    b.Property<string>("DataType")
                        .HasColumnType("TEXT");

                    b.Property<string>("EnumerationKey")
                        .HasColumnType("TEXT");

                    b.Property<int>("GroupId")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Name")
                        .HasColumnType("TEXT");

                    b.Property<string>("Value")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.ToTable("Lookup");
                });

            // PartInfo rows are parts of an UploadTask, joined by TaskId. TaskId is indexed, but
            // nothing makes TaskId plus PartNumber unique, so the schema does not reject two rows
            // with the same part number for one task.
            modelBuilder.Entity("Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.PartInfo", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasColumnOrder(0);

                    b.Property<string>("ETag")
                        .HasColumnType("TEXT");

                    b.Property<long>("Length")
                        .HasColumnType("INTEGER");

                    b.Property<int>("PartNumber")
                        .HasColumnType("INTEGER");

                    // TaskId here names an UploadTask, not a TaskBase, even though TaskBase is
                    // also a task table. The PartInfo relationship block further down is what
                    // fixes this.
                    b.Property<long>("TaskId")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime?>("UploadedAt")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("TaskId");

                    b.ToTable("PartInfo");
                });

            // Maps to the table ReinstallTasks, a plural name like RestoreTasks and UploadTasks,
            // while the other entities use singular names; any raw SQL must use these exact names.
            // FolderId is an optional, indexed link to Folder.
            modelBuilder.Entity("Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.ReinstallTask", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasColumnOrder(0);

                    b.Property<int>("FilesPage")
                        .HasColumnType("INTEGER");

                    b.Property<long?>("FolderId")
                        .HasColumnType("INTEGER");

                    b.Property<int>("FoldersPage")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("Overwrite")
                        .HasColumnType("INTEGER");

                    b.Property<int>("Stage")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex("FolderId");

                    b.ToTable("ReinstallTasks");
                });

            // Each row belongs to one RestoreTask through the required RestoreTaskId and may name
            // a File through FileId. Processed, Succeded and RetryCount are independent columns,
            // so the schema does not enforce any relation between them.
            modelBuilder.Entity("Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.RestoreData", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasColumnOrder(0);

                    b.Property<long?>("FileId")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("Processed")
                        .HasColumnType("INTEGER");

                    b.Property<long>("RestoreTaskId")
                        .HasColumnType("INTEGER");

                    b.Property<int>("RetryCount")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("Succeded")
                        .HasColumnType("INTEGER");

                    b.Property<long>("VersionNumber")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex("FileId");

                    b.HasIndex("RestoreTaskId");

                    b.ToTable("RestoreData");
                });

            // RestoreOrder has no foreign keys of its own; its items refer back to it from
            // RestoreOrderItem. DatabaseProgress, DownloadProgress and OverallProgress are ints,
            // while Progress on DbBackupHistory and UploadTask is a double.
            modelBuilder.Entity("Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.RestoreOrder", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasColumnOrder(0);

                    b.Property<string>("DatabaseName")
                        .HasColumnType("TEXT")
                        .HasColumnOrder(1);

                    b.Property<int>("DatabaseProgress")
                        .HasColumnType("INTEGER")
                        .HasColumnOrder(12);

                    b.Property<string>("Description")
                        .HasColumnType("TEXT")
                        .HasColumnOrder(10);

                    b.Property<int>("DownloadProgress")
                        .HasColumnType("INTEGER")
                        .HasColumnOrder(11);

                    b.Property<DateTime?>("EndDate")
                        .HasColumnType("TEXT")
                        .HasColumnOrder(7);

                    b.Property<int>("OverallProgress")
                        .HasColumnType("INTEGER")
                        .HasColumnOrder(13);

                    b.Property<string>("Password")
                        .HasColumnType("TEXT")
                        .HasColumnOrder(5);

                    b.Property<string>("ServerAddress")
                        .HasColumnType("TEXT")
                        .HasColumnOrder(3);

                    b.Property<DateTime>("StartDate")
                        .HasColumnType("TEXT")
                        .HasColumnOrder(6);

                    b.Property<int>("Status")
                        .HasColumnType("INTEGER")
                        .HasColumnOrder(8);

                    b.Property<int>("Type")
                        .HasColumnType("INTEGER")
                        .HasColumnOrder(9);

                    b.Property<string>("UserName")
                        .HasColumnType("TEXT")
                        .HasColumnOrder(4);

                    b.HasKey("Id");

                    b.ToTable("RestoreOrder");
                });

            // RestoreOrderId is required and cascades, so deleting a RestoreOrder deletes all of
            // its items. CloudFileId is a plain long with no relationship to File.
            modelBuilder.Entity("Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.RestoreOrderItem", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasColumnOrder(0);

                    b.Property<long>("CloudFileId")
                        .HasColumnType("INTEGER")
                        .HasColumnOrder(2);

                    b.Property<string>("Description")
                        .HasColumnType("TEXT")
                        .HasColumnOrder(9);

                    b.Property<DateTime?>("EndDate")
                        .HasColumnType("TEXT")
                        .HasColumnOrder(4);

                    b.Property<string>("FolderPath")
                        .HasColumnType("TEXT")
                        .HasColumnOrder(6);

                    b.Property<string>("LdfPath")
                        .HasColumnType("TEXT")
                        .HasColumnOrder(8);

                    b.Property<string>("MdfPath")
                        .HasColumnType("TEXT")
                        .HasColumnOrder(7);

                    b.Property<int>("Progress")
                        .HasColumnType("INTEGER")
                        .HasColumnOrder(10);

                    b.Property<long>("RestoreOrderId")
                        .HasColumnType("INTEGER")
                        .HasColumnOrder(1);

                    b.Property<DateTime>("StartDate")
                        .HasColumnType("TEXT")
                        .HasColumnOrder(3);

                    b.Property<int>("Status")
                        .HasColumnType("INTEGER")
                        .HasColumnOrder(5);

                    b.HasKey("Id");

                    b.HasIndex("RestoreOrderId");

                    b.ToTable("RestoreOrderItem");
                });

            // RestoreTask is the principal for RestoreData through the Data collection declared at
            // the end. It has no foreign keys of its own, and Date is a non-nullable DateTime.
            modelBuilder.Entity("Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.RestoreTask", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasColumnOrder(0);

                    b.Property<DateTime>("Date")
                        .HasColumnType("TEXT");

                    b.Property<string>("Destination")
                        .HasColumnType("TEXT");

                    b.Property<bool>("IgnoreNewFiles")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("IsCompleted")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("Overwrite")
                        .HasColumnType("INTEGER");

                    b.Property<string>("RootPath")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.ToTable("RestoreTasks");
                });

            // TaskBase sits in the middle of a cascade chain: it depends on a TaskSchedule and two
            // Lookup rows, all required with cascade, and TaskParameter and DatabaseBackupTask
            // depend on it the same way. Deleting one TaskSchedule row deletes every TaskBase
            // using it, then those tasks' TaskParameter and DatabaseBackupTask rows, then those
            // tasks' DatabaseBackupItem rows and their DbBackupHistory rows.
            modelBuilder.Entity("Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.TaskBase", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasColumnOrder(0);

                    b.Property<long>("CloudId")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Description")
                        .HasColumnType("TEXT");

                    b.Property<bool>("IsEnabled")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Name")
                        .HasColumnType("TEXT");

                    b.Property<long>("StatusTypeId")
                        .HasColumnType("INTEGER");

                    b.Property<long>("TaskScheduleId")
                        .HasColumnType("INTEGER");

                    b.Property<long>("TaskTypeId")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex("StatusTypeId");

                    b.HasIndex("TaskScheduleId");

                    b.HasIndex("TaskTypeId");

                    b.ToTable("TaskBase");
                });

            // A parameter is stored as Name and Value text with DataType beside them as text too.
            // The schema does not check that Value fits DataType. TaskBaseId ties each parameter
            // to its task and is indexed.
            modelBuilder.Entity("Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.TaskParameter", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasColumnOrder(0);

                    b.Property<string>("DataType")
                        .HasColumnType("TEXT");

                    b.Property<string>("Name")
                        .HasColumnType("TEXT");

                    b.Property<long>("TaskBaseId")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Value")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("TaskBaseId");

                    b.ToTable("TaskParameter");
                });

            // TaskSchedule holds a CronString with nullable last and next execution times. It has
            // no foreign keys of its own, but TaskBase depends on it with cascade, so deleting a
            // schedule starts the chain traced at TaskBase.
            modelBuilder.Entity("Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.TaskSchedule", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasColumnOrder(0);

                    b.Property<long>("CloudId")
                        .HasColumnType("INTEGER");

                    b.Property<string>("CronString")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("LastExecutionTime")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("NextExecutionTime")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.ToTable("TaskSchedule");
                });

            // TempArchive references itself: ParentId points to another TempArchive row, per the
            // relationship further down. CloudParentId and ArchiveCloudId are plain nullable longs
            // with no foreign key.
            modelBuilder.Entity("Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.TempArchive", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasColumnOrder(0);

                    b.Property<long?>("ArchiveCloudId")
                        .HasColumnType("INTEGER");

                    b.Property<long?>("CloudParentId")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("IsUploaded")
                        .HasColumnType("INTEGER");

                    b.Property<string>("NativePath")
                        .HasColumnType("TEXT");

                    b.Property<long?>("ParentId")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex("ParentId");

                    b.ToTable("TempArchive");
                });

            // An upload of one File, split into PartInfo rows. CurrentPart, TotalPart and
            // PartionLength are stored values, not computed from the PartInfo rows, so the schema
            // does not keep them consistent with those rows.
            modelBuilder.Entity("Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.UploadTask", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasColumnOrder(0);

                    b.Property<int>("CurrentPart")
                        .HasColumnType("INTEGER");

                    b.Property<string>("FileHash")
                        .HasColumnType("TEXT");

                    b.Property<long>("FileId")
                        .HasColumnType("INTEGER");

                    b.Property<string>("OperationId")
                        .HasColumnType("TEXT");

                    b.Property<string>("OriginalPath")
                        .HasColumnType("TEXT");

                    b.Property<long>("PartionLength")
                        .HasColumnType("INTEGER");

                    b.Property<double>("Progress")
                        .HasColumnType("REAL");

                    b.Property<string>("SignaturePath")
                        .HasColumnType("TEXT");

                    // Same pattern as File.FileVersioningType, but with no HasColumnOrder. An
                    // insert with Status 0 omits the column and gets 0 from the database default,
                    // while a Status of 3 is sent as 3.
                    b.Property<int>("Status")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(0);

                    b.Property<int>("TotalPart")
                        .HasColumnType("INTEGER");

                    b.Property<string>("UploadId")
                        .HasColumnType("TEXT");

                    b.Property<long>("VersionLength")
                        .HasColumnType("INTEGER");

                    b.Property<string>("VersionPath")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("FileId");

                    b.ToTable("UploadTasks");
                });

            // The relationship pass starts here and revisits entities already described above.
            // WithMany() with no name means the principal has no collection back to these items.
            // Because DatabaseBackupTaskId is required with Cascade, and DbBackupHistory cascades
            // from the item, deleting one task removes its items and every history row of those
            // items.
            modelBuilder.Entity("Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.DatabaseBackupItem", b =>
                {
                    b.HasOne("Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File", "BackupFile")
                        .WithMany()
                        .HasForeignKey("BackupFileId");

                    b.HasOne("Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.DatabaseBackupTask", "DatabaseBackupTask")
                        .WithMany()
                        .HasForeignKey("DatabaseBackupTaskId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    // StatusType cascades from Lookup, so deleting a Lookup row that serves as an
                    // item status deletes every item holding that status, not just the link.
                    b.HasOne("Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.Lookup", "StatusType")
                        .WithMany()
                        .HasForeignKey("StatusTypeId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("BackupFile");

                    b.Navigation("DatabaseBackupTask");

                    b.Navigation("StatusType");
                });

            // ServerType and StatusType both point to Lookup with cascade, so deleting one Lookup
            // row can remove tasks through either column. The Task link makes each
            // DatabaseBackupTask depend on a TaskBase row.
            modelBuilder.Entity("Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.DatabaseBackupTask", b =>
                {
                    b.HasOne("Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.Lookup", "ServerType")
                        .WithMany()
                        .HasForeignKey("ServerTypeId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.HasOne("Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.Lookup", "StatusType")
                        .WithMany()
                        .HasForeignKey("StatusTypeId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.HasOne("Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.TaskBase", "Task")
                        .WithMany()
                        .HasForeignKey("TaskId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    // These Navigation calls name the reference properties set up by the HasOne
                    // calls above. A HasOne given null instead of a name, as for PartInfo and
                    // TaskParameter, has no matching Navigation call.
                    b.Navigation("ServerType");

                    b.Navigation("StatusType");

                    b.Navigation("Task");
                });

            modelBuilder.Entity("Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.DbBackupHistory", b =>
                {
                    b.HasOne("Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.DatabaseBackupItem", "DatabaseBackupItem")
                        .WithMany()
                        .HasForeignKey("DatabaseBackupItemId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.HasOne("Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.Lookup", "RowStatusType")
                        .WithMany()
                        .HasForeignKey("RowStatusTypeId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    // StatusType is optional here and sets no OnDelete, so deleting its Lookup row
                    // does not delete history rows; EF Core's default nulls StatusTypeId on
                    // tracked rows instead. RowStatusType just above, by contrast, cascades.
                    b.HasOne("Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.Lookup", "StatusType")
                        .WithMany()
                        .HasForeignKey("StatusTypeId");

                    b.Navigation("DatabaseBackupItem");

                    b.Navigation("RowStatusType");

                    b.Navigation("StatusType");
                });

            modelBuilder.Entity("Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File", b =>
                {
                    // A File's Parent is a Folder, not a File. The link is optional with the
                    // default delete behavior, so deleting a folder through EF Core nulls ParentId
                    // on loaded files rather than deleting them.
                    b.HasOne("Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.Folder", "Parent")
                        .WithMany()
                        .HasForeignKey("ParentId");

                    b.Navigation("Parent");
                });

            modelBuilder.Entity("Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.FileExceptionHistory", b =>
                {
                    // WithMany("ExceptionHistory") pairs this link with the File.ExceptionHistory
                    // collection declared at the end. The explicit Cascade overrides the default
                    // for this optional key.
                    b.HasOne("Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File", "File")
                        .WithMany("ExceptionHistory")
                        .HasForeignKey("FileId")
                        .OnDelete(DeleteBehavior.Cascade);

                    b.Navigation("File");
                });

            modelBuilder.Entity("Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.Folder", b =>
                {
                    // Folder references itself as Parent, optional and without cascade. Deleting a
                    // folder therefore does not delete its subfolders through this link.
                    b.HasOne("Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.Folder", "Parent")
                        .WithMany()
                        .HasForeignKey("ParentId");

                    b.Navigation("Parent");
                });

            modelBuilder.Entity("Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.KnownUserProfile", b =>
                {
                    // Each of the five relationships from one profile to Folder needs its own
                    // navigation name because they all point at the same principal type. None of
                    // them sets cascade, so deleting a Folder does not remove the profile through
                    // these links.
                    b.HasOne("Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.Folder", "DesktopFolder")
                        .WithMany()
                        .HasForeignKey("DesktopFolderId");

                    b.HasOne("Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.Folder", "DocumentsFolder")
                        .WithMany()
                        .HasForeignKey("DocumentsFolderId");

                    b.HasOne("Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.Folder", "ImagesFolder")
                        .WithMany()
                        .HasForeignKey("ImagesFolderId");

                    b.HasOne("Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.Folder", "MusicFolder")
                        .WithMany()
                        .HasForeignKey("MusicFolderId");

                    b.HasOne("Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.Folder", "VideosFolder")
                        .WithMany()
                        .HasForeignKey("VideosFolderId");

                    b.Navigation("DesktopFolder");

                    b.Navigation("DocumentsFolder");

                    b.Navigation("ImagesFolder");

                    b.Navigation("MusicFolder");

                    b.Navigation("VideosFolder");
                });

            modelBuilder.Entity("Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.PartInfo", b =>
                {
                    // Passing null as the navigation name means PartInfo has no property back to
                    // its UploadTask; only the PartInfos collection on UploadTask reaches these
                    // rows. Deleting an UploadTask deletes its parts, and deleting a File deletes
                    // its UploadTask rows and therefore their parts.
                    b.HasOne("Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.UploadTask", null)
                        .WithMany("PartInfos")
                        .HasForeignKey("TaskId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.ReinstallTask", b =>
                {
                    // The ReinstallTask's Folder is optional and sets no OnDelete, so it follows
                    // EF Core's default for optional links.
                    b.HasOne("Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.Folder", "Folder")
                        .WithMany()
                        .HasForeignKey("FolderId");

                    b.Navigation("Folder");
                });

            modelBuilder.Entity("Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.RestoreData", b =>
                {
                    b.HasOne("Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File", "File")
                        .WithMany()
                        .HasForeignKey("FileId");

                    // As with PartInfo, the null name leaves RestoreData without a property back
                    // to its RestoreTask. Deleting a RestoreTask deletes all of its RestoreData
                    // rows, while the File link above has no cascade.
                    b.HasOne("Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.RestoreTask", null)
                        .WithMany("Data")
                        .HasForeignKey("RestoreTaskId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("File");
                });

            modelBuilder.Entity("Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.RestoreOrderItem", b =>
                {
                    // Pairs with the RestoreOrderItems collection declared at the end. Required
                    // with Cascade, so items never outlive their order through EF Core or the
                    // database constraint.
                    b.HasOne("Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.RestoreOrder", "RestoreOrder")
                        .WithMany("RestoreOrderItems")
                        .HasForeignKey("RestoreOrderId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("RestoreOrder");
                });

            modelBuilder.Entity("Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.TaskBase", b =>
                {
                    // TaskType and StatusType both come from Lookup with cascade, and TaskSchedule
                    // cascades too. A TaskBase is therefore deleted when any one of those three
                    // principal rows is deleted.
                    b.HasOne("Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.Lookup", "StatusType")
                        .WithMany()
                        .HasForeignKey("StatusTypeId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.HasOne("Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.TaskSchedule", "TaskSchedule")
                        .WithMany()
                        .HasForeignKey("TaskScheduleId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.HasOne("Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.Lookup", "TaskType")
                        .WithMany()
                        .HasForeignKey("TaskTypeId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("StatusType");

                    b.Navigation("TaskSchedule");

                    b.Navigation("TaskType");
                });

            modelBuilder.Entity("Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.TaskParameter", b =>
                {
                    // TaskParameter has no property back to its TaskBase; the task reaches its
                    // parameters only through the TaskParameters collection declared at the end.
                    // Deleting a task deletes its parameters.
                    b.HasOne("Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.TaskBase", null)
                        .WithMany("TaskParameters")
                        .HasForeignKey("TaskBaseId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.TempArchive", b =>
                {
                    // A TempArchive whose ParentId is null is a root. With the default delete
                    // behavior, removing a parent through EF Core nulls the ParentId of its loaded
                    // children instead of deleting them.
                    b.HasOne("Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.TempArchive", "Parent")
                        .WithMany()
                        .HasForeignKey("ParentId");

                    b.Navigation("Parent");
                });

            modelBuilder.Entity("Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.UploadTask", b =>
                {
                    // Each UploadTask requires a File and is deleted along with it, and that
                    // deletion in turn cascades to the task's PartInfo rows.
                    b.HasOne("Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File", "File")
                        .WithMany()
                        .HasForeignKey("FileId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("File");
                });

            // This last pass declares the collection navigations on principal entities, each
            // matching a WithMany name used above: ExceptionHistory here, then RestoreOrderItems,
            // Data, TaskParameters and PartInfos.
            modelBuilder.Entity("Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File", b =>
                {
                    b.Navigation("ExceptionHistory");
                });

            modelBuilder.Entity("Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.RestoreOrder", b =>
                {
                    b.Navigation("RestoreOrderItems");
                });

            modelBuilder.Entity("Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.RestoreTask", b =>
                {
                    b.Navigation("Data");
                });

            modelBuilder.Entity("Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.TaskBase", b =>
                {
                    b.Navigation("TaskParameters");
                });

            modelBuilder.Entity("Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.UploadTask", b =>
                {
                    b.Navigation("PartInfos");
                });
#pragma warning restore 612, 618
        }
    }
}
