/*
 * Plain data shapes for local users and processes: a profile and an account, each identified by a
 * Sid, a computer's user name, and a running process's path and owner. LocalUserAccount's
 * LocalAccount, Disabled and Lockout flags have internal setters, so only code in this assembly
 * can change them.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model
{
	public class LocalUserProfile
	{
		public string Sid
		{
			get;
			set;
		}

		public string DomainName
		{
			get;
			set;
		}

		public string UserName
		{
			get;
			set;
		}
	}

	public class LocalUserAccount
	{
		public string Sid
		{
			get;
			set;
		}

		public string Domain
		{
			get;
			set;
		}

		public string Name
		{
			get;
			set;
		}

		public bool LocalAccount
		{
			get;
			internal set;
		}

		public bool Disabled
		{
			get;
			internal set;
		}

		public bool Lockout
		{
			get;
			internal set;
		}
	}

	public class ComputerSystem
	{
#pragma warning disable IDE1006 // Naming Styles
		public string UserName
		{
			get;
			set;
		}
#pragma warning restore IDE1006 // Naming Styles
	}

	public class RunningProcess
	{
		public string ExecutablePath
		{
			get;
			set;
		}

		public string[] Owner
		{
			get;
			set;
		}
	}
}
