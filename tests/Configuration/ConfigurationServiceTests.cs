/*
 * Tests of the configuration service and the configuration provider inside the agent's container,
 * each started through DataAccessServiceTests.StartAsync with a KeyServer registered as the
 * IAuthenticationApiClient. The private helpers wrap request creation and response checks:
 * GetGlobalAsync reads the stored global configuration, SaveAsync writes one, and WithKeyAsync
 * records on the runtime info whether the key manager got a key. Starts with newDatabase false
 * skip the removal of the workspace databases and so begin on whatever rows are already there.
 * Secrets are only checked through the raw Configuration rows, whose keys are paths such as
 * Global:AccountPolicy:UserInterfacePassword.
 */
using Autofac;
using Sytetor.Backup.Desktop.Configuration.Component.ConfigurationProvider;
using Sytetor.Backup.Desktop.Interoperability.Base.Configuration;
using Sytetor.Backup.Desktop.Interoperability.Base.Repository;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Security;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using Sytetor.Backup.Desktop.Tests.DataAccess;
using Sytetor.Backup.Desktop.Tests.Encryption;
using Sytetor.Backup.Desktop.Tests.Share;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Xunit;
using DataConfiguration = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.Configuration;

namespace Sytetor.Backup.Desktop.Tests.Configuration;

[Collection(CoreCollection.Name)]
public class ConfigurationServiceTests
{
    /// <summary>
    /// The given KeyServer, or a new one, is registered as the authentication API client; handing
    /// the same instance to two starts lets the second start recover what the first one registered.
    /// </summary>
    private static Task<StartupContainer> StartAsync(bool newDatabase = true, KeyServer? keyServer = null)
        => DataAccessServiceTests.StartAsync(builder => builder.RegisterInstance(keyServer ?? new KeyServer()).As<IAuthenticationApiClient>(), newDatabase);

    /// <summary>
    /// The result of RecoverOrRegisterKeyAsync is both stored on the runtime info and returned, so
    /// a caller can assert on it in one step.
    /// </summary>
    private static async Task<bool> WithKeyAsync(StartupContainer container)
        => container.Resolve<IRuntimeInfo>().HasEncryptionKey = await container.Resolve<IKeyManager>().RecoverOrRegisterKeyAsync();

    /// <summary>
    /// ThrowIfFailed turns a failed response into an exception; on a database that holds no global
    /// configuration, Data comes back null, as the first test asserts.
    /// </summary>
    private static async Task<IGlobalConfiguration?> GetGlobalAsync(IConfigurationService service)
        => (await service.GetGlobalConfigurationAsync(service.Context.MessageFactory.CreateServiceRequest(service))).ThrowIfFailed().Data;

    /// <summary>
    /// The response is checked against true. allowActiveInstallationReset is passed through
    /// unchanged; its effect is shown by StoredActiveInstallation_IsKeptUnlessAResetIsAllowed.
    /// </summary>
    private static async Task SaveAsync(IConfigurationService service, IGlobalConfiguration configuration, bool allowActiveInstallationReset = false)
        => (await service.CreateOrUpdateGlobalConfigurationAsync(service.Context.MessageFactory.CreateServiceRequest(service, configuration), allowActiveInstallationReset))
            .ThrowIfFailedOrNot(true);

    /// <summary>
    /// Two starts share one KeyServer: the first uses a new database, registers a key and saves a
    /// secret, and the second keeps the database and must read the secret back in plain text.
    /// </summary>
    [Fact]
    public async Task DefaultsOfTheFirstStart_ArePersisted_AndSecretsComeBackDecrypted()
    {
        var cloud = CloudStandIn.BaseUrl;
        var keyServer = new KeyServer();
        using (var container = await StartAsync(keyServer: keyServer))
        {
            // The key has to exist before the save; WithoutEncryptionKey_ASecretIsNotStored shows
            // that, without one, the password is not written in plain text.
            Assert.True(await WithKeyAsync(container));
            var service = container.Resolve<IConfigurationService>();
            // A new database holds no global configuration yet, so the defaults have to come from
            // GetDefaultGlobalConfigurationAsync.
            Assert.Null(await GetGlobalAsync(service));

            var defaults = (await service.GetDefaultGlobalConfigurationAsync(service.Context.MessageFactory.CreateServiceRequest(service))).ThrowIfFailed().Data;
            // The default base address is the cloud base URL with product/v1/ appended.
            Assert.Equal(cloud + "product/v1/", defaults.Communication.BaseAddress);
            ((AccountPolicy)defaults.AccountPolicy).UserInterfacePassword = "lock me";
            await SaveAsync(service, defaults);

            // The row is read straight from the repository to see what is kept at rest, not what
            // the service hands back.
            var stored = await container.Resolve<IDataEntityRepository<DataConfiguration, long>>()
                .FirstOrDefaultAsync(item => item.Key == "Global:AccountPolicy:UserInterfacePassword");
            // The stored value must differ from the plain text, so the password is kept in another
            // form.
            Assert.NotEqual("lock me", stored.Value);
        }

        // newDatabase false keeps the first start's rows, and the shared KeyServer still has the
        // key.
        using (var container = await StartAsync(newDatabase: false, keyServer: keyServer))
        {
            // The next start recovers the key the cloud keeps.
            Assert.True(container.Resolve<IRuntimeInfo>().HasEncryptionKey = await container.Resolve<IKeyManager>().RecoverKeyAsync());
            var global = await GetGlobalAsync(container.Resolve<IConfigurationService>());
            // The password comes back as saved only if the recovered key can read the stored form.
            Assert.Equal("lock me", global!.AccountPolicy.UserInterfacePassword);
            Assert.Equal(cloud + "product/v1/", global.Communication.BaseAddress);
        }
    }

    [Fact]
    public async Task StoredActiveInstallation_IsKeptUnlessAResetIsAllowed()
    {
        // The test begins on the existing database and saves the same configuration object three
        // times, changing only ActiveInstallationId.
        using var container = await StartAsync(newDatabase: false);
        await WithKeyAsync(container);
        var service = container.Resolve<IConfigurationService>();
        var configuration = (await service.GetDefaultGlobalConfigurationAsync(service.Context.MessageFactory.CreateServiceRequest(service))).Data;
        ((ClientPolicy)configuration.ClientPolicy).ActiveInstallationId = 42;
        await SaveAsync(service, configuration);

        ((ClientPolicy)configuration.ClientPolicy).ActiveInstallationId = 0;
        // Without the reset flag, a save of 0 leaves the stored 42 in place.
        await SaveAsync(service, configuration);
        Assert.Equal(42, (await GetGlobalAsync(service))!.ClientPolicy.ActiveInstallationId);

        ((ClientPolicy)configuration.ClientPolicy).ActiveInstallationId = 0;
        // With the flag, the 0 is written.
        await SaveAsync(service, configuration, allowActiveInstallationReset: true);
        Assert.Equal(0, (await GetGlobalAsync(service))!.ClientPolicy.ActiveInstallationId);
    }

    /// <summary>
    /// The first row checks that keys are matched regardless of case. The second row persists one
    /// key twice and expects the later value to win.
    /// </summary>
    [Theory]
    [InlineData("test:ITEM", "Test:Item")]
    [InlineData("Test:Item", "Test:Item", "Test:Item")]
    public async Task PersistedItems_ReadBackAfterAReload(string readKey, params string[] keys)
    {
        using var container = await StartAsync();
        var provider = container.Resolve<IConfigurationProvider>();
        // Each item's value is its index: for the second row, "Test:Item" is written with "0" and
        // then with "1".
        await provider.PersistConfigurationItemsAsync(keys.Select((key, i) => new ConfigurationItem { Key = key, Value = i.ToString(), IsValid = true }).ToArray());

        // Reload re-reads the persisted items, so TryGet below answers from the stored data.
        await provider.Reload();

        Assert.True(provider.TryGet(readKey, out var value));
        // The expected value is the last index: with one key it is "0", and with two keys it is
        // "1".
        Assert.Equal((keys.Length - 1).ToString(), value);
    }

    [Fact]
    public async Task AccountPolicyWithoutExtensionFilter_ReadsBackWithAnEmptyList()
    {
        // The cloud's account policy carries no extension filter.
        using var container = await StartAsync();
        var service = container.Resolve<IConfigurationService>();
        var configuration = (await service.GetDefaultGlobalConfigurationAsync(service.Context.MessageFactory.CreateServiceRequest(service))).Data;
        ((AccountPolicy)configuration.AccountPolicy).ExtensionFilter = null!;
        await SaveAsync(service, configuration);

        // The filter is read back as an empty list, not as null.
        Assert.Empty((await GetGlobalAsync(service))!.AccountPolicy.ExtensionFilter.Value);
    }

    [Fact]
    public async Task WithoutEncryptionKey_ASecretIsNotStored()
    {
        // No key is recovered or registered in this test, so the runtime info reports no
        // encryption key.
        using var container = await StartAsync(newDatabase: false);
        var service = container.Resolve<IConfigurationService>();
        var configuration = (await service.GetDefaultGlobalConfigurationAsync(service.Context.MessageFactory.CreateServiceRequest(service))).Data;
        ((AccountPolicy)configuration.AccountPolicy).UserInterfacePassword = "lock me";

        await SaveAsync(service, configuration);

        var repository = container.Resolve<IDataEntityRepository<DataConfiguration, long>>();
        // The protection setting is still stored.
        Assert.NotNull(await repository.FirstOrDefaultAsync(item => item.Key == "Global:AccountPolicy:UserInterfaceProtection"));
        // The password itself must not be stored as plain text.
        Assert.Null(await repository.FirstOrDefaultAsync(item => item.Key == "Global:AccountPolicy:UserInterfacePassword" && item.Value == "lock me"));
    }
}
