/*
 * Query filter for file transfers: optional domain, transfer type and source id, a set of file
 * ids, and options for how much detail each item carries.
 */
using System;
using System.Collections.Generic;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.CloudOperations;

public class FileTransferQuery
{
    public ApplicationDomain? TransferDomain { get; set; }
    public FileTransferType? TransferType { get; set; }
    public Guid? TransferSourceId { get; set; }
    public IEnumerable<long> FileIds { get; set; }
    public FileTransferItemInformationOptions TransferItemInformationOptions { get; set; }
}
