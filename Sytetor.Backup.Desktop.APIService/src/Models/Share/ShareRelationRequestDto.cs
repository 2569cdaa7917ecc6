/*
 * Defines request and response shapes for sharing items and linking a share to related entries by
 * id.
 */
namespace Sytetor.Backup.Desktop.APIService.Models.Share;

public class ShareRelationRequestDto
{
    public long ShareId { get; set; }
    public string RelationType { get; set; }
    /// <summary>
    /// An array, so one request can link several related ids under a single relation type.
    /// </summary>
    public long[] RelationId { get; set; }
}

public class SharingDto
{
    public long Id { get; set; }
    public string Path { get; set; }
    public System.DateTime ShareTime { get; set; }
    public System.DateTime ExpireTime { get; set; }
    public string ShareType { get; set; }
    public string SharedBy { get; set; }
    public string Link { get; set; }
}

public class SharingRequestDto
{
    public string Name { get; set; }
    public string Description { get; set; }
    public string ShareType { get; set; }
    /// <summary>
    /// Nullable, so a sharing request may omit an expiry time.
    /// </summary>
    public System.Nullable<System.DateTime> ExpireTime { get; set; }
    public long ItemId { get; set; }
    public string ItemType { get; set; }
    public string RelationType { get; set; }
    /// <summary>
    /// Like ShareRelationRequestDto, pairs one relation type with several related ids.
    /// </summary>
    public long[] RelationId { get; set; }
}
