/*
 * Paging and text filters for listing SQL files. GetQueryString turns them into snake_case query
 * parameters, with page 1 and 50 per page as the defaults.
 */
using System.Collections.Generic;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.UsnFile
{
    public class UsnSqlFileFilter
    {
        public int Page { get; set; } = 1;
        public int PerPage { get; set; } = 50;
        public string TaskName { get; set; }
        public string ServerAddress { get; set; }
        public string DbName { get; set; }

        /// <summary>
        /// Always includes page and per_page; each text filter is added only when it is non-empty.
        /// Example: Page 2, DbName "sales", other filters null gives page=2, per_page=50,
        /// db_name=sales.
        /// </summary>
        public Dictionary<string, object> GetQueryString()
        {
            var elements = new Dictionary<string, object>
            {
                { "page", Page },
                { "per_page", PerPage }
            };
            if (!string.IsNullOrEmpty(TaskName))
            {
                elements.Add("task_name", TaskName);
            }
            if (!string.IsNullOrEmpty(ServerAddress))
            {
                elements.Add("server_address", ServerAddress);
            }
            if (!string.IsNullOrEmpty(DbName))
            {
                elements.Add("db_name", DbName);
            }
            return elements;
        }
    }
}
