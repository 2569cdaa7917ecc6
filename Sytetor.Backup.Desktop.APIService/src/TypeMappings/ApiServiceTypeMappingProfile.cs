/*
 * Sets up an AutoMapper profile whose mappings are configured in the constructor, with a context
 * created lazily from the supplied factory the first time Initialize runs.
 */
using AutoMapper;
using System;

using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Context;

namespace Sytetor.Backup.Desktop.APIService.TypeMappings;

public partial class ApiServiceTypeMappingProfile : Profile
{
    private ICommonContext _commonContext;
    private readonly Func<ICommonContext> _contextFactory;

    public ApiServiceTypeMappingProfile(Func<ICommonContext> contextFactory)
    {
        _contextFactory = contextFactory;
        ConfigureMappings();
    }

    private void Initialize()
    {
        // The factory is called only once; later calls reuse the cached context.
        if (_commonContext == null)
        {
            _commonContext = _contextFactory();
        }
    }

    #region AUXILIARY

    /// <summary>
    /// Uses the runtime type name, so a subclass reports its own name.
    /// </summary>
    public override string ProfileName => GetType().Name;

    #endregion

}
