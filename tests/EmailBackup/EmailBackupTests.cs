/*
 * Checks that e-mail backup settings written through the service are read back, and how the
 * account policy changes the mode that comes back. Each test starts its own agent and sets the
 * policy on the global configuration before writing.
 */
using Autofac;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.EmailBackup.Model;
using Xunit;

namespace Sytetor.Backup.Desktop.Tests.EmailBackup;

/// <summary>
/// E-mail backup settings through the e-mail backup service, as Startup joins it.
/// </summary>
public class EmailBackupTests : IAsyncLifetime
{
    private EmailBackupAgent _mail = null!;

    public async Task InitializeAsync() => _mail = await EmailBackupAgent.StartAsync();

    public Task DisposeAsync()
    {
        _mail.Dispose();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Replaces the whole account policy on the resolved configuration, always with a 24-hour
    /// frequency.
    /// </summary>
    private void SetAccountPolicy(bool allowEmailBackup, EmailBackupMethod method) =>
        ((GlobalConfiguration)_mail.Agent.Resolve<IGlobalConfiguration>()).AccountPolicy =
            new AccountPolicy { AllowEmailBackup = allowEmailBackup, EmailBackupMethod = method, EmailBackupFrequency = TimeSpan.FromHours(24) };

    /// <summary>
    /// Writes a mode with a 24-hour frequency, asserts the write was accepted and the frequency
    /// reads back unchanged. It returns the mode read back, which can differ from the one written.
    /// </summary>
    private async Task<EmailBackupMode> WriteAndReadModeAsync(EmailBackupMode mode)
    {
        var service = _mail.Service;
        var written = await service.UpdateEmailBackupSettingsAsync(service.Context.MessageFactory.CreateServiceRequest(this,
            new EmailBackupSettings { EmailBackupMode = mode, EmailBackupFrequency = TimeSpan.FromHours(24) }));
        Assert.True(written.Data);
        var read = await service.GetEmailBackupSettingsAsync(service.Context.MessageFactory.CreateServiceRequest(this));
        Assert.Equal(TimeSpan.FromHours(24), read.Data.EmailBackupFrequency);
        return read.Data.EmailBackupMode;
    }

    [Fact]
    public async Task SettingsAreWrittenAndReadBack()
    {
        SetAccountPolicy(allowEmailBackup: true, EmailBackupMethod.Manual);

        Assert.Equal(EmailBackupMode.Manual, await WriteAndReadModeAsync(EmailBackupMode.Manual));
        Assert.Equal(EmailBackupMode.Disabled, await WriteAndReadModeAsync(EmailBackupMode.Disabled));
    }

    [Theory]
    [InlineData(true, EmailBackupMethod.Automatic)]
    [InlineData(false, EmailBackupMethod.Manual)]
    public async Task ModeIsAuto_WhenTheAccountPolicyRunsTheBackupOrDoesNotAllowIt(bool allowEmailBackup, EmailBackupMethod method)
    {
        SetAccountPolicy(allowEmailBackup, method);

        // Manual is written in both cases, yet the mode read back is Auto.
        Assert.Equal(EmailBackupMode.Auto, await WriteAndReadModeAsync(EmailBackupMode.Manual));
    }
}
