/*
 * A user's known shell folders. For each of the desktop, documents, images, videos and music
 * folders it stores the path as text and an optional link to a Folder row. It also holds the
 * user's cloud id, domain names and creation and deletion times.
 */
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Base;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model
{
    public class KnownUserProfile : BaseEntity<long>
    {
        [Column(Order = 1)]
        public long? CloudId { get; set; }

        [Column(Order = 2)]
        public string UserDomain { get; set; }

        [Column(Order = 3)]
        public string UserDnsDomain { get; set; }

        /// <summary>
        /// Required makes the UserName column non-nullable, and EF Core validation rejects a
        /// profile without a user name.
        /// </summary>
        [Column(Order = 4)]
        [Required]
        public string UserName { get; set; }

        [Column(Order = 5)]
        public string DesktopPath { get; set; }

        /// <summary>
        /// Each folder has the same pair of properties: a nullable id column and a navigation bound
        /// to it by ForeignKey. So a path can be stored before or without a matching Folder row.
        /// </summary>
        [Column(Order = 6)]
        public virtual long? DesktopFolderId { get; set; }

        [ForeignKey(nameof(DesktopFolderId))]
        public Folder DesktopFolder { get; set; }

        [Column(Order = 7)]
        public string DocumentsPath { get; set; }

        [Column(Order = 8)]
        public virtual long? DocumentsFolderId { get; set; }

        [ForeignKey(nameof(DocumentsFolderId))]
        public Folder DocumentsFolder { get; set; }

        [Column(Order = 9)]
        public string ImagesPath { get; set; }

        [Column(Order = 10)]
        public virtual long? ImagesFolderId { get; set; }

        [ForeignKey(nameof(ImagesFolderId))]
        public Folder ImagesFolder { get; set; }

        [Column(Order = 11)]
        public string VideosPath { get; set; }

        [Column(Order = 12)]
        public virtual long? VideosFolderId { get; set; }

        [ForeignKey(nameof(VideosFolderId))]
        public Folder VideosFolder { get; set; }

        [Column(Order = 13)]
        public string MusicPath { get; set; }

        [Column(Order = 14)]
        public virtual long? MusicFolderId { get; set; }

        [ForeignKey(nameof(MusicFolderId))]
        public Folder MusicFolder { get; set; }

        [Column(Order = 15)]
        public DateTime CreatedAt { get; set; }

        [Column(Order = 16)]
        public DateTime? DeletedAt { get; set; }

        /// <summary>
        /// Builds one line per folder path, and every line, the last included, ends with CRLF.
        /// ImagesPath is printed under the label "Pictures". A null path prints as an empty value
        /// after its label.
        /// </summary>
        public override string ToString()
        {
            return $"Desktop Path: {DesktopPath}\r\n" +
            $"Documents Path: {DocumentsPath}\r\n" +
            $"Pictures Path: {ImagesPath}\r\n" +
            $"Videos Path: {VideosPath}\r\n" +
            $"Music Path: {MusicPath}\r\n";
        }
    }
}
