/*
 * Hands out file downloaders by invoking the Func supplied at construction, so whether each call
 * gets a new or a shared FileDownloader depends entirely on how that delegate was built.
 */
using Autofac;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Components.Download;
using System;

namespace Sytetor.Backup.Desktop.Synchronization.Components.Download
{
    public class FileDownloaderFactory : IFileDownloaderFactory
    {
        private readonly Func<FileDownloader> _downloderCreator;


        public FileDownloaderFactory(Func<FileDownloader> downloderCreator)
        {
            _downloderCreator = downloderCreator;
        }

        public IFileDownloader CreateFileDownloader()
        {
            return _downloderCreator();
        }
    }
}
