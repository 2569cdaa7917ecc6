/*
 * Pass-through encryption manager whose encrypt and decrypt calls return their input unchanged, so
 * stored text stays readable.
 */
using Sytetor.Backup.Desktop.Interoperability.Domains.Security;

namespace Sytetor.Backup.Desktop.DatabaseBackup.Temp
{
    public class EncryptionManagerMock : IEncryptionManager
    {
        public string EncryptData(string plainText)
        {
            // Round trips hold trivially: DecryptData(EncryptData(x)) equals x.
            return plainText;
        }

        public string DecryptData(string cipherText)
        {
            return cipherText;
        }

        public Task<string> EncryptDataAsync(string plainText)
        {
            return Task.FromResult(plainText);
        }

        public Task<string> DecryptDataAsync(string cipherText)
        {
            return Task.FromResult(cipherText);
        }

        /// <summary>
        /// Reset and InvalidateKey do nothing, and IsReady is always true.
        /// </summary>
        public void Reset()
        {

        }

        public bool IsReady { get; } = true;

        public void InvalidateKey()
        {

        }
    }
}
