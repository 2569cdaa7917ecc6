/*
 * Wraps a caller-supplied Aes object, forcing CBC mode and a 256-bit key size, and encrypts or
 * decrypts whole byte arrays in memory. Each call builds a fresh transform from the current Key
 * and IV, writes the input through a write-mode CryptoStream into a MemoryStream, and flushes the
 * final block before copying the bytes out. Key and IV pass straight through to the shared Aes
 * object, so changing them affects all later calls.
 */
using System.IO;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace Sytetor.Backup.Desktop.Security.Encryption
{
    /// <summary>
    ///     AES (AES-CBC or AES-256-CBC) encryption algorithm
    /// </summary>
    public class Aes256Encryption : IEncryptionAlgorithm
    {
        private readonly Aes _aes;

        #region api
        public byte[] Key
        {
            get => _aes.Key;
            set => _aes.Key = value;
        }

        public byte[] IV
        {
            get => _aes.IV;
            set => _aes.IV = value;
        }

        public byte[] Decrypt(byte[] cipher)
        {
            // The decryptor captures Key and IV now, so a key swapped in by a caller applies from
            // the next call.
            var transform = _aes.CreateDecryptor();

            using var memStream = new MemoryStream();
            using var cryptoStream = new CryptoStream(memStream, transform, CryptoStreamMode.Write);
            cryptoStream.Write(cipher, 0, cipher.Length);
            // Writes the last padded block. Without this call the output is short. A wrong key or
            // damaged input fails here with a CryptographicException.
            cryptoStream.FlushFinalBlock();
            return memStream.ToArray();
        }

        public byte[] Encrypt(byte[] plain)
        {
            var transform = _aes.CreateEncryptor();

            using var memStream = new MemoryStream();
            using var cryptoStream = new CryptoStream(memStream, transform, CryptoStreamMode.Write);
            // With the default PKCS7 padding, a 20-byte input encrypts to 32 bytes, and a 16-byte
            // input encrypts to 32 bytes as well.
            cryptoStream.Write(plain, 0, plain.Length);
            cryptoStream.FlushFinalBlock();
            return memStream.ToArray();
        }

        public Aes256Encryption(Aes aes)
        {
            _aes = aes;
            _aes.Mode = CipherMode.CBC;
            // Setting KeySize discards any key already on the Aes object, so Key must be assigned
            // after construction.
            _aes.KeySize = 256;
        }

        #endregion

        public async Task<byte[]> EncryptAsync(byte[] plain)
        {
            var transform = _aes.CreateEncryptor();

            using var memStream = new MemoryStream();
            using (var cryptoStream = new CryptoStream(memStream, transform, CryptoStreamMode.Write))
            {
                await cryptoStream.WriteAsync(plain, 0, plain.Length);
                cryptoStream.FlushFinalBlock();

                return memStream.ToArray();
            }
        }

        public async Task<byte[]> DecryptAsync(byte[] cipher)
        {
            var transform = _aes.CreateDecryptor();

            using var memStream = new MemoryStream();
            using (var cryptoStream = new CryptoStream(memStream, transform, CryptoStreamMode.Write))
            {
                await cryptoStream.WriteAsync(cipher, 0, cipher.Length);
                cryptoStream.FlushFinalBlock();

                return memStream.ToArray();
            }
        }
    }
}
