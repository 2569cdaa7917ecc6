/*
 * Records the outcome of each step in uploading a file and its signature, where null means the
 * step was not performed. ToString renders these states as a multi-line report. ThrowIfFailed
 * checks the steps in a fixed order and turns the first failure into an exception prefixed with
 * Name. The file and signature upload descriptors are held next to single-part flags, which decide
 * how part counts are reported.
 */
using System;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Models
{
    public class SynchronizationDescriptor
    {
        /// <summary>
        /// IsRecoveryUpload is fixed at construction and has no setter.
        /// </summary>
        public SynchronizationDescriptor(bool isRecoveryUpload)
        {
            IsRecoveryUpload = isRecoveryUpload;
        }

        public string Name { get; set; }

        public IUploadDescriptor FileDescriptor { get; set; }

        public IUploadDescriptor SignatureDescriptor { get; set; }

        public bool IsRecoveryUpload { get; }

        #region IsSinglePart

        public bool IsFileSinglePart { get; set; }

        public bool IsSignatureSinglePart { get; set; }

        #endregion

        #region File Operations

        /// <summary>
        /// Each nullable result has three states: null for not performed, true for success and
        /// false for failure.
        /// </summary>
        public bool? IsInitializationSuccessful { get; set; }

        public bool? IsFileUploadSuccessful { get; set; }

        public bool? IsFileFinalizationSuccessful { get; set; }

        public bool? IsFileMultipartCancellationSuccessful { get; set; }

        #endregion

        #region Signature Operations

        public bool? IsSignatureUploadSuccessful { get; set; }

        public bool? IsSignatureFinalizationSuccessful { get; set; }

        public bool? IsSignatureMultipartCancellationSuccessful { get; set; }

        #endregion


        public override string ToString()
        {
            // Each step prints Not performed, Successful or Failed from its flag. The file part
            // count is 1 when the upload is single-part; otherwise it is the file descriptor's
            // part count, which prints as empty when that descriptor or its parts are null.
            return
                $"File: {FileDescriptor?.UploadTask?.FileId}-{FileDescriptor?.UploadTask?.File.Path}" +
                $"\nInitialization: {(IsInitializationSuccessful is null ? "Not performed" : IsInitializationSuccessful.Value ? "Successful" : "Failed")}" +
                $"\nNumber of file parts: {(IsFileSinglePart ? 1 : FileDescriptor?.Parts?.Count)}" +
                $"\nFile upload: {(IsFileUploadSuccessful is null ? "Not performed" : IsFileUploadSuccessful.Value ? "Successful" : "Failed")}" +
                $"\nFile multipart finalization: {(IsFileFinalizationSuccessful is null ? "Not performed" : IsFileFinalizationSuccessful.Value ? "Successful" : "Failed")}" +
                $"\nFile multipart cancellation: {(IsFileMultipartCancellationSuccessful is null ? "Not performed" : IsFileMultipartCancellationSuccessful.Value ? "Successful" : "Failed")}" +
                $"\nSignature: {FileDescriptor?.UploadTask?.SignaturePath}" +
                $"\nNumber of signature parts: {(IsSignatureSinglePart ? 1 : SignatureDescriptor.Parts.Count)}" +
                $"\nSignature upload: {(IsSignatureUploadSuccessful is null ? "Not performed" : IsSignatureUploadSuccessful.Value ? "Successful" : "Failed")}" +
                $"\nSignature multipart finalization: {(IsSignatureFinalizationSuccessful is null ? "Not performed" : IsSignatureFinalizationSuccessful.Value ? "Successful" : "Failed")}" +
                $"\nSignature multipart cancellation: {(IsSignatureMultipartCancellationSuccessful is null ? "Not performed" : IsSignatureMultipartCancellationSuccessful.Value ? "Successful" : "Failed")}";
        }

        public void ThrowIfFailed()
        {
            // Initialization and file upload must be true, so null counts as a failure for them.
            // Later steps fail only when they are explicitly false, so steps that were never
            // performed pass. Example: initialization true, upload true and signature upload false
            // yields "signature upload failed!".
            var result = IsInitializationSuccessful != true ? "upload initialization failed!"
                : IsFileUploadSuccessful != true ? "upload failed!"
                : IsFileFinalizationSuccessful == false ? "upload finalization failed!"
                : IsFileMultipartCancellationSuccessful == false ? "upload cancellation failed!"
                : IsSignatureUploadSuccessful == false ? "signature upload failed!"
                : IsSignatureFinalizationSuccessful == false ? "signature upload finalization failed!"
                : IsSignatureMultipartCancellationSuccessful == false ? "signature upload cancellation failed!"
                : "Ok.";

            // "Ok." marks the no-failure case, so no failure text may equal it, and each message
            // is prefixed with Name.
            if (result != "Ok.") throw new Exception($"{Name} {result}");
        }
    }
}
