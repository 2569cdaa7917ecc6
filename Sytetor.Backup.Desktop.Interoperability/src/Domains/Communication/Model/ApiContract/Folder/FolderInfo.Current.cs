/*
 * Describes a folder on an installation with its parent link, status as id and text, known-folder
 * name and lifecycle times, plus key/value metadata rows that point back to it through FolderId.
 */
using System.Collections.Generic;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.Folder;

public class FolderInfo
{
    public long Id { get; set; }
    public string Name { get; set; }
    public string Path { get; set; }
    public long? ParentId { get; set; }
    public Guid? Uuid { get; set; }
    public long? CreatedBy { get; set; }
    public long InstallationId { get; set; }
    public bool IsAgentBased { get; set; }
    public int? StatusId { get; set; }
    /// <summary>
    /// The ? on these strings is only an annotation; Newtonsoft does not enforce it when reading.
    /// </summary>
    public string? Status { get; set; }
    public string? KnownFolder { get; set; }
    public DateTime? DeletedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    public DateTime CreatedAt { get; set; }
    public List<FolderInfoMeta> Metas { get; set; }
}

/// <summary>
/// One metadata pair; Value is a plain string, so typed data must be parsed by whoever reads it.
/// </summary>
public class FolderInfoMeta
{
    public long Id { get; set; }
    public long FolderId { get; set; }
    public string Key { get; set; }
    public string Value { get; set; }
    public DateTime UpdatedAt { get; set; }
    public DateTime CreatedAt { get; set; }
}
