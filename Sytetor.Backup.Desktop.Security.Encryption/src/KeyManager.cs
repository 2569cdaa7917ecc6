using System;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.Audit;
using Sytetor.Backup.Desktop.Interoperability.Base.ExceptionHandling;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Security;
using Sytetor.Backup.Desktop.Interoperability.Utility;

namespace Sytetor.Backup.Desktop.Security.Encryption
{
    /// <summary>
    /// Main key between server and client
    /// </summary>
    public class KeyManager : ComponentBase<ICommonContext>, IKeyManager
    {
        #region Keys

        /// <summary>
        /// Shared main key for service and server
        /// </summary>
        private static readonly byte[] MainKey = new byte[]
        {
            0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
            0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00
        };

        #endregion

        #region fields and constructor

        private readonly IEncryptionAlgorithm _encryptionAlgorithm;
        private readonly IAuthenticationApiClient _securityApi;

        public KeyManager(ILifetimeScope lifetimeScope, IEncryptionAlgorithm encryptionAlgorithm, IAuthenticationApiClient securityApi) : base(lifetimeScope)
        {
            _encryptionAlgorithm = encryptionAlgorithm;
            _encryptionAlgorithm.IV = Iv;
            // This instance starts on MainKey, which wraps the data key exchanged with the server.
            // The data key itself is only held in _encryptionKey.
            _encryptionAlgorithm.Key = MainKey;
            _securityApi = securityApi;
        }

        #endregion

        #region api
        public byte[] GetIv()
        {
            return Iv;
        }

        public byte[] GetKey()
        {
            // Null until a key is recovered or registered, and null again after Reset.
            if (_encryptionKey == null)
            {
                throw new Exception("Encryption key is not ready");
            }

            return _encryptionKey;
        }

        /// <summary>
        /// Registers a callback that is invoked when the encryption key changes.
        /// </summary>
        public void SetKeyChangedHandler(Func<Task> handler)
        {
            // Only one handler is kept; a later call replaces the earlier one.
            _onKeyChanged = handler;
        }

        #endregion

        #region interface implementation

        #region key renew
        public void Reset()
        {
            _encryptionKey = null;
            // Puts the algorithm back on MainKey and clears the runtime flag. The server is not
            // contacted.
            _encryptionAlgorithm.Key = MainKey;
            Context.Runtime.HasEncryptionKey = false;
        }

        /// Recovers encryption key from server on startup, or registers a new one if not found or mismatched.
        /// Server is the source of truth — local key is only used as a fast path when server confirms it.
        /// Returns true if key is ready (recovered or registered).
        public async Task<bool> RecoverOrRegisterKeyAsync(CancellationToken ct = default)
        {
            // Without an active installation the server is never queried, and a new key is always
            // registered.
            var (status, serverKey) = Context.Runtime.ActiveInstallation == null
                ? (KeyRecoveryStatus.NotFound, null)
                : await RecoverKeyAsync(ct);
            switch (status)
            {
                case KeyRecoveryStatus.Recovered:
                    return true;
                case KeyRecoveryStatus.Mismatch:
                    //server has a different key — adopt it (server is source of truth)
                    Logger.LogWarning("Server encryption key differs from local key. Adopting server key...");
                    // Data encrypted under the old local key cannot be read with the new one, so
                    // the handler is told.
                    _encryptionKey = serverKey;
                    await NotifyKeyChangedAsync();
                    return true;
                // Also reached when the server key cannot be decrypted or has the wrong length, so
                // such a key is overwritten by a new registration.
                case KeyRecoveryStatus.NotFound:
                {
                    if (_encryptionKey != null)
                    {
                        Logger.LogWarning("Server lost the encryption key. Registering a new key...");
                    }
                    var registered = await RegisterKeyAsync(ct);
                    if (registered)
                    {
                        await NotifyKeyChangedAsync();
                    }
                    return registered;
                }
                default:
                    return false;
            }
        }

        /// Recovers the server's key; a key that differs from the local one is adopted as in RecoverOrRegisterKeyAsync.
        async Task<bool> IKeyManager.RecoverKeyAsync(CancellationToken ct)
        {
            var (status, serverKey) = await RecoverKeyAsync(ct);
            if (status == KeyRecoveryStatus.Mismatch)
            {
                _encryptionKey = serverKey;
                await NotifyKeyChangedAsync();
            }

            return status != KeyRecoveryStatus.NotFound;
        }

        /// True when a key is held, or once the server's key is recovered.
        public async Task<bool> HasKeyAsync(CancellationToken ct = default)
        {
            // Short-circuits, so the server is not called while a key is held locally.
            return _encryptionKey != null || await ((IKeyManager)this).RecoverKeyAsync(ct);
        }

        /// Recovers encryption key from the server.
        /// Returns the result status and the decrypted server key (if available).
        private async Task<(KeyRecoveryStatus Status, byte[] ServerKey)> RecoverKeyAsync(CancellationToken ct)
        {
            try
            {
                var keyString = await _securityApi.GetEncryptionKeyAsync();
                if (string.IsNullOrEmpty(keyString))
                {
                    return (KeyRecoveryStatus.NotFound, null);
                }

                byte[] decryptedServerKey;
                try
                {
                    decryptedServerKey = await DecryptServerKeyAsync(keyString);
                }
                catch (Exception ex)
                {
                    Logger.LogWarning(ex, "Failed to decrypt server key. Data may be corrupted.");
                    return (KeyRecoveryStatus.NotFound, null);
                }

                // AES-256 needs exactly 32 bytes; any other length is treated as no key.
                if (decryptedServerKey == null || decryptedServerKey.Length != 32)
                {
                    Logger.LogWarning("Server returned invalid encryption key (expected 32 bytes, got {Length}).",
                        decryptedServerKey?.Length ?? 0);
                    return (KeyRecoveryStatus.NotFound, null);
                }

                // If we already hold a local key, verify it matches the server's
                if (_encryptionKey != null && !_encryptionKey.SequenceEqual(decryptedServerKey))
                {
                    return (KeyRecoveryStatus.Mismatch, decryptedServerKey);
                }

                // No local key — adopt the server's key
                if (_encryptionKey == null)
                {
                    _encryptionKey = decryptedServerKey;
                }

                return (KeyRecoveryStatus.Recovered, decryptedServerKey);
            }
            catch (ActivityException activityEx) when (activityEx.Type == ActivityExceptionType.NotFound)
            {
                return (KeyRecoveryStatus.NotFound, null);
            }
        }

        public async Task<bool> RegisterKeyAsync(CancellationToken ct = default)
        {
            try
            {
                var encryptionKey = new byte[32];
                // Fills 32 bytes from the cryptographic RNG for AES-256. Wrapped under MainKey
                // they become 48 bytes with the default padding.
                RandomNumberGenerator.Fill(encryptionKey);

                // The algorithm's previous key is restored in finally, so it survives even if
                // encryption throws.
                var saved = _encryptionAlgorithm.Key;
                _encryptionAlgorithm.Key = MainKey;
                byte[] encryptedEncryptionKey;
                try
                {
                    encryptedEncryptionKey = await _encryptionAlgorithm.EncryptAsync(encryptionKey);
                }
                finally
                {
                    _encryptionAlgorithm.Key = saved;
                }
                var keyString = Conversion.ToString(encryptedEncryptionKey);

                // If the push throws, _encryptionKey keeps its previous value and the catch
                // returns false.
                await _securityApi.SetEncryptionKeyAsync(keyString);
                _encryptionKey = encryptionKey; // only store after successful server push
                return true;
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Encryption key registration failed!");
                return false;
            }
        }

        private async Task NotifyKeyChangedAsync()
        {
            if (_onKeyChanged == null)
            {
                return;
            }

            // Handler failures are logged, not rethrown, so the key change still reports success.
            try
            {
                await _onKeyChanged();
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Key change handler failed! Encrypted data may need manual cleanup.");
            }
        }

        /// Decrypts data using the MainKey (AES-256-CBC).
        private async Task<byte[]> DecryptServerKeyAsync(string cipherText)
        {
            var bytes = Conversion.ToByteArray(cipherText);
            // Same save and restore as in RegisterKeyAsync, so a decryption failure does not leave
            // MainKey in place of the previous key.
            var saved = _encryptionAlgorithm.Key;
            _encryptionAlgorithm.Key = MainKey;
            try
            {
                return await _encryptionAlgorithm.DecryptAsync(bytes);
            }
            finally
            {
                _encryptionAlgorithm.Key = saved;
            }
        }

        #endregion


        #region Private variables

        /// <summary>
        /// This IV wraps the server key, and GetIv also hands it to EncryptionManager for data
        /// encryption.
        /// </summary>
        private static readonly byte[] Iv = new byte[]
        {
            0xff, 0xea, 0x62, 0x63, 0xc8, 0x96, 0x40, 0x54, 0x48, 0x68, 0x2a, 0x81, 0x38, 0x7c, 0x07, 0xc3
        };

        /// <summary>
        /// Server-provided AES key for data encryption at rest
        /// </summary>
        private byte[] _encryptionKey;

        private Func<Task> _onKeyChanged;

        private enum KeyRecoveryStatus
        {
            Recovered,  // server has the same key we have
            NotFound,   // server has no key (or it couldn't be decrypted)
            Mismatch    // server has a different key than we do
        }

        #endregion

        #endregion
    }
}
