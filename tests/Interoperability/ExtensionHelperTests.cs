/*
 * Checks extension helpers: bandwidth unit conversion, flattening a policy into path-keyed
 * configuration items, applying one policy onto another, JSON parsing of blank text, and polling a
 * delegate until it returns a wanted value or times out.
 */
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using Xunit;

namespace Sytetor.Backup.Desktop.Tests.Interoperability;

public class ExtensionHelperTests
{
    [Fact]
    public void BandwidthConversion_GoesThroughBytesPerSecond()
    {
        var limit = new Bandwidth { Enabled = true, Value = 8, Unit = BandwidthUnit.Kbps };

        var inBytes = limit.ConvertTo(BandwidthUnit.Bps);
        var megabytesInKilobits = new Bandwidth { Value = 1, Unit = BandwidthUnit.MBps }.ConvertTo(BandwidthUnit.Kbps);

        // 8 Kbps is 8 × 1024 = 8192 bits per second, which is 8192 / 8 = 1024 bytes. 1 MBps is
        // 1024 KBps = 8192 Kbps. The Enabled flag carries over to the converted value.
        Assert.Equal(1024ul, inBytes.Value);
        Assert.True(inBytes.Enabled);
        Assert.Equal(BandwidthUnit.Bps, inBytes.Unit);
        Assert.Equal(8192ul, megabytesInKilobits.Value);
    }

    [Fact]
    public void ConfigurationItems_AreKeyedByPath_JsonMembersRoundTrip_AndUnserializedMembersAreLeftOut()
    {
        var policy = new ClientPolicy
        {
            LanguageCode = "de",
            ShellExtensionsEnabled = true,
            UploadBandwidth = new Bandwidth { Enabled = true, Value = 512, Unit = BandwidthUnit.KBps }
        };

        // The custom root key prefixes every item key, giving "Global:ClientPolicy:<Member>".
        // Plain values are stored as text, while the Bandwidth object is stored as JSON and read
        // back on the next line.
        var items = policy.SerializeAsConfiguration(customRootKey: "Global:ClientPolicy")!.ToDictionary(item => item.Key, item => item.Value);
        var upload = items["Global:ClientPolicy:UploadBandwidth"].JsonDeserialize<Bandwidth>()!;

        Assert.Equal("de", items["Global:ClientPolicy:LanguageCode"]);
        Assert.Equal(bool.TrueString, items["Global:ClientPolicy:ShellExtensionsEnabled"]);
        Assert.Equal((512ul, BandwidthUnit.KBps, true), (upload.Value, upload.Unit, upload.Enabled));
        // A Category member gets no configuration item at all.
        Assert.DoesNotContain("Global:ClientPolicy:Category", items.Keys);
    }

    [Fact]
    public void ClientPolicyApply_TakesTheNewMinimumFreeSpaceForDatabaseBackup()
    {
        var policy = new ClientPolicy { LanguageCode = "en", MinFreeSpaceForDatabaseBackup = 10485760 };

        // Change events are turned off here, so only the return value and the updated field are
        // checked. The out value is discarded.
        var applied = policy.Apply(null, new ClientPolicy { LanguageCode = "en", MinFreeSpaceForDatabaseBackup = 1073741824 }, out _, fireChangeEvent: false);

        Assert.True(applied);
        Assert.Equal(1073741824, policy.MinFreeSpaceForDatabaseBackup);
    }

    [Fact]
    public void JsonDeserialize_OfBlankTextGivesAnEmptyArray()
    {
        // Whitespace deserializes to an empty array for an array type, but empty text gives null
        // for an object type.
        Assert.Empty("  ".JsonDeserialize<WorkScheduleItem[]>()!);
        Assert.Null("".JsonDeserialize<Bandwidth>());
    }

    [Fact]
    public void WaitForValue_ReturnsOnceTheValueIsReached_OrTheLastValueAfterTheTimeout()
    {
        var counter = 0;
        Func<int> next = () => ++counter;

        // The counter rises 1, 2, 3 on successive checks, so the wait returns 3 long before its
        // 5-second timeout. The boolean wait never sees true and returns the last value, false,
        // after about 50 ms.
        var reached = next.WaitForValue(3, options => { options.CheckInterval = TimeSpan.FromMilliseconds(1); options.Timeout = TimeSpan.FromSeconds(5); });
        var timedOut = ((Func<bool>)(() => false)).WaitForBooleanValue(true, options => { options.CheckInterval = TimeSpan.FromMilliseconds(10); options.Timeout = TimeSpan.FromMilliseconds(50); });

        Assert.Equal(3, reached);
        Assert.False(timedOut);
    }
}
