using Sytetor.Backup.Desktop.Interoperability.Base.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Factory;

namespace Sytetor.Backup.Desktop.DataAccess.Context;

/// <summary>
/// The data access layer's object factory: the scripts the data access service runs when it makes
/// sure the databases exist.
/// </summary>
public class DataAccessObjectFactory : ObjectFactory, IDataAccessObjectFactory
{
    /// <summary>
    /// The tables of Quartz's ADO.NET job store on SQLite (quartz.db), as quartz.config names it; run on an
    /// existing file (an installation's reset) it drops the old tables first.
    /// </summary>
    public string QuartzDatabaseCreateScript => """
        DROP TABLE IF EXISTS QRTZ_FIRED_TRIGGERS; DROP TABLE IF EXISTS QRTZ_PAUSED_TRIGGER_GRPS;
        DROP TABLE IF EXISTS QRTZ_SCHEDULER_STATE; DROP TABLE IF EXISTS QRTZ_LOCKS; DROP TABLE IF EXISTS QRTZ_SIMPLE_TRIGGERS;
        DROP TABLE IF EXISTS QRTZ_SIMPROP_TRIGGERS; DROP TABLE IF EXISTS QRTZ_CRON_TRIGGERS; DROP TABLE IF EXISTS QRTZ_BLOB_TRIGGERS;
        DROP TABLE IF EXISTS QRTZ_TRIGGERS; DROP TABLE IF EXISTS QRTZ_JOB_DETAILS; DROP TABLE IF EXISTS QRTZ_CALENDARS;
        CREATE TABLE QRTZ_JOB_DETAILS (
            SCHED_NAME NVARCHAR(120) NOT NULL,
            JOB_NAME NVARCHAR(150) NOT NULL,
            JOB_GROUP NVARCHAR(150) NOT NULL,
            DESCRIPTION NVARCHAR(250) NULL,
            JOB_CLASS_NAME NVARCHAR(250) NOT NULL,
            IS_DURABLE BIT NOT NULL,
            IS_NONCONCURRENT BIT NOT NULL,
            IS_UPDATE_DATA BIT NOT NULL,
            REQUESTS_RECOVERY BIT NOT NULL,
            JOB_DATA BLOB NULL,
            PRIMARY KEY (SCHED_NAME, JOB_NAME, JOB_GROUP)
        );
        CREATE TABLE QRTZ_TRIGGERS (
            SCHED_NAME NVARCHAR(120) NOT NULL,
            TRIGGER_NAME NVARCHAR(150) NOT NULL,
            TRIGGER_GROUP NVARCHAR(150) NOT NULL,
            JOB_NAME NVARCHAR(150) NOT NULL,
            JOB_GROUP NVARCHAR(150) NOT NULL,
            DESCRIPTION NVARCHAR(250) NULL,
            NEXT_FIRE_TIME BIGINT NULL,
            PREV_FIRE_TIME BIGINT NULL,
            PRIORITY INTEGER NULL,
            TRIGGER_STATE NVARCHAR(16) NOT NULL,
            TRIGGER_TYPE NVARCHAR(8) NOT NULL,
            START_TIME BIGINT NOT NULL,
            END_TIME BIGINT NULL,
            CALENDAR_NAME NVARCHAR(200) NULL,
            MISFIRE_INSTR INTEGER NULL,
            JOB_DATA BLOB NULL,
            PRIMARY KEY (SCHED_NAME, TRIGGER_NAME, TRIGGER_GROUP),
            FOREIGN KEY (SCHED_NAME, JOB_NAME, JOB_GROUP) REFERENCES QRTZ_JOB_DETAILS (SCHED_NAME, JOB_NAME, JOB_GROUP)
        );
        CREATE TABLE QRTZ_SIMPLE_TRIGGERS (
            SCHED_NAME NVARCHAR(120) NOT NULL,
            TRIGGER_NAME NVARCHAR(150) NOT NULL,
            TRIGGER_GROUP NVARCHAR(150) NOT NULL,
            REPEAT_COUNT BIGINT NOT NULL,
            REPEAT_INTERVAL BIGINT NOT NULL,
            TIMES_TRIGGERED BIGINT NOT NULL,
            PRIMARY KEY (SCHED_NAME, TRIGGER_NAME, TRIGGER_GROUP),
            FOREIGN KEY (SCHED_NAME, TRIGGER_NAME, TRIGGER_GROUP) REFERENCES QRTZ_TRIGGERS (SCHED_NAME, TRIGGER_NAME, TRIGGER_GROUP) ON DELETE CASCADE
        );
        CREATE TABLE QRTZ_SIMPROP_TRIGGERS (
            SCHED_NAME NVARCHAR(120) NOT NULL,
            TRIGGER_NAME NVARCHAR(150) NOT NULL,
            TRIGGER_GROUP NVARCHAR(150) NOT NULL,
            STR_PROP_1 NVARCHAR(512) NULL,
            STR_PROP_2 NVARCHAR(512) NULL,
            STR_PROP_3 NVARCHAR(512) NULL,
            INT_PROP_1 INT NULL,
            INT_PROP_2 INT NULL,
            LONG_PROP_1 BIGINT NULL,
            LONG_PROP_2 BIGINT NULL,
            DEC_PROP_1 NUMERIC NULL,
            DEC_PROP_2 NUMERIC NULL,
            BOOL_PROP_1 BIT NULL,
            BOOL_PROP_2 BIT NULL,
            TIME_ZONE_ID NVARCHAR(80) NULL,
            PRIMARY KEY (SCHED_NAME, TRIGGER_NAME, TRIGGER_GROUP),
            FOREIGN KEY (SCHED_NAME, TRIGGER_NAME, TRIGGER_GROUP) REFERENCES QRTZ_TRIGGERS (SCHED_NAME, TRIGGER_NAME, TRIGGER_GROUP) ON DELETE CASCADE
        );
        CREATE TABLE QRTZ_CRON_TRIGGERS (
            SCHED_NAME NVARCHAR(120) NOT NULL,
            TRIGGER_NAME NVARCHAR(150) NOT NULL,
            TRIGGER_GROUP NVARCHAR(150) NOT NULL,
            CRON_EXPRESSION NVARCHAR(250) NOT NULL,
            TIME_ZONE_ID NVARCHAR(80),
            PRIMARY KEY (SCHED_NAME, TRIGGER_NAME, TRIGGER_GROUP),
            FOREIGN KEY (SCHED_NAME, TRIGGER_NAME, TRIGGER_GROUP) REFERENCES QRTZ_TRIGGERS (SCHED_NAME, TRIGGER_NAME, TRIGGER_GROUP) ON DELETE CASCADE
        );
        CREATE TABLE QRTZ_BLOB_TRIGGERS (
            SCHED_NAME NVARCHAR(120) NOT NULL,
            TRIGGER_NAME NVARCHAR(150) NOT NULL,
            TRIGGER_GROUP NVARCHAR(150) NOT NULL,
            BLOB_DATA BLOB NULL,
            PRIMARY KEY (SCHED_NAME, TRIGGER_NAME, TRIGGER_GROUP),
            FOREIGN KEY (SCHED_NAME, TRIGGER_NAME, TRIGGER_GROUP) REFERENCES QRTZ_TRIGGERS (SCHED_NAME, TRIGGER_NAME, TRIGGER_GROUP) ON DELETE CASCADE
        );
        CREATE TABLE QRTZ_CALENDARS (
            SCHED_NAME NVARCHAR(120) NOT NULL,
            CALENDAR_NAME NVARCHAR(200) NOT NULL,
            CALENDAR BLOB NOT NULL,
            PRIMARY KEY (SCHED_NAME, CALENDAR_NAME)
        );
        CREATE TABLE QRTZ_PAUSED_TRIGGER_GRPS (
            SCHED_NAME NVARCHAR(120) NOT NULL,
            TRIGGER_GROUP NVARCHAR(150) NOT NULL,
            PRIMARY KEY (SCHED_NAME, TRIGGER_GROUP)
        );
        CREATE TABLE QRTZ_FIRED_TRIGGERS (
            SCHED_NAME NVARCHAR(120) NOT NULL,
            ENTRY_ID NVARCHAR(140) NOT NULL,
            TRIGGER_NAME NVARCHAR(150) NOT NULL,
            TRIGGER_GROUP NVARCHAR(150) NOT NULL,
            INSTANCE_NAME NVARCHAR(200) NOT NULL,
            FIRED_TIME BIGINT NOT NULL,
            SCHED_TIME BIGINT NOT NULL,
            PRIORITY INTEGER NOT NULL,
            STATE NVARCHAR(16) NOT NULL,
            JOB_NAME NVARCHAR(150) NULL,
            JOB_GROUP NVARCHAR(150) NULL,
            IS_NONCONCURRENT BIT NULL,
            REQUESTS_RECOVERY BIT NULL,
            PRIMARY KEY (SCHED_NAME, ENTRY_ID)
        );
        CREATE TABLE QRTZ_SCHEDULER_STATE (
            SCHED_NAME NVARCHAR(120) NOT NULL,
            INSTANCE_NAME NVARCHAR(200) NOT NULL,
            LAST_CHECKIN_TIME BIGINT NOT NULL,
            CHECKIN_INTERVAL BIGINT NOT NULL,
            PRIMARY KEY (SCHED_NAME, INSTANCE_NAME)
        );
        CREATE TABLE QRTZ_LOCKS (
            SCHED_NAME NVARCHAR(120) NOT NULL,
            LOCK_NAME NVARCHAR(40) NOT NULL,
            PRIMARY KEY (SCHED_NAME, LOCK_NAME)
        );
        """;

    /// <summary>
    /// Creates any index of the model that the database lacks, so a database whose indexes were lost
    /// gets them back after migration.
    /// </summary>
    public string LocalDatabaseIndexVerifyScript => """
        CREATE INDEX IF NOT EXISTS "IX_DatabaseBackupItem_BackupFileId" ON "DatabaseBackupItem" ("BackupFileId");
        CREATE INDEX IF NOT EXISTS "IX_DatabaseBackupItem_DatabaseBackupTaskId" ON "DatabaseBackupItem" ("DatabaseBackupTaskId");
        CREATE INDEX IF NOT EXISTS "IX_DatabaseBackupItem_StatusTypeId" ON "DatabaseBackupItem" ("StatusTypeId");
        CREATE INDEX IF NOT EXISTS "IX_DatabaseBackupTask_ServerTypeId" ON "DatabaseBackupTask" ("ServerTypeId");
        CREATE INDEX IF NOT EXISTS "IX_DatabaseBackupTask_StatusTypeId" ON "DatabaseBackupTask" ("StatusTypeId");
        CREATE INDEX IF NOT EXISTS "IX_DatabaseBackupTask_TaskId" ON "DatabaseBackupTask" ("TaskId");
        CREATE INDEX IF NOT EXISTS "IX_DbBackupHistory_DatabaseBackupItemId" ON "DbBackupHistory" ("DatabaseBackupItemId");
        CREATE INDEX IF NOT EXISTS "IX_DbBackupHistory_RowStatusTypeId" ON "DbBackupHistory" ("RowStatusTypeId");
        CREATE INDEX IF NOT EXISTS "IX_DbBackupHistory_StatusTypeId" ON "DbBackupHistory" ("StatusTypeId");
        CREATE INDEX IF NOT EXISTS "IX_File_DeletedAt_SynchedAt" ON "File" ("DeletedAt", "SynchedAt");
        CREATE INDEX IF NOT EXISTS "IX_File_Id" ON "File" ("Id");
        CREATE INDEX IF NOT EXISTS "IX_File_MonitoredFolderId" ON "File" ("MonitoredFolderId");
        CREATE INDEX IF NOT EXISTS "IX_File_ParentId" ON "File" ("ParentId");
        CREATE INDEX IF NOT EXISTS "IX_FileExceptionHistory_FileId" ON "FileExceptionHistory" ("FileId");
        CREATE INDEX IF NOT EXISTS "IX_FileHistory_ChangeDate" ON "FileHistory" ("ChangeDate");
        CREATE INDEX IF NOT EXISTS "IX_FileHistory_FileId" ON "FileHistory" ("FileId");
        CREATE INDEX IF NOT EXISTS "IX_Folder_Id" ON "Folder" ("Id");
        CREATE INDEX IF NOT EXISTS "IX_Folder_MonitoredFolderId" ON "Folder" ("MonitoredFolderId");
        CREATE INDEX IF NOT EXISTS "IX_Folder_ParentId" ON "Folder" ("ParentId");
        CREATE INDEX IF NOT EXISTS "IX_KnownUserProfile_DesktopFolderId" ON "KnownUserProfile" ("DesktopFolderId");
        CREATE INDEX IF NOT EXISTS "IX_KnownUserProfile_DocumentsFolderId" ON "KnownUserProfile" ("DocumentsFolderId");
        CREATE INDEX IF NOT EXISTS "IX_KnownUserProfile_ImagesFolderId" ON "KnownUserProfile" ("ImagesFolderId");
        CREATE INDEX IF NOT EXISTS "IX_KnownUserProfile_MusicFolderId" ON "KnownUserProfile" ("MusicFolderId");
        CREATE INDEX IF NOT EXISTS "IX_KnownUserProfile_VideosFolderId" ON "KnownUserProfile" ("VideosFolderId");
        CREATE INDEX IF NOT EXISTS "IX_PartInfo_TaskId" ON "PartInfo" ("TaskId");
        CREATE INDEX IF NOT EXISTS "IX_ReinstallTasks_FolderId" ON "ReinstallTasks" ("FolderId");
        CREATE INDEX IF NOT EXISTS "IX_RestoreData_FileId" ON "RestoreData" ("FileId");
        CREATE INDEX IF NOT EXISTS "IX_RestoreData_RestoreTaskId" ON "RestoreData" ("RestoreTaskId");
        CREATE INDEX IF NOT EXISTS "IX_RestoreOrderItem_RestoreOrderId" ON "RestoreOrderItem" ("RestoreOrderId");
        CREATE INDEX IF NOT EXISTS "IX_TaskBase_StatusTypeId" ON "TaskBase" ("StatusTypeId");
        CREATE INDEX IF NOT EXISTS "IX_TaskBase_TaskScheduleId" ON "TaskBase" ("TaskScheduleId");
        CREATE INDEX IF NOT EXISTS "IX_TaskBase_TaskTypeId" ON "TaskBase" ("TaskTypeId");
        CREATE INDEX IF NOT EXISTS "IX_TaskParameter_TaskBaseId" ON "TaskParameter" ("TaskBaseId");
        CREATE INDEX IF NOT EXISTS "IX_TempArchive_ParentId" ON "TempArchive" ("ParentId");
        CREATE INDEX IF NOT EXISTS "IX_UploadTasks_FileId" ON "UploadTasks" ("FileId");
        """;
}
