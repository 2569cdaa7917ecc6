using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Component;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Service;
using Autofac;

namespace Sytetor.Backup.Desktop.DatabaseBackup.Component;

/// <summary>
/// Represents the a component that manages tasks
/// </summary>
public abstract partial class TaskManagerBase : EntityComponentBase<IDatabaseBackupContext>
{
	#region Protected members

	#region Fields

	/// <summary>
	/// Acts as a field for lifetime scope
	/// </summary>
	private readonly ILifetimeScope _lifetimeScope;

    /// <summary>
    /// Private, but visible to every other part of this partial class, so those parts are where
    /// this field can be set and read.
    /// </summary>
    private IFolderBackupService _folderBackupService;

    #endregion

    #region Constructor


    /// <summary>
    /// Initializes a new instance of <see cref="TaskManagerBase" />.
    /// </summary>
    protected TaskManagerBase(ILifetimeScope lifetimeScope) : base(lifetimeScope)
	{
        // The same scope also goes to the base constructor; a copy is kept here because the base
        // class's copy may not be accessible from this class.
        _lifetimeScope = lifetimeScope;
    }

	#endregion

	#endregion
}
