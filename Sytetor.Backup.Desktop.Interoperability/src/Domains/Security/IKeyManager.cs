/*
 * Declares key handling: it reads key and IV bytes, registers or recovers a key (or does either),
 * checks for a key, resets, and sets a key-changed handler.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Security;

public interface IKeyManager
{
    byte[] GetKey();
    byte[] GetIv();
    Task<bool> RegisterKeyAsync(CancellationToken ct = default);
    Task<bool> RecoverKeyAsync(CancellationToken ct = default);
    Task<bool> RecoverOrRegisterKeyAsync(CancellationToken ct = default);
    Task<bool> HasKeyAsync(CancellationToken ct = default);
    void Reset();
    void SetKeyChangedHandler(Func<Task> handler);
}
