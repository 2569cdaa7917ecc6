/*
 * Drives a SQL Server instance through the sqlcmd command-line tool, creating, filling, trimming
 * and reshaping a test database. Each operation builds a T-SQL script as a string, quoting
 * identifiers and literals with the two escape helpers, and hands it to RunSQLCommand.
 * RunSQLCommand writes the script to a temp file, runs sqlcmd on it and reports success as a zero
 * exit code. The instance and database names are fixed when a manager is built through one of the
 * two static factories, and every later call targets them.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Security.AccessControl;
using System.IO.Pipes;
using System.Security.Principal;
using Nar;
using System.Text.Json;
using System.Security.Cryptography;
using BraleLix;

namespace USNBackup
{
    public class SQLDataManager
    {
        /// <summary>
        /// Passed to sqlcmd as the -S server argument; a null value becomes an empty argument.
        /// </summary>
        private string InstanceName { get; set; }
        private string DatabaseName { get; set; } = null;
        /// <summary>
        /// Interpolated into scripts without escaping, so it must stay a plain identifier.
        /// </summary>
        private const string TableName = "NAR_DEBUG_TABLE";
        /// <summary>
        /// Private, so managers come only from the two factories, which fix both names for the
        /// object's lifetime.
        /// </summary>
        private SQLDataManager(string _InstanceName, string _DName)
        {
            InstanceName = _InstanceName;
            DatabaseName = _DName;

            MD5.Create();
           
        }

        /// <summary>
        /// Runs no SQL; later calls simply fail through sqlcmd if the database does not exist.
        /// </summary>
        public static SQLDataManager NewManagerFromExistingDatabase(string _InstanceName, string _DatabaseName) 
        {
            return new SQLDataManager(_InstanceName, _DatabaseName);
        }

        public static SQLDataManager NewManagerForNewDatabase(string _InstanceName, string _NewDatabaseName) 
        {

            SQLDataManager x = new SQLDataManager(_InstanceName, _NewDatabaseName);
            // Drops any existing database of that name, forcing out other connections with
            // SINGLE_USER WITH ROLLBACK IMMEDIATE, then recreates it with one identity-keyed
            // table.
            string dbCmd = $@"
USE [master] 
GO 
 
IF DB_ID('{EscapeText(x.DatabaseName)}') IS NOT NULL 
BEGIN 
    ALTER DATABASE [{EscapeName(x.DatabaseName)}] SET SINGLE_USER WITH ROLLBACK IMMEDIATE 
    DROP DATABASE [{EscapeName(x.DatabaseName)}] 
END 
GO 
 
CREATE DATABASE [{EscapeName(x.DatabaseName)}] 
GO 
 
USE [{EscapeName(x.DatabaseName)}] 
GO 
 
CREATE Table {TableName}
(
    Id int identity primary key,
    Author_name nvarchar(50),
    country nvarchar(50)
)
GO
            ";

            // A null result means sqlcmd failed, so callers must check for null before use.
            if (x.RunSQLCommand(dbCmd))
            { 
                return x;
            }

            return null;
            

        }

        private bool RunSQLCommand(string Command)
        {

            // create temporary file.
            string TempFile = Path.GetTempFileName();
            // The scripts rely on GO batch separators, which sqlcmd understands and the server
            // itself does not, so they go through a file and sqlcmd.
            File.WriteAllText(TempFile, Command);

            // run file using sqlcmd.
            Process cmd = new Process();
            cmd.StartInfo.FileName = "sqlcmd";
            cmd.StartInfo.ArgumentList.Add("-S");
            cmd.StartInfo.ArgumentList.Add(InstanceName ?? string.Empty);
            cmd.StartInfo.ArgumentList.Add("-i");
            cmd.StartInfo.ArgumentList.Add(TempFile);
            // -b makes sqlcmd exit with a nonzero code when a batch raises an error, which is what
            // the exit-code check below depends on.
            cmd.StartInfo.ArgumentList.Add("-b");
            cmd.StartInfo.CreateNoWindow = true;
            cmd.StartInfo.RedirectStandardInput = true;
            cmd.StartInfo.RedirectStandardError = true;
            cmd.StartInfo.RedirectStandardOutput = true;
            cmd.Start();
            cmd.WaitForExit();

            // On failure, both captured streams are printed so the SQL error text is visible.
            if (cmd.ExitCode != 0)
                Console.WriteLine($"RUNSQLCOMMAND FAILED ! Process exit code was : {cmd.ExitCode}, process error was : \n {cmd.StandardError.ReadToEnd()} \n process output was : {cmd.StandardOutput.ReadToEnd()}");

            return cmd.ExitCode == 0;

        }

        /// <summary>
        /// Doubles closing brackets for use inside [...], e.g. "a]b" becomes "a]]b" and is written
        /// as [a]]b]; null passes through as null.
        /// </summary>
        private static string EscapeName(string value)
        {
            return value?.Replace("]", "]]");
        }

        /// <summary>
        /// Doubles single quotes for use inside '...' or N'...' literals, e.g. "O'Neil" becomes
        /// "O''Neil".
        /// </summary>
        private static string EscapeText(string value)
        {
            return value?.Replace("'", "''");
        }

        /// <summary>
        /// Runs the same drop, create and table script as NewManagerForNewDatabase, using the name
        /// held in DatabaseName.
        /// </summary>
        public bool CreateNewDatabase(string _DBName) 
        {
            string dbCmd = $@"
USE [master] 
GO 
 
IF DB_ID('{EscapeText(DatabaseName)}') IS NOT NULL 
BEGIN 
    ALTER DATABASE [{EscapeName(DatabaseName)}] SET SINGLE_USER WITH ROLLBACK IMMEDIATE 
    DROP DATABASE [{EscapeName(DatabaseName)}] 
END 
GO 
 
CREATE DATABASE [{EscapeName(DatabaseName)}] 
GO 
 
USE [{EscapeName(DatabaseName)}] 
GO 
 
CREATE Table {TableName}
(
    Id int identity primary key,
    Author_name nvarchar(50),
    country nvarchar(50)
)
GO
            ";

            return RunSQLCommand(dbCmd);
        }

        public bool AppendRandomData(int Count) 
        {
            // Builds dynamic SQL: the cross-joined tally CTEs grow 10, 100, 10,000 and 100,000,000
            // rows, so at most 100,000,000 rows can be inserted, and TOP(Count) takes the first
            // Count of them. The column list comes from sys.columns, skipping identity and
            // computed columns, and each column gets a random expression chosen by its type. For
            // nvarchar(50), max_length is 100 bytes, which is halved to give 50 random characters
            // per value.
            string dbCmd = $@"
SET QUOTED_IDENTIFIER ON
USE [{EscapeName(DatabaseName)}]
DECLARE @obj INT = OBJECT_ID('dbo.{SQLDataManager.TableName}') 
        , @sql NVARCHAR(MAX) 
        , @cnt INT = {Count}

;WITH 
    E1(N) AS ( 
        SELECT * FROM ( 
            VALUES 
                (1),(1),(1),(1),(1), 
                (1),(1),(1),(1),(1) 
        ) t(N) 
    ), 
    E2(N) AS (SELECT 1 FROM E1 a, E1 b), 
    E4(N) AS (SELECT 1 FROM E2 a, E2 b), 
    E8(N) AS (SELECT 1 FROM E4 a, E4 b) 
SELECT @sql = ' 
;WITH 
    E1(N) AS ( 
        SELECT * FROM ( 
            VALUES 
                (1),(1),(1),(1),(1), 
                (1),(1),(1),(1),(1) 
        ) t(N) 
    ), 
    E2(N) AS (SELECT 1 FROM E1 a, E1 b), 
    E4(N) AS (SELECT 1 FROM E2 a, E2 b), 
    E8(N) AS (SELECT 1 FROM E4 a, E4 b) 
INSERT INTO ' + QUOTENAME(OBJECT_SCHEMA_NAME(@obj)) 
    + '.' + QUOTENAME(OBJECT_NAME(@obj)) + '(' + 
    STUFF(( 
        SELECT ', ' + QUOTENAME(name) 
        FROM sys.columns c 
        WHERE c.[object_id] = @obj 
            AND c.is_identity = 0 
            AND c.is_computed = 0 
        FOR XML PATH(''), TYPE).value('.', 'NVARCHAR(MAX)'), 1, 2, '') 
+ ') 
SELECT TOP(' + CAST(@cnt AS VARCHAR(10)) + ') ' + 
STUFF(( 
    SELECT ' 
    , ' + QUOTENAME(name) + ' = ' + 
        CASE  
            WHEN TYPE_NAME(c.system_type_id) IN ( 
                        'varchar', 'char', 'nvarchar', 
                        'nchar', 'ntext', 'text' 
                ) 
                THEN ( 
                    STUFF(( 
                        SELECT TOP( 
                                CASE WHEN max_length = -1 
                                    THEN CAST(RAND() * 10000 AS INT) 
                                    ELSE max_length 
                                END 
                            / 
                                CASE WHEN TYPE_NAME(c.system_type_id) IN ('nvarchar', 'nchar', 'ntext') 
                                    THEN 2 
                                    ELSE 1 
                                END 
                        ) '+SUBSTRING(x, (ABS(CHECKSUM(NEWID())) % 80) + 1, 1)' 
                        FROM E8 
                        FOR XML PATH(''), TYPE).value('.', 'NVARCHAR(MAX)'), 1, 1, '') 
                ) 
            WHEN TYPE_NAME(c.system_type_id) = 'tinyint' 
                THEN '50 + CRYPT_GEN_RANDOM(10) % 50' 
            WHEN TYPE_NAME(c.system_type_id) IN ('int', 'bigint', 'smallint') 
                THEN 'CRYPT_GEN_RANDOM(10) % 25000' 
            WHEN TYPE_NAME(c.system_type_id) = 'uniqueidentifier' 
                THEN 'NEWID()' 
            WHEN TYPE_NAME(c.system_type_id) IN ('decimal', 'float', 'money', 'smallmoney') 
                THEN 'ABS(CAST(NEWID() AS BINARY(6)) % 1000) * RAND()' 
            WHEN TYPE_NAME(c.system_type_id) IN ('datetime', 'smalldatetime', 'datetime2') 
                THEN 'DATEADD(MINUTE, RAND(CHECKSUM(NEWID())) 
                        * 
                        (1 + DATEDIFF(MINUTE, ''20000101'', GETDATE())), ''20000101'')' 
            WHEN TYPE_NAME(c.system_type_id) = 'bit' 
                THEN 'ABS(CHECKSUM(NEWID())) % 2' 
            WHEN TYPE_NAME(c.system_type_id) IN ('varbinary', 'image', 'binary') 
                THEN 'CRYPT_GEN_RANDOM(5)' 
            ELSE 'NULL' 
        END 
    FROM sys.columns c 
    WHERE c.[object_id] = @obj 
        AND c.is_identity = 0 
        AND c.is_computed = 0 
    FOR XML PATH(''), TYPE).value('.', 'NVARCHAR(MAX)'), 1, 8, ' 
        ') 
    + ' 
FROM E8 
CROSS APPLY ( 
    SELECT x = ''0123456789-ABCDEFGHIJKLMNOPQRSTUVWXYZ abcdefghijklmnopqrstuvwxyz'' 
) t' 

 
EXEC sys.sp_executesql @sql  
            "

            ;

            return RunSQLCommand(dbCmd);

        }

        public bool ShrinkDownDatabase(int Count)
        {
            // DELETE TOP without ORDER BY removes any Count rows, not a chosen set.
            string dbCmd = $@"
USE [{EscapeName(DatabaseName)}]
DELETE TOP ({Count}) FROM dbo.{TableName}
";

            return RunSQLCommand(dbCmd);
        }

        /// <summary>
        /// p is a fraction scaled to a percentage, e.g. 0.25 becomes TOP (25) PERCENT.
        /// </summary>
        public bool ShrinkDownDatabaseByPercentage(double p) 
        { 
                        string dbCmd = $@"
USE [{EscapeName(DatabaseName)}]
DELETE TOP ({p * 100}) PERCENT FROM dbo.{TableName}
";

            return RunSQLCommand(dbCmd);
        }

        public bool AddNewFileToDatabase(string FileName, string Directory) 
        {
            // Ensures a separator, so "D:\data" with file "f1" yields "D:\data\f1.ndf".
            if (!Directory.EndsWith(@"\"))
                Directory += @"\";

            // The new file starts at 8 MB and grows in 64 MB steps inside the PRIMARY filegroup.
            string cmd = $@"
USE [master]
GO
ALTER DATABASE [{EscapeName(DatabaseName)}] ADD FILE ( NAME = N'{EscapeText(FileName)}', FILENAME = N'{EscapeText(Directory)}{EscapeText(FileName)}.ndf' , SIZE = 8192KB , FILEGROWTH = 65536KB ) TO FILEGROUP [PRIMARY]
GO
            ";

            return RunSQLCommand(cmd);
        }

        public bool DeleteFileFromDatabase(string FileName) 
        {
            // SHRINKFILE with EMPTYFILE moves the file's data to other files in the filegroup,
            // which REMOVE FILE requires because it fails on a non-empty file.
            string Header = $@"
use [{EscapeName(DatabaseName)}];
GO
use [model];
GO
USE [{EscapeName(DatabaseName)}]
DBCC SHRINKFILE(N'{EscapeText(FileName)}',EMPTYFILE) 
GO
ALTER DATABASE [{EscapeName(DatabaseName)}]  REMOVE FILE [{EscapeName(FileName)}]
GO
            ";

            return RunSQLCommand(Header);
        }

        public bool ShrinkFile(string FileName) 
        {
            // TRUNCATEONLY only releases free space at the end of the file without moving pages,
            // so the target size of 0 has no effect.
            string Header = $@"
USE [{EscapeName(DatabaseName)}]
GO
DBCC SHRINKFILE (N'{EscapeText(FileName)}' , 0, TRUNCATEONLY)
GO
";


            return RunSQLCommand(Header);
        }

        public bool ShrinkDatabase(string FileName) 
        {
            // The argument is placed as the database operand of DBCC SHRINKDATABASE.
            string Header = $@"
USE [{EscapeName(DatabaseName)}]
GO
DBCC SHRINKDATABASE (N'{EscapeText(FileName)}')
GO
";


            return RunSQLCommand(Header);
        }

        public bool LimitFileSize(string FileName, ulong Limit) 
        {
            // With no unit suffix, MAXSIZE is read in megabytes, so a Limit of 1024 caps the file
            // at 1024 MB.
            string Header = $@"
ALTER DATABASE [{EscapeName(DatabaseName)}] MODIFY FILE ( NAME = N'{EscapeText(FileName)}', MAXSIZE = {Limit} )
";

            return RunSQLCommand(Header);
        }

    }
}
