/*
 * Stands in for the encryption manager by returning every input unchanged, so encrypting and then
 * decrypting yields the original text. It always reports ready.
 */
using Sytetor.Backup.Desktop.Interoperability.Domains.Security;
using System.Security;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace Sytetor.Backup.Desktop.DatabaseBackup.Temp
{
    public class EncryptionManagerMock : IEncryptionManager
    {

        public string EncryptData(string plainText)
        {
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

        public bool IsReady => true;

        /// <summary>
        /// Holds no state, so there is nothing to reset.
        /// </summary>
        public void Reset()
        {
           
        }
    }
}
