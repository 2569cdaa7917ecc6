/*
 * Small general-purpose extensions: wrapping a value in a completed task, mapping and cloning
 * through an IMapper resolved from the static Autofac container, applying an action in place,
 * converting a Bandwidth between bit and byte units, and building StateWatcher polls over a value
 * read from an object.
 */
using System.Collections;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Tools;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component.Tools;
using AutoMapper;
using Autofac;

namespace Sytetor.Backup.Desktop.Interoperability.Extensions;

public static class ObjectExtensions
{
    public static Task<T> AsTaskResult<T>(this T @object) => Task.FromResult(@object);

    /// <summary>
    /// IMapper is resolved anew on every call, so StaticContext.AutofacServiceProvider must be set
    /// up before any mapping or cloning.
    /// </summary>
    public static T MapTo<T>(this object @object) => StaticContext.AutofacServiceProvider.Resolve<IMapper>().Map<T>(@object);
    public static TSubject Clone<TSubject>(this TSubject subject) => StaticContext.AutofacServiceProvider.Resolve<IMapper>().Map<TSubject>(subject);
    /// <summary>
    /// The action runs on the result of Clone, not on the input.
    /// </summary>
    public static TSubject CloneAndAlter<TSubject>(this TSubject @object, Action<TSubject> alteringAction) => Alter(@object.Clone(), alteringAction);
    public static TSubject Alter<TSubject>(this TSubject subject, Action<TSubject> alteringAction)
    {
        // A null action leaves the subject unchanged, and the same instance is returned for
        // chaining.
        alteringAction?.Invoke(subject);
        return subject;
    }
    public static IEnumerable<T> CloneAsReadonlyCollection<T>(this IEnumerable<T> objects) => StaticContext.AutofacServiceProvider.Resolve<IMapper>().Map<IEnumerable<T>>(objects);
    public static List<T> CloneAsMutableCollection<T>(this IEnumerable<T> objects) => StaticContext.AutofacServiceProvider.Resolve<IMapper>().Map<IEnumerable<T>>(objects).ToList();
        
    /// <summary>
    /// Converts through bytes per second using 1024-based multiples, and integer division
    /// truncates. For example, 1000 bps becomes 125 B/s, and 125 * 8 / 1024 gives 0 Kbps.
    /// </summary>
    public static Bandwidth ConvertTo(this Bandwidth bandwidth, BandwidthUnit targetUnit, bool roundToAppropriateUnit = false)
    {
        // A null input, or one already in the target unit, is returned as the same instance rather
        // than a new one.
        if (bandwidth == null || bandwidth.Unit == targetUnit)
        {
            return bandwidth;
        }
        const uint kilobyte = 1024;
        const uint megabyte = kilobyte * 1024;
        const uint gigabyte = megabyte * 1024;
        // For bit units the value is scaled first and then divided by 8, so 3 Kbps becomes 3 *
        // 1024 / 8 = 384 B/s. An unknown source unit yields 0.
        var baseValueInBytesPerSecond = bandwidth.Unit switch
        {
            BandwidthUnit.bps => bandwidth.Value / 8,
            BandwidthUnit.Kbps => bandwidth.Value * kilobyte / 8,
            BandwidthUnit.Mbps => bandwidth.Value * megabyte / 8,
            BandwidthUnit.Gbps => bandwidth.Value * gigabyte / 8,
            BandwidthUnit.Bps => bandwidth.Value,
            BandwidthUnit.KBps => bandwidth.Value * kilobyte,
            BandwidthUnit.MBps => bandwidth.Value * megabyte,
            BandwidthUnit.GBps => bandwidth.Value * gigabyte,
            _ => 0UL
        };
        var targetUnitConvertedValue = targetUnit switch
        {
            BandwidthUnit.Gbps => baseValueInBytesPerSecond * 8 / gigabyte,
            BandwidthUnit.Mbps => baseValueInBytesPerSecond * 8 / megabyte,
            BandwidthUnit.Kbps => baseValueInBytesPerSecond * 8 / kilobyte,
            BandwidthUnit.bps => baseValueInBytesPerSecond * 8,
            BandwidthUnit.Bps => baseValueInBytesPerSecond,
            BandwidthUnit.KBps => baseValueInBytesPerSecond / kilobyte,
            BandwidthUnit.MBps => baseValueInBytesPerSecond / megabyte,
            BandwidthUnit.GBps => baseValueInBytesPerSecond / gigabyte,
            _ => throw new ArgumentOutOfRangeException(nameof(targetUnit), targetUnit, null)
        };
        // With rounding on, a zero result retries at the enum value one below, and a result of
        // 1024 or more retries at the value one above. Each retry converts from the original
        // bandwidth, not from this intermediate value.
        if (targetUnitConvertedValue == 0 && roundToAppropriateUnit && (int)targetUnit > -1)
        {
            targetUnit -= 1;
            return bandwidth.ConvertTo(targetUnit, true);
        }
        if (targetUnitConvertedValue >= 1024 && roundToAppropriateUnit && (int)targetUnit < 4)
        {
            targetUnit += 1;
            return bandwidth.ConvertTo(targetUnit, true);
        }
        // Enabled is carried over from the input, and only Value and Unit change.
        Bandwidth convertedBandwidth = new Bandwidth
        {
            Enabled = bandwidth.Enabled,
            Value = targetUnitConvertedValue,
            Unit = targetUnit
        };
        return convertedBandwidth;
    }

    /// <summary>
    /// The defaults are a 250 ms check interval and a 60-minute expiry, and the configurator may
    /// override either. The watched value is func applied to the captured object.
    /// </summary>
    public static StateWatcher<TProperty> Watch<TObject, TProperty>(this TObject @object, Func<TObject, TProperty> func, Action<ObjectWatchOptions> configurator)
    {
        ObjectWatchOptions options = new ObjectWatchOptions
        {
            CheckInterval = TimeSpan.FromMilliseconds(250),
            Timeout = TimeSpan.FromMinutes(60),
            HideExceptions = false
        };
        configurator?.Invoke(options);
        return StateWatcher.Watch(() => func(@object)).CheckEvery(options.CheckInterval).ExpireAfter(options.Timeout);
    }
    /// <summary>
    /// Sets the same interval and timeout as the defaults of the configurable overload.
    /// </summary>
    public static StateWatcher<TProperty> Watch<TObject, TProperty>(this TObject @object, Func<TObject, TProperty> func) => @object.Watch(func, options =>
    {
        options.CheckInterval = TimeSpan.FromMilliseconds(250);
        options.Timeout = TimeSpan.FromMinutes(60);
    });
    /// <summary>
    /// Asynchronous counterpart, in which the watched value comes from awaiting func on the
    /// captured object.
    /// </summary>
    public static StateWatcher<TProperty> Watch<TObject, TProperty>(this TObject @object, Func<TObject, Task<TProperty>> func, Action<ObjectWatchOptions> configurator)
    {
        ObjectWatchOptions options = new ObjectWatchOptions
        {
            CheckInterval = TimeSpan.FromMilliseconds(250),
            Timeout = TimeSpan.FromMinutes(60),
            HideExceptions = false
        };
        configurator?.Invoke(options);
        return StateWatcher.Watch(async () => await func(@object)).CheckEvery(options.CheckInterval).ExpireAfter(options.Timeout);
    }
    public static StateWatcher<TProperty> Watch<TObject, TProperty>(this TObject @object, Func<TObject, Task<TProperty>> func) => @object.Watch(func, options =>
    {
        options.CheckInterval = TimeSpan.FromMilliseconds(250);
        options.Timeout = TimeSpan.FromMinutes(60);
    });
}
