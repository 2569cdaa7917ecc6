using System.Text;
using System.Threading.Tasks;
using Sytetor.Backup.Desktop.Interoperability.Domains.Security;
using Sytetor.Backup.Desktop.Interoperability.Utility;

namespace Sytetor.Backup.Desktop.Security.Encryption
{
    /// <summary>
    ///     Encrypt or decrypt the data with the key from the server
    /// </summary>
    /// <remarks>
    ///     The encryption key is provided by the server to ensure that no keys are stored within the system, except in volatile memory.
    ///     This approach relies on the server's AES key (which remains secure on the server) when the encryption key is created,
    ///     guaranteeing that the encryption key cannot be used independently outside the services.
    ///     Consequently, the encryption key is also destroyed along with the backup service instance. If a new instance of the service is run subsequently,
    ///     the key will again be requested from the server.
    /// </remarks>
    public class EncryptionManager : IEncryptionManager
    {
        private readonly IEncryptionAlgorithm _algorithm;
        private readonly IKeyManager _keyManager;

        private bool _keyReceived;
        private readonly object _keyLock = new();

        public EncryptionManager(IEncryptionAlgorithm algorithm, IKeyManager keyManager)
        {
            _algorithm = algorithm;
            _keyManager = keyManager;

            // The IV is fixed once here, and every value uses it. Neither Reset nor InvalidateKey
            // changes it.
            _algorithm.IV = _keyManager.GetIv();
        }

        public string DecryptData(string cipherText)
        {
            CheckKey();

            // Expects the string form that EncryptData produces through Conversion.ToString.
            var data = Conversion.ToByteArray(cipherText);
            var decrypted = _algorithm.Decrypt(data);
            return Encoding.UTF8.GetString(decrypted);
        }

        public async Task<string> DecryptDataAsync(string cipherText)
        {
            CheckKey();

            var data = Conversion.ToByteArray(cipherText);
            var decrypted = await _algorithm.DecryptAsync(data);
            return Encoding.UTF8.GetString(decrypted);
        }

        public void Reset()
        {
            lock (_keyLock)
            {
                // Clears the key in both places. Until the key manager recovers or registers a key
                // again, CheckKey throws because GetKey has nothing to return.
                _keyManager.Reset();
                _keyReceived = false; //setting a flag that key is not received
            }
        }

        public string EncryptData(string plainText)
        {
            CheckKey();

            var data = Encoding.UTF8.GetBytes(plainText);
            var encrypted = _algorithm.Encrypt(data);
            return Conversion.ToString(encrypted);
        }

        public async Task<string> EncryptDataAsync(string plainText)
        {
            CheckKey();

            var data = Encoding.UTF8.GetBytes(plainText);
            var encrypted = await _algorithm.EncryptAsync(data);
            return Conversion.ToString(encrypted);
        }

        public void InvalidateKey()
        {
            lock (_keyLock)
            {
                // Only the flag is cleared, so the next CheckKey re-reads whatever key the key
                // manager holds now, such as a key adopted from the server.
                _keyReceived = false;
            }
        }

        public void CheckKey()
        {
            // The lock makes concurrent callers fetch the key once. If GetKey throws, the flag
            // stays false, the exception reaches the Encrypt or Decrypt caller, and the next call
            // tries again.
            lock (_keyLock)
            {
                if (!_keyReceived)
                {
                    //only if key is not received perform the Task
                    _algorithm.Key = _keyManager.GetKey();
                    _keyReceived = true;
                }
            }
        }

        public bool IsReady
        {
            get
            {
                try
                {
                    // An unlocked fast path; CheckKey checks the flag again under the lock.
                    if (!_keyReceived)
                    {
                        CheckKey();
                    }
                }
                catch
                {
                    // ignored
                }

                // Any failure to obtain the key is swallowed, so this reports false instead of
                // throwing.
                return _keyReceived;
            }
        }
    }
}
