/*
 * Declares string encryption and decryption in sync and async forms, plus Reset and an IsReady
 * flag.
 */
using System.Threading.Tasks;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Security;
public interface IEncryptionManager
{
    string EncryptData(string plainText);
    string DecryptData(string cipherText);
    Task<string> EncryptDataAsync(string plainText);
    Task<string> DecryptDataAsync(string cipherText);
    void Reset();
    bool IsReady { get; }
}
