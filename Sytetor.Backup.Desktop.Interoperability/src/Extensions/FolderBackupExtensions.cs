using System.Linq.Expressions;
using Sytetor.Backup.Desktop.Interoperability.Base.Repository;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Model;

namespace Sytetor.Backup.Desktop.Interoperability.Extensions;

public static class FolderBackupExtensions
{
    /// <summary>
    /// One page (numbered from 1) of the entities that match, in the order given.
    /// </summary>
    public static async Task<IEnumerable<TEntity>> GetPageAsync<TEntity, TKey, TOrder>(this IRepository<TEntity, TKey> repository,
        int page, int perPage, Expression<Func<TEntity, bool>> predicate, Expression<Func<TEntity, TOrder>> orderBy)
        => (await repository.QueryLazyAsync(predicate)).OrderBy(orderBy).Skip((page - 1) * perPage).Take(perPage).ToList();

    /// <summary>
    /// No setting names paths exempt from version limiting, so every path is limited.
    /// </summary>
    public static FileVersionLimitingType GetVersionLimitingType(this string path) => FileVersionLimitingType.OnePerDay;

    /// <summary>
    /// Takes the file's length from the disk and returns by how much it changed.
    /// </summary>
    public static long UpdateLength(this Domains.DataAccess.Model.File file)
    {
        var previousLength = file.Length;
        var info = new FileInfo(file.Path);
        if (info.Exists)
            file.Length = info.Length;
        return file.Length - previousLength;
    }
}
