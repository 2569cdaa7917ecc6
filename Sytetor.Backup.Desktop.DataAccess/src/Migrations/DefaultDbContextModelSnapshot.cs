/*
 * Describes to Entity Framework Core the full database model for the DefaultDbContext: every
 * table, column, key, index and foreign-key relationship of the SQLite store. The column types are
 * SQLite ones: INTEGER, TEXT and REAL. BuildModel works in three passes over the same builder. The
 * first declares each entity's columns, primary key, indexes and table name. The second wires the
 * foreign keys and reference navigations between entities. The third attaches the collection
 * navigations on the principal side. The migrations tooling compares the live model against this
 * description to work out what the next migration must change, so any edit here alters that next
 * migration.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Sytetor.Backup.Desktop.DataAccess.DatabaseContext;

#nullable disable

namespace Sytetor.Backup.Desktop.DataAccess.Migrations
{
    /// <summary>
    /// The attribute binds this model to DefaultDbContext. The migrations tooling finds the
    /// description that belongs to a context by this link.
    /// </summary>
    [DbContext(typeof(DefaultDbContext))]
    internal class DefaultDbContextModelSnapshot : ModelSnapshot
    {
        /// <summary>
        /// Entities are addressed by their full type name as a string rather than by CLR type, so
        /// this model is built without touching the entity classes. Columns, keys and indexes for
        /// every entity come first, then the HasOne/WithMany relationships, then the collection
        /// navigations. An entity can be referred to by name in a relationship only because it has
        /// already been declared in the first section.
        /// </summary>
        protected override void BuildModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            // Records the EF Core product version string as a model annotation. It describes the
            // model only and adds no column or table.
            modelBuilder.HasAnnotation("ProductVersion", "7.0.20");

            // Configuration is a free-form store of Key/Value pairs, each tagged with a DataType
            // string. It has no index and no relationship. Nothing in the schema stops two rows
            // from sharing the same Key, so anything that must be unique has to be kept unique by
            // the code that writes the rows.
            modelBuilder.Entity("Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.Configuration", b =>
                {
                    // Every entity in this model uses this same key shape: a long Id in an INTEGER
                    // column that the database fills on insert, pinned as the first column. A new
                    // entity therefore carries Id 0 until SaveChanges writes the row and reads
                    // back the assigned value.
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasColumnOrder(0);

                    // Under #nullable disable, and with no IsRequired call, string columns such as
                    // DataType, Key and Value are nullable. A row with a null Key or Value is
                    // valid at the schema level.
                    b.Property<string>("DataType")
                        .HasColumnType("TEXT");

                    b.Property<string>("Key")
                        .HasColumnType("TEXT");

                    b.Property<string>("Value")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.ToTable("Configuration");
                });

            // DatabaseBackupItem points to the DatabaseBackupTask it belongs to, to a Lookup row
            // for its status, and optionally to the File entity holding the backup. The
            // relationships section further down makes the first two required with cascade delete
            // and leaves BackupFile optional.
            modelBuilder.Entity("Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.DatabaseBackupItem", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasColumnOrder(0);

                    // The long? type makes BackupFileId nullable, so an item can exist before any
                    // File row is linked to it.
                    b.Property<long?>("BackupFileId")
                        .HasColumnType("INTEGER");

                    // CloudId is a plain INTEGER here with no relationship attached. The schema
                    // does not check it against any table.
                    b.Property<long>("CloudId")
                        .HasColumnType("INTEGER");

                    b.Property<long>("DatabaseBackupTaskId")
                        .HasColumnType("INTEGER");

                    b.Property<string>("DbName")
                        .HasColumnType("TEXT");

                    // Booleans are kept in INTEGER columns, with false stored as 0 and true as 1,
                    // because SQLite has no separate boolean type.
                    b.Property<bool>("IsBackupEnabled")
                        .HasColumnType("INTEGER");

                    b.Property<string>("LastErrorMessage")
                        .HasColumnType("TEXT");

                    // DateTime values, nullable or not, are kept as TEXT in this SQLite model. Any
                    // SQL comparison or index on these columns works on their text form.
                    b.Property<DateTime?>("LastExecutionTime")
                        .HasColumnType("TEXT");

                    b.Property<string>("OriginalPath")
                        .HasColumnType("TEXT");

                    // StatusDate is a non-nullable DateTime, so an entity saved without setting it
                    // stores DateTime.MinValue rather than NULL.
                    b.Property<DateTime>("StatusDate")
                        .HasColumnType("TEXT");

                    b.Property<long>("StatusTypeId")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    // Each foreign-key column in this entity gets its own non-unique index.
                    // Lookups from a task, file or status to their items can then seek instead of
                    // scanning the table.
                    b.HasIndex("BackupFileId");

                    b.HasIndex("DatabaseBackupTaskId");

                    b.HasIndex("StatusTypeId");

                    b.ToTable("DatabaseBackupItem");
                });

            // DatabaseBackupTask holds connection details (ServerAddress, UserName, Password,
            // DatabaseFilePath) and progress fields. It references a generic TaskBase through
            // TaskId and two Lookup rows through ServerTypeId and StatusTypeId.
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

                    // CompletedAndTotal is stored as free text, not as two numbers. The schema
                    // neither parses nor checks its contents.
                    b.Property<string>("CompletedAndTotal")
                        .HasColumnType("TEXT");

                    b.Property<string>("DatabaseFilePath")
                        .HasColumnType("TEXT");

                    // A nullable TimeSpan is stored as TEXT, so a null duration becomes NULL and a
                    // set one is written in its text form.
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

                    // TaskId is non-nullable and, in the relationships section, required with
                    // cascade delete. A DatabaseBackupTask cannot be saved without a TaskBase row,
                    // and it is removed when that row is deleted.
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

            // DbBackupHistory keeps one row per run of a DatabaseBackupItem, with its start time,
            // duration, length and progress. It has two links to Lookup: a required
            // RowStatusTypeId and an optional StatusTypeId.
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

                    // Duration and Length are plain long values in INTEGER columns. Their units
                    // are fixed by the code that writes them, not by the schema.
                    b.Property<long>("Duration")
                        .HasColumnType("INTEGER");

                    b.Property<long>("Length")
                        .HasColumnType("INTEGER");

                    // Progress is a double stored in a REAL column, so fractional values such as
                    // 0.5 or 42.7 keep their fraction.
                    b.Property<double>("Progress")
                        .HasColumnType("REAL");

                    b.Property<long>("RowStatusTypeId")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime>("StartTime")
                        .HasColumnType("TEXT");

                    // StatusTypeId is long? and RowStatusTypeId is long. A history row can
                    // therefore lack a status, but it must always have a row status.
                    b.Property<long?>("StatusTypeId")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex("DatabaseBackupItemId");

                    b.HasIndex("RowStatusTypeId");

                    b.HasIndex("StatusTypeId");

                    b.ToTable("DbBackupHistory");
                });

            // File sets an explicit column order on every property, and the order only fixes where
            // each column sits when the table is created. Reading the numbers: Id is 0, Type 1,
            // Path 2, Name 3, Extension 4 and Length 5, followed by the dates from 6 to 9, the
            // links from 10 to 12, the statuses from 13 to 16, and the versioning and hash fields
            // from 17 up.
            modelBuilder.Entity("Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasColumnOrder(0);

                    // Column order values only rank columns against each other and need not run
                    // without gaps. For example, LastBaseSignatureHash is 21 and
                    // VersionLimitingLevel is 25, yet they are still laid out one after the other.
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

                    // This int column has a database default of 0 and is generated on add. On
                    // insert, EF leaves out a property that still holds the CLR default, so the
                    // database fills it in. For example, a File saved with FileVersioningType 0
                    // gets the default 0, while one saved with 2 has 2 written as given.
                    b.Property<int>("FileVersioningType")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasColumnOrder(26)
                        .HasDefaultValue(0);

                    // Hash, SignatureId, SignatureHash and LastBaseSignatureHash are all nullable
                    // TEXT with no index, so a query that filters on any of them scans the File
                    // table.
                    b.Property<string>("Hash")
                        .HasColumnType("TEXT")
                        .HasColumnOrder(18);

                    b.Property<string>("LastBaseSignatureHash")
                        .HasColumnType("TEXT")
                        .HasColumnOrder(21);

                    b.Property<long>("Length")
                        .HasColumnType("INTEGER")
                        .HasColumnOrder(5);

                    b.Property<int>("ManagedType")
                        .HasColumnType("INTEGER")
                        .HasColumnOrder(13);

                    b.Property<DateTime?>("ModifiedAt")
                        .HasColumnType("TEXT")
                        .HasColumnOrder(7);

                    // MonitoredFolderId is an indexed long? but has no relationship in this model.
                    // The database does not check it against the Folder table or any other.
                    b.Property<long?>("MonitoredFolderId")
                        .HasColumnType("INTEGER")
                        .HasColumnOrder(12);

                    b.Property<int>("MonitoringStatus")
                        .HasColumnType("INTEGER")
                        .HasColumnOrder(14);

                    b.Property<string>("Name")
                        .HasColumnType("TEXT")
                        .HasColumnOrder(3);

                    // ParentId is the nullable key that the relationships section ties to Folder,
                    // not to File. A file's parent is always a Folder row, and a null ParentId
                    // means no parent.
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

                    // A nullable Guid is stored as TEXT at the last position, 27. Rows without a
                    // value keep NULL.
                    b.Property<Guid?>("Uuid")
                        .HasColumnType("TEXT")
                        .HasColumnOrder(27);

                    b.Property<int>("VersionLimitingLevel")
                        .HasColumnType("INTEGER")
                        .HasColumnOrder(25);

                    // VersionNumber is a non-nullable int, so a newly added File starts at 0
                    // unless the caller sets a value.
                    b.Property<int>("VersionNumber")
                        .HasColumnType("INTEGER")
                        .HasColumnOrder(17);

                    b.HasKey("Id");

                    b.HasIndex("Id");

                    b.HasIndex("MonitoredFolderId");

                    b.HasIndex("ParentId");

                    // The composite index is sorted by DeletedAt first and by SynchedAt within it.
                    // A filter on DeletedAt alone, or on both columns (for example rows where both
                    // are NULL), can seek through it. A filter on SynchedAt alone cannot use its
                    // leading column.
                    b.HasIndex("DeletedAt", "SynchedAt");

                    b.ToTable("File");
                });

            // FileExceptionHistory logs a problem against a path, optionally linked to a File
            // through FileId. Type is an int code and CreatedDate marks when the row was added.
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

                    // FileId is nullable, so an exception can be recorded for a path that has no
                    // File row. The relationships section still cascades deletes from File to the
                    // rows that do have one.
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

            // FileHistory records a ChangeType and ChangeDate for a file. Its FileId is
            // non-nullable and indexed, but no relationship in this model ties it to File, so
            // deleting a File leaves these rows in place.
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

                    // The ChangeDate index serves date-range or date-ordered scans of the change
                    // log without reading every row.
                    b.HasIndex("ChangeDate");

                    b.HasIndex("FileId");

                    b.ToTable("FileHistory");
                });

            // Folder reuses the same column positions as File for the fields the two share, such
            // as Path at 2, CloudId at 10 and ParentId at 11. It then adds its own flags from 17
            // up.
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

                    // Order values are counted per table. Position 18 is IsKnownFolder here and
                    // Hash in File, and neither affects the other.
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

                    // LastModifiedAt is a nullable DateTime that sits beside ModifiedAt. They are
                    // separate columns at positions 21 and 7.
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

            // Installation has no indexes and no relationships. CloudId and LicenseCloudId are
            // plain numbers that the schema does not check.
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

                    // LocalUserName, User and SaveAsFolder are nullable TEXT, so an Installation
                    // row can be saved with any of them empty.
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

            // KnownUserProfile pairs each well-known folder's path with an optional link to its
            // Folder row. The column orders put each path just before its id: DesktopPath at 5
            // then DesktopFolderId at 6, DocumentsPath at 7 then DocumentsFolderId at 8, and so on
            // up to MusicFolderId at 14.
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

                    // UserName is the only column in this model marked IsRequired, so it is
                    // created NOT NULL. Saving a profile with a null UserName fails, while every
                    // other string column in the model accepts NULL.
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

                    // Each of the five folder-id columns is indexed on its own because each one is
                    // the foreign key of a separate relationship to Folder.
                    b.HasIndex("DesktopFolderId");

                    b.HasIndex("DocumentsFolderId");

                    b.HasIndex("ImagesFolderId");

                    b.HasIndex("MusicFolderId");

                    b.HasIndex("VideosFolderId");

                    b.ToTable("KnownUserProfile");
                });

            // Lookup is a generic typed name/value table grouped by GroupId. Several entities
            // point to it for status, server type and task type. Through the required links,
            // deleting a Lookup row cascades to every DatabaseBackupItem, DatabaseBackupTask,
            // DbBackupHistory row status and TaskBase that refers to it.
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

                    // GroupId is a non-nullable int with no index, so a query that picks out one
                    // group of lookups scans the whole table.
                    b.Property<int>("GroupId")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Name")
                        .HasColumnType("TEXT");

                    b.Property<string>("Value")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.ToTable("Lookup");
                });

            // PartInfo stores one uploaded part of an UploadTask: its number, length, ETag and
            // upload time. TaskId is the required key to that task.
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

                    // PartNumber is a plain int with no unique index, so the schema allows two
                    // rows with the same number for one task.
                    b.Property<int>("PartNumber")
                        .HasColumnType("INTEGER");

                    b.Property<long>("TaskId")
                        .HasColumnType("INTEGER");

                    // UploadedAt is nullable, so a part row can exist before the part has been
                    // sent.
                    b.Property<DateTime?>("UploadedAt")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("TaskId");

                    b.ToTable("PartInfo");
                });

            // ReinstallTask tracks how far a reinstall has progressed through Stage and separate
            // page counters for files and folders. It can optionally be tied to a Folder.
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

                    // The table name ReinstallTasks differs from the entity name, so raw SQL must
                    // use the plural name. RestoreTasks and UploadTasks follow the same pattern.
                    b.ToTable("ReinstallTasks");
                });

            // RestoreData is one file-version entry inside a RestoreTask. It holds the version
            // number, whether it was processed, whether it succeeded and how many retries it has
            // used. The link to the task is required; the link to File is optional.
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

                    // RetryCount is a non-nullable int that starts at 0 for a new row. Nothing in
                    // the schema caps its value.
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

            // RestoreOrder gives every column an explicit position. The connection details come
            // first (DatabaseName at 1, ServerAddress at 3, UserName at 4, Password at 5), then
            // the dates and status, then the three progress counters at 11 to 13.
            modelBuilder.Entity("Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.RestoreOrder", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasColumnOrder(0);

                    b.Property<string>("DatabaseName")
                        .HasColumnType("TEXT")
                        .HasColumnOrder(1);

                    // DatabaseProgress, DownloadProgress and OverallProgress are ints. Unlike the
                    // REAL Progress columns elsewhere, they drop any fraction.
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

            // RestoreOrderItem is one cloud file restored as part of a RestoreOrder, with its
            // target FolderPath and the MdfPath and LdfPath it uses. RestoreOrderId sits at
            // position 1 right after the key and is the required parent link.
            modelBuilder.Entity("Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.RestoreOrderItem", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasColumnOrder(0);

                    // CloudFileId is a required long with no relationship, so the database does
                    // not check it against any table.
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

            // RestoreTask describes one restore run: destination, root path, overwrite and
            // ignore-new-files flags, and completion. Its RestoreData rows are reached through the
            // Data collection set up near the end.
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

            // TaskBase is the shared task record. It has three required links: to Lookup for
            // StatusType, to Lookup for TaskType, and to TaskSchedule. DatabaseBackupTask and
            // TaskParameter both hang off it with cascade delete.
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

                    // IsEnabled is a non-nullable bool, so a new task is saved as disabled (0)
                    // unless it is set.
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

            // TaskParameter is a typed name/value pair owned by one TaskBase through TaskBaseId.
            // It has no navigation back to its task, so code reaches it from the task's
            // TaskParameters collection.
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

            // TaskSchedule stores a cron expression as text together with the last and next run
            // times. Nothing here checks that CronString parses.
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

            // TempArchive forms a tree through the optional ParentId link to another TempArchive.
            // CloudParentId and ArchiveCloudId are plain numbers with no relationship.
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

            // UploadTask tracks a chunked upload of one File: the part count, the current part,
            // the partition and version lengths, the signature and version paths, and progress.
            // Its PartInfo rows hang off it with cascade delete.
            modelBuilder.Entity("Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.UploadTask", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasColumnOrder(0);

                    // CurrentPart and TotalPart are plain ints. The schema does not require
                    // CurrentPart to stay within TotalPart.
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

                    // Status works like FileVersioningType: when the property holds 0 on insert,
                    // the column is left out and the database default 0 applies. Any other value
                    // is written as given.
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

            // From here on each block only adds relationships to entities already declared above.
            // HasOne gives the principal type and the reference navigation name, WithMany gives
            // the collection on the principal, or none, and HasForeignKey names the column
            // declared earlier.
            modelBuilder.Entity("Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.DatabaseBackupItem", b =>
                {
                    // BackupFile is optional and not set to cascade, so deleting a File does not
                    // delete the DatabaseBackupItem that points to it.
                    b.HasOne("Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File", "BackupFile")
                        .WithMany()
                        .HasForeignKey("BackupFileId");

                    // Required with cascade delete. Deleting a DatabaseBackupTask removes its
                    // items, and each removed item then removes its DbBackupHistory rows through
                    // the cascade set up for that entity further down.
                    b.HasOne("Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.DatabaseBackupTask", "DatabaseBackupTask")
                        .WithMany()
                        .HasForeignKey("DatabaseBackupTaskId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.HasOne("Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.Lookup", "StatusType")
                        .WithMany()
                        .HasForeignKey("StatusTypeId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    // Navigation marks BackupFile, DatabaseBackupTask and StatusType as the
                    // reference properties that carry these three relationships, so EF can load
                    // them by name.
                    b.Navigation("BackupFile");

                    b.Navigation("DatabaseBackupTask");

                    b.Navigation("StatusType");
                });

            modelBuilder.Entity("Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.DatabaseBackupTask", b =>
                {
                    // ServerType and StatusType both point at Lookup. Two relationships to the
                    // same principal are kept apart by their different foreign-key columns.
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

                    // Task ties this row to TaskBase with cascade delete. Tracing one chain:
                    // deleting a TaskSchedule removes its TaskBase rows, which removes their
                    // DatabaseBackupTask rows, which removes their items, which removes those
                    // items' history.
                    b.HasOne("Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.TaskBase", "Task")
                        .WithMany()
                        .HasForeignKey("TaskId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("ServerType");

                    b.Navigation("StatusType");

                    b.Navigation("Task");
                });

            modelBuilder.Entity("Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.DbBackupHistory", b =>
                {
                    // History rows are required children of a DatabaseBackupItem and are deleted
                    // along with it.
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

                    // StatusType is the optional second link to Lookup. No delete behavior is set,
                    // unlike the required RowStatusType link above it.
                    b.HasOne("Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.Lookup", "StatusType")
                        .WithMany()
                        .HasForeignKey("StatusTypeId");

                    b.Navigation("DatabaseBackupItem");

                    b.Navigation("RowStatusType");

                    b.Navigation("StatusType");
                });

            modelBuilder.Entity("Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File", b =>
                {
                    // The principal is Folder even though the dependent is File. A file's Parent
                    // navigation therefore loads a Folder, and Folder has no collection of its
                    // files.
                    b.HasOne("Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.Folder", "Parent")
                        .WithMany()
                        .HasForeignKey("ParentId");

                    b.Navigation("Parent");
                });

            modelBuilder.Entity("Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.FileExceptionHistory", b =>
                {
                    // The link is optional because FileId is nullable, yet it cascades. Deleting a
                    // File removes the exception rows that refer to it and leaves the unlinked
                    // ones.
                    b.HasOne("Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File", "File")
                        .WithMany("ExceptionHistory")
                        .HasForeignKey("FileId")
                        .OnDelete(DeleteBehavior.Cascade);

                    b.Navigation("File");
                });

            modelBuilder.Entity("Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.Folder", b =>
                {
                    // Folder refers to itself to form the folder tree. The link is optional, so
                    // root folders have a null ParentId.
                    b.HasOne("Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.Folder", "Parent")
                        .WithMany()
                        .HasForeignKey("ParentId");

                    b.Navigation("Parent");
                });

            modelBuilder.Entity("Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.KnownUserProfile", b =>
                {
                    // Five separate optional relationships to Folder, one per well-known folder.
                    // Because WithMany is empty each time, Folder gets no back-collection for any
                    // of them.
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
                    // The null navigation name means PartInfo has no reference to its UploadTask.
                    // The task's PartInfos collection is the only way to reach these rows, and
                    // deleting the task deletes them.
                    b.HasOne("Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.UploadTask", null)
                        .WithMany("PartInfos")
                        .HasForeignKey("TaskId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.ReinstallTask", b =>
                {
                    // The Folder link is optional and not cascading, so a reinstall task can also
                    // exist without a folder.
                    b.HasOne("Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.Folder", "Folder")
                        .WithMany()
                        .HasForeignKey("FolderId");

                    b.Navigation("Folder");
                });

            modelBuilder.Entity("Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.RestoreData", b =>
                {
                    // File is an optional reference. RestoreTask is a required owner with no
                    // reference navigation, and its Data collection is how the rows are reached.
                    b.HasOne("Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File", "File")
                        .WithMany()
                        .HasForeignKey("FileId");

                    b.HasOne("Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.RestoreTask", null)
                        .WithMany("Data")
                        .HasForeignKey("RestoreTaskId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("File");
                });

            modelBuilder.Entity("Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.RestoreOrderItem", b =>
                {
                    // Required with cascade delete: removing a RestoreOrder removes all of its
                    // RestoreOrderItems. Both sides can navigate, through RestoreOrder and
                    // RestoreOrderItems.
                    b.HasOne("Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.RestoreOrder", "RestoreOrder")
                        .WithMany("RestoreOrderItems")
                        .HasForeignKey("RestoreOrderId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("RestoreOrder");
                });

            modelBuilder.Entity("Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.TaskBase", b =>
                {
                    // Both StatusType and TaskType point at Lookup and cascade. Deleting either
                    // Lookup row therefore removes the TaskBase, and through it that task's
                    // parameters and database backup tasks.
                    b.HasOne("Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.Lookup", "StatusType")
                        .WithMany()
                        .HasForeignKey("StatusTypeId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    // Every TaskBase must have a TaskSchedule. Deleting the schedule deletes every
                    // task that uses it.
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
                    // Parameters belong to exactly one TaskBase and go with it on delete. The
                    // empty navigation name means a parameter cannot reach its task directly.
                    b.HasOne("Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.TaskBase", null)
                        .WithMany("TaskParameters")
                        .HasForeignKey("TaskBaseId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.TempArchive", b =>
                {
                    // The optional self-reference lets archives nest, and a null ParentId marks a
                    // top-level archive.
                    b.HasOne("Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.TempArchive", "Parent")
                        .WithMany()
                        .HasForeignKey("ParentId");

                    b.Navigation("Parent");
                });

            modelBuilder.Entity("Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.UploadTask", b =>
                {
                    // Each UploadTask needs a File and is removed with it. Deleting a File
                    // therefore removes its upload tasks and, through them, their PartInfo rows.
                    b.HasOne("Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File", "File")
                        .WithMany()
                        .HasForeignKey("FileId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("File");
                });

            // The last pass names the collection navigations declared by the WithMany calls above.
            // Each must match the string given there, here ExceptionHistory.
            modelBuilder.Entity("Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File", b =>
                {
                    b.Navigation("ExceptionHistory");
                });

            // RestoreOrderItems must match the WithMany("RestoreOrderItems") name used in the
            // RestoreOrderItem relationship.
            modelBuilder.Entity("Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.RestoreOrder", b =>
                {
                    b.Navigation("RestoreOrderItems");
                });

            // Data is the collection through which a RestoreTask holds its RestoreData rows,
            // matching WithMany("Data").
            modelBuilder.Entity("Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.RestoreTask", b =>
                {
                    b.Navigation("Data");
                });

            // TaskParameters matches WithMany("TaskParameters") and is the only path from a task
            // to its parameters.
            modelBuilder.Entity("Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.TaskBase", b =>
                {
                    b.Navigation("TaskParameters");
                });

            // PartInfos matches WithMany("PartInfos") and is the only navigation between an upload
            // task and its parts.
            modelBuilder.Entity("Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.UploadTask", b =>
                {
                    b.Navigation("PartInfos");
                });
#pragma warning restore 612, 618
        }
    }
}
