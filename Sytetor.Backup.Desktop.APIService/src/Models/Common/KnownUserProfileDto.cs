/*
 * Describes a user profile known on this machine: a local id and optional cloud id, domain and
 * user names, and for each of desktop, documents, images, videos and music a path string plus a
 * Folder entity. CreatedAt is required, while DeletedAt is nullable and left null when no deletion
 * time is set.
 */
using System;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;

namespace Sytetor.Backup.Desktop.APIService.Models.Common
{
    public class KnownUserProfileDto
    {
        public long Id { get; set; }
        public long? CloudId { get; set; }
        public string UserDomain { get; set; }
        public string UserDnsDomain { get; set; }
        public string UserName { get; set; }
        /// <summary>
        /// Each path string sits beside its Folder object; this class does not keep the two in
        /// step.
        /// </summary>
        public string DesktopPath { get; set; }
        public Folder DesktopFolder { get; set; }
        public string DocumentsPath { get; set; }
        public Folder DocumentsFolder { get; set; }
        public string ImagesPath { get; set; }
        public Folder ImagesFolder { get; set; }
        public string VideosPath { get; set; }
        public Folder VideosFolder { get; set; }
        public string MusicPath { get; set; }
        public Folder MusicFolder { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime? DeletedAt { get; set; }
    }
}
