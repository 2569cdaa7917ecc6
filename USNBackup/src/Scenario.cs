/*
 * Cycles through a list of scenarios for a single backup, each scenario holding four hook
 * delegates. Each of pre_fullbackup, pre_prepare, post_prepare and post_terminate runs the
 * matching hook of the current scenario once and hands it this manager. post_terminate then
 * advances to the next scenario, wrapping after the last, and counts the cycle in version.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using USNBackup;

namespace USNBackup
{
    public class ScenarioManager
    {
        public ALNEMEX_COMPRESSION_TYPE compression_type { get; set; }
        private int version { get; set; } = 0;
        private int current_indice { get; set; } = 0;
        public List<string> related_files { get; set; } = new List<string>();
        public List<Scenario> scenarios { get; set; } = new List<Scenario>();
        public ScenarioManager()
        {
            // Only preallocates room; more than ten scenarios can still be added.
            scenarios.Capacity = 10;
        }

        public void feed_file_paths(List<string> file_paths)
        {
            related_files = file_paths;
        }

        public void pre_fullbackup()
        {
            // Throws if scenarios is empty, since index 0 does not exist.
            scenarios[current_indice].pre_fullbackup.Invoke(this);
        }

        public void pre_prepare()
        {
            scenarios[current_indice].pre_prepare.Invoke(this);
        }

        public void post_prepare()
        {
            scenarios[current_indice].post_prepare.Invoke(this);
        }
        public void post_terminate()
        {
            scenarios[current_indice].post_terminate.Invoke(this);

            // With two scenarios, index 1 becomes 0, so they alternate on each cycle.
            current_indice = (current_indice + 1) % scenarios.Count;
            version++;
        }

        public void post_test()
        {
        }
    }

    public class Scenario
    {
        /// <summary>
        /// No-op hook for slots a scenario leaves without action.
        /// </summary>
        public static Action<ScenarioManager> nothing => (_scenario_manager) =>
        {
            Expression.Empty();
        };
        public Action<ScenarioManager> pre_fullbackup { get; }
        public Action<ScenarioManager> pre_prepare { get; }
        public Action<ScenarioManager> post_prepare { get; }
        public Action<ScenarioManager> post_terminate { get; }
        public Scenario(
            Action<ScenarioManager> _pre_fullbackup,
            Action<ScenarioManager> _pre_prepare,
            Action<ScenarioManager> _post_prepare,
            Action<ScenarioManager> _post_terminate
            )
        {
            pre_fullbackup = _pre_fullbackup;
            pre_prepare = _pre_prepare;
            post_prepare = _post_prepare; ;
            post_terminate = _post_terminate;
        }
    }
}
