/*
 * Runs end-to-end backup and restore tests for plain files and SQL Server databases. Each Run*
 * entry point builds a local or web binary handler, then a scenario method fills a ScenarioManager
 * or SQLScenarioManager with target files or databases and per-round hooks, and hands it to
 * BasicFileTestSuite or SQLTestSuite. A suite wipes and recreates the dump directory. It takes
 * full backups in round zero and, in later rounds, version backups built from the previous round's
 * metadata paths. It streams each backup through the handler and restores it straight away.
 * Scenario hooks fire in a fixed order around every round.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using BraleLix;
using System.IO.Compression;
using System.Reflection;

namespace USNBackup
{
    public class NarTest
    {
        public static string G_WebServiceURL = "http://203.0.113.10:5003/";
        public static string G_BucketName = "temp";
        public static string G_CommonPath = "sql/usn/test";
        public enum Target
        {
            Local,
            Web
        }

        /// <summary>
        /// Size of the buffer CustomCopyTo allocates on each call, 32 MiB; SimpleSQLRestore reads
        /// through a buffer of the same size.
        /// </summary>
        public static int G_CopyToBufferSize = 32 * 1024 * 1024; //Per file

        /// <summary>
        /// Copies source into destination in chunks of up to G_CopyToBufferSize bytes until Read
        /// returns 0, writing only the count each read returned, so a short last chunk is copied
        /// exactly; neither stream is flushed or closed here.
        /// </summary>
        public static void CustomCopyTo(Stream source, Stream destination)
        {
            var buffer = new byte[G_CopyToBufferSize];
            while (true)
            {
                var amount_read = source.Read(buffer, 0, buffer.Length);
                if (amount_read == 0)
                {
                    break;
                }

                destination.Write(buffer, 0, amount_read);
            }
        }

        /// <summary>
        /// Runs version_count rounds over scenario.related_files. Round 0 queues a full backup of
        /// each file. Every later round queues one version backup per metadata path recorded in the
        /// round before, so each chain grows by one version per round. Each submitted stream is
        /// copied aside as NAME_VERSION_n, sent through binary_handler, terminated to produce
        /// metadata, and restored at once.
        /// </summary>
        private static void BasicFileTestSuite(
           NarCustomBinaryHandler binary_handler, ScenarioManager scenario, string directory_to_dump, int version_count
           )
        {
            // Deleting first means every run starts from an empty dump directory, so the chain
            // lookup in later rounds sees only this run's backups.
            if (Directory.Exists(directory_to_dump))
            {
                Directory.Delete(directory_to_dump, true);
            }

            Directory.CreateDirectory(directory_to_dump);
            // Hook order: pre_fullbackup once here, then in each round pre_prepare, post_prepare
            // after Submit, post_terminate after PostAndFree, and post_test once after the last
            // round.
            scenario.pre_fullbackup();
            // Carries the metadata paths from one round into the next, where each becomes the
            // input of a version backup.
            var todays_deliveries = new List<string>();
            for (var x = 0; x < version_count; ++x)
            {
                Utility.DEBUG_CheckForLeaks();
                scenario.pre_prepare();
                Utility.DEBUG_CheckForLeaks();
                // Each round uses a new manager, released by PostAndFree at the end of that round.
                var backup_manager = new BackupManager();
                if (x == 0)
                {
                    foreach (var file in scenario.related_files)
                    {
                        backup_manager.QueueFull(file, scenario.compression_type);
                    }

                }
                else
                {
                    var chains = StaticFunctions.GetBackupsInDirectory(directory_to_dump);
                    foreach (var chain in chains)
                    {
                        for (var z = 0; z < chain.Backups.Count; ++z)
                        {
                        }
                    }

                    foreach (var todays_delivery in todays_deliveries)
                    {
                        backup_manager.QueueVersion(todays_delivery, scenario.compression_type);
                    }
                }

                // Submit returns one stream per queued item; post_prepare runs only after Submit
                // has returned.
                var streams = backup_manager.Submit();
                scenario.post_prepare();
                foreach (var stream in streams)
                {
                }
                // Cleared only after this round's queue was built from it, then refilled below
                // with the metadata paths this round produces.
                todays_deliveries.Clear();
                foreach (var stream in streams)
                {
                    //Copy original file
                    File.Copy(stream.FileName, $"{directory_to_dump}\\{Path.GetFileName(stream.FileName)}_VERSION_{stream.Version}");
                    //Now try to get the backups to see if they are valid later
                    stream.EnableHashValidation();
                    // Hash validation and compression are set before CustomCopyTo reads the
                    // stream, so the whole copy uses the scenario's compression_type.
                    stream.SetCompression(scenario.compression_type);
                    // StartEmitter and EndEmitter bracket the copy: the handler is given the chain
                    // guid and round number x before any data, and the metadata path after all of
                    // it.
                    binary_handler.StartEmitter(stream.ChainGuid, x);
                    CustomCopyTo(stream, binary_handler);
                    // No separator is added after directory_to_dump, so it must end in one; with
                    // directory D:\d\, chain guid G and version 2 the result is D:\d\G__2 followed
                    // by MetadataExtension.
                    string meta_path = $"{directory_to_dump}{stream.ChainGuid}__{stream.Version}{Utility.MetadataExtension}";
                    var results = stream.TerminateSuccessfullBackup(meta_path);
                    // results.MetadataPath, not meta_path, is recorded for the next round and
                    // handed to the emitter and the restore.
                    todays_deliveries.Add(results.MetadataPath);
                    binary_handler.EndEmitter(results.MetadataPath);
                    // The stream is closed before RestoreSingleFile reads the backup back through
                    // its metadata.
                    stream.Close();
                    //Immediately Just Restore the file to see if it kept it intact
                    RestoreSingleFile(binary_handler, results.MetadataPath, directory_to_dump);
                }

                // PostAndFree runs once per round, after every stream has been terminated and
                // restored.
                backup_manager.PostAndFree();
                scenario.post_terminate();
                Utility.DEBUG_CheckForLeaks();
            }
            scenario.post_test();
            Utility.DEBUG_CheckForLeaks();
        }


        /// <summary>
        /// Restores the backup named by metadata_path through binary_handler into
        /// latest_restored_file inside directory_to_dump. It reads 16 MiB blocks until Read returns
        /// 0 and hashes each block with the hash type stored in the metadata. Every call overwrites
        /// the same output file. A leak context is pushed on entry and popped after EndRestore.
        /// </summary>
        public static void RestoreSingleFile(NarCustomBinaryHandler binary_handler,
              string metadata_path, string directory_to_dump)
        {
            Utility.DEBUG_PushLeakContext();
            // The metadata is read before the restore starts because it supplies the hash type for
            // the hasher below.
            var metadata_info = BraleLix.Helpers.GetBackupFromPath(metadata_path);
            binary_handler.StartRestore(metadata_path);
            var buffer = new byte[16 * 1024 * 1024];
            var final_hasher = new NarHasher(metadata_info.hash_type);
            var total_bytes_read = 0UL;
            // File.Create truncates an existing file, so each restore replaces the previous one in
            // this directory.
            var output_file = File.Create(directory_to_dump + "\\latest_restored_file");
            while (true)
            {
                var read = binary_handler.Read(buffer, 0, buffer.Length);
                if (read == 0)
                {
                    break;
                }

                // A read of 0 has already left the loop, so only real data is counted; the running
                // total is kept as ulong.
                total_bytes_read += (ulong)read;
                // Only the read bytes are hashed, so the hash covers exactly the restored data
                // even when the last block is short.
                final_hasher.Feed(buffer, (ulong)read);
                output_file.Write(buffer, 0, buffer.Length); /* This doesnt have to be exact, can extra data at the end */
            }
            output_file.Close();
            var the_hash = final_hasher.End();


            // EndRestore runs after the output file is closed and the hash finished; the leak
            // context pushed on entry is popped right after.
            binary_handler.EndRestore();
            Utility.DEBUG_CheckForLeaks();
            Utility.DEBUG_PopLeakContext();
            File.Delete("test");
        }
        /// <summary>
        /// Local handlers are built from directory_to_use, web handlers from G_WebServiceURL and
        /// G_BucketName; an enum value outside both cases returns null.
        /// </summary>
        private static NarCustomBinaryHandler CreateBinaryHandler(string directory_to_use, Target type)
        {
            NarCustomBinaryHandler binaryHandler = null;
            switch (type)
            {
                case Target.Local:
                    binaryHandler = NarCustomBinaryHandler.CreateLocalHandler(directory_to_use);
                    break;
                case Target.Web:
                    binaryHandler = NarCustomBinaryHandler.CreateWebHandler(G_WebServiceURL, G_BucketName);
                    break;
            }
            return binaryHandler;
        }
        /// <summary>
        /// file_count new files in directory_to_use, backed up over version_count rounds through
        /// the chosen target.
        /// </summary>
        public static void RunBasicTest(string directory_to_use, int file_count, int version_count, Target target)
        {
            var binary_handler = CreateBinaryHandler(directory_to_use, target);
            BasicFileScenario(binary_handler, directory_to_use, file_count, version_count);
        }

        /// <summary>
        /// Always uses a local handler, and the journal scenario fixes the round count at ten.
        /// </summary>
        public static void RunJournalChangeTest(string directory_to_use, int file_count)
        {
            var binary_handler = CreateBinaryHandler(directory_to_use, Target.Local);
            JournalRestartScenario(binary_handler, directory_to_use, file_count);
        }

        public static void RunDifferentVolumeTest(string directory_to_use, char second_volume, int version_count, Target target)
        {
            var binary_handler = CreateBinaryHandler(directory_to_use, target);
            FileDifferentVolumeScenario(binary_handler, directory_to_use, second_volume, version_count);
        }

        /// <summary>
        /// Builds three file paths in directory_to_use and three more in nar_temp_dir on
        /// second_volume, which is wiped and recreated first, so one backup set spans two volumes.
        /// </summary>
        private static void FileDifferentVolumeScenario(NarCustomBinaryHandler binary_handler, string directory_to_use, char second_volume, int version_count)
        {
            var scenario = new ScenarioManager();
            var nothing = Scenario.nothing;
            int file_count = 3;
            for (var x = 0; x < file_count; ++x)
            {
                // directory_to_use is joined with no separator, so it must end in one; the GUID
                // keeps each name unique across runs.
                scenario.related_files.Add(directory_to_use + Guid.NewGuid().ToString() + ".NAR_DEBUG_MARK_THAT_IS_SUPER_SUPER_LONG_AND_VISIBLE");
            }

            if (Directory.Exists($"{second_volume}:\\nar_temp_dir"))
            {
                Directory.Delete($"{second_volume}:\\nar_temp_dir", true);
            }

            Directory.CreateDirectory($"{second_volume}:\\nar_temp_dir");
            for (var x = 0; x < file_count; ++x)
            {
                scenario.related_files.Add($"{second_volume}:\\nar_temp_dir\\{Guid.NewGuid().ToString()}.NAR_DEBUG_MARK_THAT_IS_SUPER_SUPER_LONG_AND_VISIBLE");
            }

            // Only the second hook does work, calling GenerateWriteDumps on all six paths; the
            // other three hooks are empty.
            scenario.scenarios.Add(new Scenario(
                nothing,
                (ScenarioManager manager) =>
                {
                    BraleLix.Helpers.GenerateWriteDumps(manager.related_files);
                },
                (ScenarioManager manager) =>
                {
                },
                (ScenarioManager manager) =>
                {

                }
            ));
            BasicFileTestSuite(binary_handler, scenario, directory_to_use, version_count);
        }




        /// <summary>
        /// Same setup as FileDifferentVolumeScenario, but with file_count files, all in
        /// directory_to_use.
        /// </summary>
        private static void BasicFileScenario(NarCustomBinaryHandler binary_handler, string directory_to_use, int file_count, int version_count)
        {

            var scenario = new ScenarioManager();
            var nothing = Scenario.nothing;
            for (var x = 0; x < file_count; ++x) {
                scenario.related_files.Add(directory_to_use + Guid.NewGuid().ToString() + ".NAR_DEBUG_MARK_THAT_IS_SUPER_SUPER_LONG_AND_VISIBLE");
            }
            scenario.scenarios.Add(new Scenario(
                nothing,
                (ScenarioManager manager) => {
                    BraleLix.Helpers.GenerateWriteDumps(manager.related_files);
                },
                (ScenarioManager manager) => {
                },
                (ScenarioManager manager) => {

                }
            ));
            BasicFileTestSuite(binary_handler, scenario, directory_to_use, version_count);
        }

        /// <summary>
        /// Registers four scenarios, of which only the fourth acts, restarting a volume's journal,
        /// then runs ten rounds; file_count must be at least 1 for that hook to index the first
        /// path.
        /// </summary>
        private static void JournalRestartScenario(NarCustomBinaryHandler binary_handler , string directory_to_use, int file_count)
        {

            var scenario = new ScenarioManager();
            var nothing = Scenario.nothing;
            for (var x = 0; x < file_count; ++x)
            {
                scenario.related_files.Add(directory_to_use + Guid.NewGuid().ToString() + ".NAR_DEBUG_MARK_THAT_IS_SUPER_SUPER_LONG_AND_VISIBLE");
            }
            scenario.scenarios.Add(new Scenario(
                nothing,
                (ScenarioManager manager) => {
                },
                (ScenarioManager manager) => {
                },
                (ScenarioManager manager) => {

                }
            ));
            scenario.scenarios.Add(new Scenario(
                nothing,
                (ScenarioManager manager) => {
                },
                (ScenarioManager manager) => {
                },
                (ScenarioManager manager) => {

                }
            ));
            scenario.scenarios.Add(new Scenario(
                nothing,
                (ScenarioManager manager) => {
                },
                (ScenarioManager manager) => {
                },
                (ScenarioManager manager) => {

                }
            ));

            //Cause journal reset
            scenario.scenarios.Add(new Scenario(
                nothing,
                (ScenarioManager manager) => {
                    // related_files[0][0] is the first character of the first path, which is the
                    // drive letter for an absolute path, e.g. 'D' for D:\x\f; an empty list throws
                    // here.
                    BraleLix.Helpers.restart_journal(manager.related_files[0][0]);
                },
                (ScenarioManager manager) => {
                },
                (ScenarioManager manager) => {

                }
            ));
            BasicFileTestSuite(binary_handler ,scenario, directory_to_use, 10);
        }


        /// <summary>
        /// Backs up two new databases on the first SQL instance over version_count rounds.
        /// </summary>
        public static void RunSQLBasicTest(string directory_to_use, int version_count, Target target)
        {
            var binary_handler = CreateBinaryHandler(directory_to_use, target);
            BasicSQLScenario(binary_handler, directory_to_use, version_count);
        }

        /// <summary>
        /// Adds database files on alt_vol in the early rounds so one database spans two volumes.
        /// </summary>
        public static void RunSQLAcrossVolumesTest(string directory_to_use, char alt_vol, Target target)
        {
            var binary_handler = CreateBinaryHandler(directory_to_use, target);
            SQLScenarioAcrossVolumes(binary_handler, alt_vol, directory_to_use);
        }

        /// <summary>
        /// Adds an extra database file in the first round and deletes it in a later one.
        /// </summary>
        public static void RunSQLScenarioFileDeletion(string directory_to_use, Target target)
        {
            var binary_handler = CreateBinaryHandler(directory_to_use, target);
            SQLScenarioFileDeletion(binary_handler, directory_to_use);
        }

        /// <summary>
        /// Adds an extra database file mid-run and deletes it a few rounds later.
        /// </summary>
        public static void RunSQLScenarioFileMidCreationAndDeletion(string directory_to_use, Target target)
        {
            var binary_handler = CreateBinaryHandler(directory_to_use, target);
            SQLScenarioFileMidCreationAndDeletion(binary_handler, directory_to_use);
        }

        /// <summary>
        /// Builds a run against one new database on the first SQL instance. Rounds that grow and
        /// shrink the data come first. One round adds an extra file in directory_to_use, a later
        /// one deletes that file, and empty rounds sit in between. The round count equals the
        /// number of scenarios added.
        /// </summary>
        private static void SQLScenarioFileMidCreationAndDeletion(NarCustomBinaryHandler binary_handler, string directory_to_use)
        {

            //Get SQLS
            var sqls_in_system = StaticFunctions.GetSQLsInSystem();
            // Hyphens in the GUID become underscores, giving a database name unique to this run.
            var database_name = Guid.NewGuid().ToString().Replace("-", "_");
            // Index 0 needs at least one SQL instance on the machine; an empty list throws here.
            var instance_name = sqls_in_system[0].InstanceName;
            var scenario = new SQLScenarioManager();
            scenario.AddDatabase(instance_name, database_name);
            var nothing = SQLScenario.nothing;
            // The directory is wiped here, before the scenarios are built, and SQLTestSuite wipes
            // it once more.
            if (Directory.Exists(directory_to_use))
            {
                Directory.Delete(directory_to_use, true);
            }
            Directory.CreateDirectory(directory_to_use);
            // GetCurrentMethod().Name gives this method's own name, so the extra file's name is
            // tied to this test.
            var extra_file_name = "nar_debug_name" + MethodBase.GetCurrentMethod().Name;
            var first_scenario = new SQLScenario(nothing,
                (scenario, sql_manager) => {
                    sql_manager.AppendRandomData(2500);
                    sql_manager.ShrinkDownDatabase(250);
                    sql_manager.AppendRandomData(2500);
                    sql_manager.ShrinkDownDatabase(1000);
                },
                SQLScenario.nothing,
                SQLScenario.nothing);
            var second_scenario = new SQLScenario(nothing,
                (scenario, sql_manager) => {
                    sql_manager.AppendRandomData(25000);

                    sql_manager.AppendRandomData(10000);
                },
                SQLScenario.nothing,
                SQLScenario.nothing);
            var empty_scenario = new SQLScenario(SQLScenario.nothing, SQLScenario.nothing, SQLScenario.nothing, SQLScenario.nothing);
            // Scenario objects are reused, so the same instance fills several positions in the
            // list.
            scenario.scenarios.Add(first_scenario);
            scenario.scenarios.Add(first_scenario);
            scenario.scenarios.Add(empty_scenario);
            scenario.scenarios.Add(empty_scenario);

            var test = StaticFunctions.GetSQLsInSystem();
            foreach (var sql_instance in test)
            {
                if (sql_instance.InstanceName == instance_name && sql_instance.DatabaseName == database_name)
                {
                    foreach (var file in sql_instance.RelatedFiles)
                    {
                    }
                }
            }

            //test add
            scenario.scenarios.Add(new SQLScenario(
                nothing,
                (scenario, sql_manager) => {
                    sql_manager.AppendRandomData(2500);
                    sql_manager.ShrinkDownDatabase(250);
                    sql_manager.AppendRandomData(2500);
                    sql_manager.ShrinkDownDatabase(1000);
                    sql_manager.AddNewFileToDatabase(extra_file_name, directory_to_use);
                },
                SQLScenario.nothing,
                SQLScenario.nothing
                ));

            scenario.scenarios.Add(second_scenario);
            scenario.scenarios.Add(first_scenario);
            scenario.scenarios.Add(empty_scenario);
            scenario.scenarios.Add(new SQLScenario(
                nothing,
                (scenario, sql_manager) => {
                    sql_manager.AppendRandomData(2500);
                    sql_manager.DeleteFileFromDatabase(extra_file_name);
                },
                SQLScenario.nothing,
                SQLScenario.nothing
                ));



            scenario.scenarios.Add(first_scenario);
            scenario.scenarios.Add(empty_scenario);
            // Eleven scenarios were added (first, first, empty, empty, add, second, first, empty,
            // delete, first, empty), so the suite runs eleven rounds.
            var number_of_files = scenario.scenarios.Count;
            SQLTestSuite(binary_handler, scenario, directory_to_use, number_of_files);
        }

        /// <summary>
        /// Adds the extra file in round 1 after shrinking the data, deletes it in round 5, and
        /// fills the other six rounds with grow-and-shrink or empty scenarios, for eight rounds in
        /// all.
        /// </summary>
        private static void SQLScenarioFileDeletion(NarCustomBinaryHandler binary_handler, string directory_to_use)
        {

            //Get SQLS
            var sqls_in_system = StaticFunctions.GetSQLsInSystem();
            var database_name = Guid.NewGuid().ToString().Replace("-", "_");
            var instance_name = sqls_in_system[0].InstanceName;
            var scenario = new SQLScenarioManager();
            scenario.AddDatabase(instance_name, database_name);
            var nothing = SQLScenario.nothing;
            if (Directory.Exists(directory_to_use))
            {
                Directory.Delete(directory_to_use, true);
            }
            Directory.CreateDirectory(directory_to_use);
            var extra_file_name = "nar_debug_name_" + MethodBase.GetCurrentMethod().Name;
            var first_scenario = new SQLScenario(nothing,
                (scenario, sql_manager) => {
                    sql_manager.AppendRandomData(2500);
                    sql_manager.ShrinkDownDatabase(250);
                    sql_manager.AppendRandomData(2500);
                    sql_manager.ShrinkDownDatabase(1000);
                },
                SQLScenario.nothing,
                SQLScenario.nothing);

            var empty_scenario = new SQLScenario(SQLScenario.nothing, SQLScenario.nothing, SQLScenario.nothing, SQLScenario.nothing);
            scenario.scenarios.Add(new SQLScenario(nothing,
                (scenario, sql_manager) => {
                    sql_manager.AppendRandomData(2500);
                    sql_manager.ShrinkDownDatabase(500);
                    sql_manager.AddNewFileToDatabase(extra_file_name, directory_to_use);
                },
                SQLScenario.nothing,
                SQLScenario.nothing));
            scenario.scenarios.Add(first_scenario);
            scenario.scenarios.Add(first_scenario);
            scenario.scenarios.Add(empty_scenario);

            scenario.scenarios.Add(new SQLScenario(nothing,
                (scenario, sql_manager) => {
                    sql_manager.AppendRandomData(2500);
                    sql_manager.ShrinkDownDatabase(250);
                    sql_manager.AppendRandomData(2500);
                    sql_manager.ShrinkDownDatabase(1000);
                    sql_manager.DeleteFileFromDatabase(extra_file_name);
                },
                SQLScenario.nothing,
                SQLScenario.nothing));
            scenario.scenarios.Add(empty_scenario);
            scenario.scenarios.Add(first_scenario);
            scenario.scenarios.Add(empty_scenario);
            // Eight scenarios give eight rounds, one per list entry.
            var number_of_files = scenario.scenarios.Count;
            SQLTestSuite(binary_handler, scenario, directory_to_use, number_of_files);
        }


        /// <summary>
        /// Runs four rounds on one new database: the first two each add a file under a fresh folder
        /// on alt_volume, and the last two only grow and shrink the data. The hooks read
        /// scenario.version when they run, so each added file name carries the round it was made
        /// in.
        /// </summary>
        public static void SQLScenarioAcrossVolumes(NarCustomBinaryHandler binary_handler, char alt_volume, string directory_to_use)
        {
            var sqls_in_system = StaticFunctions.GetSQLsInSystem();
            var database_name = Guid.NewGuid().ToString().Replace("-", "_");
            var instance_name = sqls_in_system[0].InstanceName;
            var scenario = new SQLScenarioManager();
            scenario.AddDatabase(instance_name, database_name);
            var nothing = SQLScenario.nothing;
            // The GUID suffix makes the folder new on every run, so it is created without first
            // being wiped; with alt_volume E the path is E:\nar_debug_folder_ followed by the GUID
            // with underscores.
            var alt_dir = $"{alt_volume}:\\nar_debug_folder_" + Guid.NewGuid().ToString().Replace('-', '_');
            Directory.CreateDirectory(alt_dir);
            scenario.scenarios.Add(
                new SQLScenario(nothing,
                (scenario, sql_manager) =>
                {
                    sql_manager.AppendRandomData(2500);
                    sql_manager.ShrinkDownDatabase(500);
                    sql_manager.AddNewFileToDatabase($"some_filename_{scenario.version}", alt_dir);
                },
                SQLScenario.nothing,
                SQLScenario.nothing)
                );
            scenario.scenarios.Add(
               new SQLScenario(nothing,
               (scenario, sql_manager) =>
               {
                   sql_manager.AppendRandomData(2500);
                   sql_manager.ShrinkDownDatabase(500);
                   sql_manager.AddNewFileToDatabase($"some_file_{scenario.version}", alt_dir);
               },
               SQLScenario.nothing,
               SQLScenario.nothing)
               );
            scenario.scenarios.Add(
               new SQLScenario(nothing,
               (scenario, sql_manager) =>
               {
                   sql_manager.AppendRandomData(2500);
                   sql_manager.ShrinkDownDatabase(500);
               },
               SQLScenario.nothing,
               SQLScenario.nothing)
               );
            scenario.scenarios.Add(
               new SQLScenario(nothing,
               (scenario, sql_manager) =>
               {
                   sql_manager.AppendRandomData(2500);
                   sql_manager.ShrinkDownDatabase(500);
               },
               SQLScenario.nothing,
               SQLScenario.nothing)
               );

            SQLTestSuite(binary_handler,scenario, directory_to_use, scenario.scenarios.Count);
        }

        /// <summary>
        /// Registers two databases on the first instance and two scenarios that use only their
        /// first two hooks; version_count, not the scenario count, sets the number of rounds.
        /// </summary>
        private static void BasicSQLScenario(NarCustomBinaryHandler binary_handler,string directory_to_use, int version_count)
        {
            //Get SQLS
            var sqls_in_system = StaticFunctions.GetSQLsInSystem();
            var database_name = Guid.NewGuid().ToString().Replace("-", "_");
            var instance_name = sqls_in_system[0].InstanceName;
            var scenario = new SQLScenarioManager();
            // Arguments here are instance then database, the same order as the call below.
            scenario.AddDatabase(sqls_in_system[0].InstanceName, Guid.NewGuid().ToString().Replace("-", "_"));
            scenario.AddDatabase(instance_name, database_name);
            var nothing = SQLScenario.nothing;

            // The first hook appends data and the second appends more and then shrinks the
            // database.
            scenario.scenarios.Add(
                new SQLScenario(
                    (scenario, sql_manager) =>
                    {
                        sql_manager.AppendRandomData(1500);
                    },
                    (scenario, sql_manager) =>
                    {
                        sql_manager.AppendRandomData(2500);
                        sql_manager.ShrinkDownDatabase(500);
                    },
                    nothing,
                    nothing)
                );

            scenario.scenarios.Add(
                new SQLScenario(
                    (scenario, sql_manager) =>
                    {
                        sql_manager.AppendRandomData(1500);
                    },
                    (scenario, sql_manager) =>
                    {
                        sql_manager.AppendRandomData(25000);
                        sql_manager.ShrinkDownDatabase(1500);
                        sql_manager.ShrinkDownDatabaseByPercentage(0.25);
                        sql_manager.AppendRandomData(2500);
                    },
                    nothing,
                    nothing)
                );
            SQLTestSuite(binary_handler,scenario, directory_to_use, version_count);
        }
        /// <summary>
        /// Restores every file listed in the SQL version stored at metadata_path. Each file is
        /// written as its bare name plus __restored, relative to the working directory rather than
        /// directory_to_use, and a hasher of that file's own hash type is fed each read.
        /// </summary>
        public static void SimpleSQLRestore(NarCustomBinaryHandler binary_handler, string metadata_path, string directory_to_use)
        {
            var sql_version = new SQLVersion(Helpers.GetSQLVersionFromPath(metadata_path));
            var restoreStream = binary_handler.StartSQLRestore(sql_version);
            var count = 0;
            foreach (var unique_file in restoreStream)
            {
                var file_final_hash = new NarHasher(unique_file.HashType);
                var buffer = new byte[NarTest.G_CopyToBufferSize];
                var total_read = 0L;
                // Path.GetFileName drops the directory of the recommended name; FileMode.Create
                // replaces an earlier restore with the same name.
                var file = new FileStream(Path.GetFileName(unique_file.RecommendedName) + "__restored", FileMode.Create, FileAccess.Write);
                while (true)
                {

                    var read = unique_file.Read(buffer, 0, buffer.Length);
                    if (read == 0)
                    {
                        break;
                    }

                    file.Write(buffer, 0, read);
                    total_read += read;
                    // Only the read count is hashed, matching the bytes just written.
                    file_final_hash.Feed(buffer, (ulong)read);

                }
                file.Close();
                file_final_hash.End();
                unique_file.Close();
                ++count;
            }
        }
        /// <summary>
        /// Counterpart of BasicFileTestSuite for SQL. Round 0 queues a full backup of each entry in
        /// DatabasesToBackUp. Later rounds queue a version backup per metadata path from the
        /// previous round. Each stream is copied through the handler, terminated and restored at
        /// once.
        /// </summary>
        private static void SQLTestSuite(NarCustomBinaryHandler binary_handler, SQLScenarioManager scenario, string directory_to_use, int version_count)
        {
            if (Directory.Exists(directory_to_use))
            {
                Directory.Delete(directory_to_use, true);
            }
            Directory.CreateDirectory(directory_to_use);
            scenario.pre_fullbackup();
            var todays_deliveries = new List<string>();
            for (var x = 0; x < version_count; ++x)
            {
                Utility.DEBUG_CheckForLeaks();
                scenario.pre_prepare();
                Thread.Sleep(2000);
                var backup_manager = new SQLBackupManager();
                if (x == 0)
                {
                    scenario.DatabasesToBackUp.ForEach((item) =>
                    {
                        backup_manager.QueueFullBackup(item.Item1, item.Item2, scenario.compression_type);
                    });
                }
                else
                {
                    // Indexing chains[0] throws if no chain is found in directory_to_use.
                    var chains = StaticFunctions.GetSQLChainsInDirectory(directory_to_use);
                    Utility.DEBUG_CheckForLeaks();
                    for (var z = 0; z < chains[0].Versions.Count; ++z)
                    {
                    }

                    todays_deliveries.ForEach((item) =>
                    {
                        backup_manager.QueueVersionBackup(item, scenario.compression_type);
                    });
                }
                // Submit fills backup_manager.Streams, which are read only after post_prepare has
                // run.
                backup_manager.Submit();
                scenario.post_prepare();
                todays_deliveries.Clear();
                foreach (var stream in backup_manager.Streams)
                {
                    binary_handler.StartEmitter(stream.DatabaseBackupGuid, x);
                    stream.InternalCLRStream.EnableHashValidation();
                    CustomCopyTo(stream, binary_handler);

                    // The file name uses the round number x rather than a stream version.
                    string path_to_save_to = $@"{directory_to_use}{stream.DatabaseBackupGuid}__metadata__{x}.{Utility.MetadataExtension}";
                    var results = stream.TerminateSuccessfullStream(path_to_save_to);
                    binary_handler.EndEmitter(results.MetadataPath);
                    todays_deliveries.Add(results.MetadataPath);
                    SimpleSQLRestore(binary_handler, results.MetadataPath, directory_to_use);
                }
                // PostBackup runs once per round, after every stream is restored, and before
                // post_terminate.
                backup_manager.PostBackup();
                scenario.post_terminate();
                Utility.DEBUG_CheckForLeaks();
            }
            Utility.DEBUG_CheckForLeaks();
            scenario.post_test();
        }
    }
}
