/*
 * Picks an uploader for a file from its length, part size and versioning type, getting each
 * instance from an injected creator delegate rather than constructing it here.
 */
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Components.Upload;
using System;

namespace Sytetor.Backup.Desktop.Synchronization.Components.Upload;

public class FileUploaderFactory : IFileUploaderFactory
{
    private readonly Func<MultiPartUploader> _multipartCreator;
    private readonly Func<SinglePartUploaderSimple> _singlePartSimpleCreator;
    private readonly Func<UsnMultiPartUploader> _usnMultiPartCreator;

    public FileUploaderFactory(Func<MultiPartUploader> multipartCreator,
        Func<SinglePartUploaderSimple> singlePartSimpleCreator, Func<UsnMultiPartUploader> usnMultiPartCreator)
    {
        _multipartCreator = multipartCreator;
        _singlePartSimpleCreator = singlePartSimpleCreator;
        _usnMultiPartCreator = usnMultiPartCreator;
    }
    public IFileUploader CreateFileUploader(long fileLength, long partSize,FileVersioningType versioningType = FileVersioningType.Normal)
    {
        if (versioningType == FileVersioningType.Normal)
        {
            // The comparison is inclusive: with partSize 100, a 100-byte file goes single-part and
            // a 101-byte file goes multipart.
            if (fileLength <= partSize) return _singlePartSimpleCreator.Invoke();
            return _multipartCreator.Invoke();
        }

        // Any versioning type other than Normal takes the USN multipart uploader, whatever the
        // file length.
        return _usnMultiPartCreator.Invoke();
    }
}
