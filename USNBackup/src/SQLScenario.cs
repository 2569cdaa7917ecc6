/*
 * Runs a rotating list of scenarios, each holding four hook delegates, against every database
 * added for backup. Each of pre_fullbackup, pre_prepare, post_prepare and post_terminate runs the
 * matching hook of the current scenario once per database manager, in the order the databases were
 * added. It passes this manager to each hook so hooks can reach its shared state. post_terminate
 * ends a cycle by moving to the next scenario and raising version.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection.Metadata;

namespace USNBackup
{
    public class SQLScenarioManager
    {
        public NAR_COMPRESSION_TYPE compression_type { get; set; } = NAR_COMPRESSION_TYPE.NAR_COMPRESS_ZSTD;
        public int version { get; set; } = 0;
        /// <summary>
        /// Index of the scenario whose hooks run now; it stays between 0 and scenarios.Count - 1
        /// while scenarios is non-empty.
        /// </summary>
        private int current_indice { get; set; } = 0;
        public List<string> related_files { get; set; }
        public List<Tuple<string, string>> DatabasesToBackUp = new List<Tuple<string, string>>();
        private List<SQLDataManager> managers { get; set; } = new List<SQLDataManager>();
        public List<SQLScenario> scenarios { get; set; } = new List<SQLScenario>();
        public SQLScenarioManager() { }
        public void AddDatabase(string InstanceName, string DatabaseName)
        {
            // managers and DatabasesToBackUp are filled together, so the same position in each
            // refers to the same instance and database.
            managers.Add(SQLDataManager.NewManagerForNewDatabase(InstanceName, DatabaseName));
            DatabasesToBackUp.Add(new Tuple<string, string>(InstanceName, DatabaseName));
        }
        public void feed_file_paths(List<string> file_paths)
        {
            // Keeps the caller's list itself, not a copy, so later changes to it are seen here.
            related_files = file_paths;
        }

        public void pre_fullbackup()
        {
            foreach (var manager in managers)
            {
                // scenarios must hold at least one entry, or this indexing throws once any
                // database has been added.
                scenarios[current_indice].pre_fullbackup.Invoke(this, manager);
            }
        }

        public void pre_prepare()
        {
            foreach (var manager in managers)
            {
                scenarios[current_indice].pre_prepare.Invoke(this, manager);
            }
        }

        public void post_prepare()
        {
            foreach (var manager in managers)
            {
                scenarios[current_indice].post_prepare.Invoke(this, manager);
            }
        }

        public void post_terminate()
        {
            foreach (var manager in managers)
            {
                scenarios[current_indice].post_terminate.Invoke(this, manager);
            }

            // Wraps around: with three scenarios, index 2 becomes 0, so the next cycle starts
            // again at the first scenario.
            current_indice = (current_indice + 1) % scenarios.Count;
            version++;
        }

        public void post_test()
        {
        }
    }

    public class SQLScenario
    {
        public SQLScenario(
            Action<SQLScenarioManager, SQLDataManager> _pre_fullbackup,
            Action<SQLScenarioManager, SQLDataManager> _pre_prepare,
            Action<SQLScenarioManager, SQLDataManager> _post_prepare,
            Action<SQLScenarioManager, SQLDataManager> _post_terminate
        )
        {
            pre_fullbackup = _pre_fullbackup;
            pre_prepare = _pre_prepare;
            post_prepare = _post_prepare;
            post_terminate = _post_terminate;
        }
        /// <summary>
        /// A hook that does nothing, for scenario slots that need no action.
        /// </summary>
        public static Action<SQLScenarioManager, SQLDataManager> nothing => (_scenario_manager, _sql_manager) =>
        {
            Expression.Empty();
        };
        public Action<SQLScenarioManager, SQLDataManager> pre_fullbackup { get; }
        public Action<SQLScenarioManager, SQLDataManager> pre_prepare { get; }
        public Action<SQLScenarioManager, SQLDataManager> post_prepare { get; }
        public Action<SQLScenarioManager, SQLDataManager> post_terminate { get; }
    }
}
