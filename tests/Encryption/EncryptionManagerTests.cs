/*
 * Tests the agent's encryption key life cycle against KeyServer, an in-memory authentication
 * client that only keeps and returns the encrypted key. Each container from Start is one agent
 * start sharing the given KeyServer, so a later start can recover what an earlier one registered.
 * IKeyManager must recover or register a key before IEncryptionManager can encrypt. The tests
 * check round trips, that another server's key does not decrypt, and that an undecryptable stored
 * key is replaced.
 */
using Autofac;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Activity;
using Sytetor.Backup.Desktop.Interoperability.Domains.Security;
using Sytetor.Backup.Desktop.Tests.Share;
using Xunit;

namespace Sytetor.Backup.Desktop.Tests.Encryption;

/// <summary>
/// The cloud's side of the key exchange: keeps the encrypted key the agent registers and hands it back.
/// </summary>
internal sealed class KeyServer : IAuthenticationApiClient
{
    /// <summary>
    /// Holds the last key the agent registered; null until then unless a test presets it.
    /// </summary>
    public string? StoredKey { get; set; }

    /// <summary>
    /// Hands back the stored value as it is, null included.
    /// </summary>
    public Task<string> GetEncryptionKeyAsync() => Task.FromResult(StoredKey!);

    public Task SetEncryptionKeyAsync(string encryptedKey)
    {
        StoredKey = encryptedKey;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Login and token calls are outside the key exchange and throw NotSupportedException if used.
    /// </summary>
    public Task<IActivityOutput<LoginResultInfo>> LoginAsync(LoginInfo loginInfo) => throw new NotSupportedException();
    public Task<IActivityOutput<LoginResultInfo>> LoginBlindAsync(LoginInfo loginInfo) => throw new NotSupportedException();
    public Task<IActivityOutput<LoginResultInfo>> RefreshTokenAsync(string? currentTokenString = null) => throw new NotSupportedException();
    public Task<IActivityOutput<LoginResultInfo>> RefreshV1TokenAsync(string currentTokenString = null) => throw new NotSupportedException();
    public Task<IActivityOutput<LoginResultInfo>> RefreshV2TokenAsync(string refreshTokenString = null) => throw new NotSupportedException();
    public Task<IActivityOutput<LoginResultInfo>> RefreshRefreshTokenAsync(string refreshTokenString) => throw new NotSupportedException();
    public Task<bool> ForgotPasswordAsync(LoginInfo loginInfo) => throw new NotSupportedException();
    /// <summary>
    /// Component members return fixed values, except Context, which throws if read.
    /// </summary>
    public Guid Id => Guid.Empty;
    public string Name => nameof(KeyServer);
    public ComponentStatus Status => ComponentStatus.Running;
    public Task<bool> FreezeAsync() => Task.FromResult(false);
    public Task<bool> DeFreezeAsync() => Task.FromResult(false);
    public ICommunicationContext Context => throw new NotSupportedException();
    public ILogger? Logger => null;
    public void Dispose() { }
    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}

/// <summary>
/// Shares CoreCollection, so xUnit does not run these tests in parallel with the collection's other
/// tests.
/// </summary>
[Collection(CoreCollection.Name)]
public class EncryptionManagerTests
{
    /// <summary>One start of the agent's security module, talking to the given key server.</summary>
    private static StartupContainer Start(KeyServer keyServer)
        => new(builder => builder.RegisterInstance(keyServer).As<IAuthenticationApiClient>());

    [Fact]
    public async Task RegisteredKey_EncryptsAndDecryptsBack_AndTheNextStartRecoversIt()
    {
        var keyServer = new KeyServer();
        string cipher;
        // The first start is disposed before the second is built, so the second start has only the
        // key server's stored key.
        using (var container = Start(keyServer))
        {
            Assert.True(await container.Resolve<IKeyManager>().RecoverOrRegisterKeyAsync());
            var manager = container.Resolve<IEncryptionManager>();

            // The non-ASCII character checks that the text survives the round trip unchanged.
            cipher = await manager.EncryptDataAsync("secret päss");
            Assert.NotEqual("secret päss", cipher);
            Assert.Equal("secret päss", manager.DecryptData(cipher));
        }
        Assert.NotNull(keyServer.StoredKey);

        using (var container = Start(keyServer))
        {
            // RecoverKeyAsync alone must now succeed, and the first start's cipher decrypts with
            // the recovered key.
            Assert.True(await container.Resolve<IKeyManager>().RecoverKeyAsync());
            Assert.Equal("secret päss", await container.Resolve<IEncryptionManager>().DecryptDataAsync(cipher));
        }
    }

    [Fact]
    public async Task WithoutKey_NothingIsEncrypted_AndAnotherKeyDoesNotDecrypt()
    {
        using var first = Start(new KeyServer());
        var manager = first.Resolve<IEncryptionManager>();
        // Before any key is recovered or registered, the manager is not ready and EncryptData
        // throws a plain Exception with this message.
        Assert.False(manager.IsReady);
        Assert.Equal("Encryption key is not ready", Assert.Throws<Exception>(() => manager.EncryptData("x")).Message);

        await first.Resolve<IKeyManager>().RecoverOrRegisterKeyAsync();
        var cipher = manager.EncryptData("secret");

        // A second agent with its own empty KeyServer registers a different key.
        using var second = Start(new KeyServer());
        await second.Resolve<IKeyManager>().RecoverOrRegisterKeyAsync();
        string? decrypted;
        // The wrong key may throw CryptographicException, which becomes null, or yield other text;
        // either way the original must not come back.
        try { decrypted = second.Resolve<IEncryptionManager>().DecryptData(cipher); }
        catch (System.Security.Cryptography.CryptographicException) { decrypted = null; }
        Assert.NotEqual("secret", decrypted);
    }

    [Fact]
    public async Task ServerKeyThatCannotBeDecrypted_IsReplacedByANewRegisteredKey()
    {
        // The preset stored value is one that cannot be decrypted into a key.
        var keyServer = new KeyServer { StoredKey = "00ff" };
        using var container = Start(keyServer);

        Assert.False(await container.Resolve<IKeyManager>().RecoverKeyAsync());
        // The fallback registers a new key, overwriting the stored value on the server.
        Assert.True(await container.Resolve<IKeyManager>().RecoverOrRegisterKeyAsync());
        Assert.NotEqual("00ff", keyServer.StoredKey);
        Assert.True(container.Resolve<IEncryptionManager>().IsReady);
    }
}
