/*
 * Three counters for dashboard display: files excluded by the system, files excluded by policy,
 * and databases being backed up.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model
{
	public class DashboardData
	{
		public int NumberOfFilesExcludedBySystem
		{
			get;
			set;
		}

		public int NumberOfFilesExcludedByPolicy
		{
			get;
			set;
		}

		public int NumberOfDatabasesBeingBackedUp
		{
			get;
			set;
		}
	}
}
