/*
 * Describes a stored file with its folder, sizes, owner and lifecycle times, plus version data:
 * lists of all versions, shifts and bases, and the latest, latest active and latest base versions.
 * ToString prints only Id and StatusId, so Id 42 with a null StatusId gives "Id: 42, StatusId: ".
 */
namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.File;

public class FileInfo
{
    public long        Id                           { get; set; }
    /// <summary>
    /// Nullable, so a file may arrive without a Uuid.
    /// </summary>
    public Guid?        Uuid { get; set; }

    public long        FolderId                     { get; set; }
    public string        Path         { get; set; }
    public string        Name         { get; set; }
    public string Description { get; set; }
    public long        Length       { get; set; }
    public long        RealLength   { get; set; }
    public long? OwnerId { get; set; }
    public long? CreatedBy { get; set; }
    public int? StatusId { get; set; }
    public DateTime?      DeletedAt { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime        UpdatedAt    { get; set; }
    /// <summary>
    /// The list and version properties have no initializers and stay null when their keys are
    /// missing.
    /// </summary>
    public IEnumerable<FileVersionInfo> Versions { get; set; }
    public FileVersionInfo              LastVersion { get; set; }
    public FileVersionInfo              LastActiveVersion     { get; set; }
    public IEnumerable<FileVersionInfo> Shifts { get; set; }
    public IEnumerable<FileVersionInfo> Bases { get; set; }
    public FileVersionInfo              LastBase { get; set; }

    /// <inheritdoc />
    public override string ToString() { return $"Id: {Id}, StatusId: {StatusId}"; }
}
