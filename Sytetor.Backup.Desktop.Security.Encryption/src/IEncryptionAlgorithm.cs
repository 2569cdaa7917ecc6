using System.Threading.Tasks;

namespace Sytetor.Backup.Desktop.Security.Encryption
{
    /// <summary>
    /// Key and IV are state shared by every later call, so changing them affects all subsequent
    /// Encrypt and Decrypt calls.
    /// </summary>
    public interface IEncryptionAlgorithm
    {
        public byte[] Key { get; set; }
        public byte[] IV { get; set; }

        byte[] Encrypt(byte[] plain);

        byte[] Decrypt(byte[] cipher);

        /// <summary>
        /// Encrypts <paramref name="plain"/> using the currently set key and IV.
        /// </summary>
        Task<byte[]> EncryptAsync(byte[] plain);

        /// <summary>
        /// Decrypts <paramref name="cipher"/> using the currently set key and IV.
        /// </summary>
        Task<byte[]> DecryptAsync(byte[] cipher);
    }
}
