/*
 * Extension helpers for copying objects through the AutoMapper IMapper resolved from
 * StaticContext.AutofacServiceProvider, converting bandwidth values between units, and starting
 * polling StateWatchers over a value taken from an object. The mapping helpers need that container
 * to be built and to hold a mapper that is configured for the types involved. The Watch overloads
 * apply default polling options, let a configurator change them, and pass them to StateWatcher.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Autofac;
using AutoMapper;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Tools;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Tools.External;
namespace Sytetor.Backup.Desktop.Interoperability.Extensions
{
	public static class ObjectExtensions
	{
		/// <summary>
		/// Returns a task that has already completed, for returning a synchronous value from an
		/// async-shaped API.
		/// </summary>
		public static Task<T> AsTaskResult<T>(this T @object)
		{
			return Task.FromResult(@object);
		}

		public static T MapTo<T>(this object @object)
		{
            return StaticContext.AutofacServiceProvider.Resolve<IMapper>().Map<T>(@object);
		}

		public static TSubject Clone<TSubject>(this TSubject subject)
		{
            // The copy is made by mapping a type onto itself, so it holds only what the mapper
            // configuration copies.
            return StaticContext.AutofacServiceProvider.Resolve<IMapper>().Map<TSubject>(subject);
		}

		public static TSubject CloneAndAlter<TSubject>(this TSubject @object, Action<TSubject> alteringAction)
		{
			// Only the mapped copy is altered, and the original stays as it was.
			return StaticContext.AutofacServiceProvider.Resolve<IMapper>().Map<TSubject>(@object).Alter(alteringAction);
		}

		public static TSubject Alter<TSubject>(this TSubject subject, Action<TSubject> alteringAction)
		{
			// A null action is allowed and returns the subject unchanged.
			alteringAction?.Invoke(subject);
			return subject;
		}

		public static IEnumerable<T> CloneAsReadonlyCollection<T>(this IEnumerable<T> objects)
		{
            // The result is typed only as IEnumerable<T>, and what it contains is decided by the
            // mapper.
            return StaticContext.AutofacServiceProvider.Resolve<IMapper>().Map<IEnumerable<T>>(objects);
		}

		public static List<T> CloneAsMutableCollection<T>(this IEnumerable<T> objects)
		{
            return StaticContext.AutofacServiceProvider.Resolve<IMapper>().Map<IEnumerable<T>>(objects).ToList();
		}

		public static Bandwidth ConvertTo(this Bandwidth bandwidth, BandwidthUnit targetUnit, bool roundToAppropriateUnit = false)
		{
			// A null input, or one already in the target unit, is returned as the same instance
			// without copying.
			if (bandwidth == null || bandwidth.Unit == targetUnit)
			{
				return bandwidth;
			}
			uint t1 = 1024u;
			uint t2 = t1 * 1024u;
			uint t3 = t2 * 1024u;

			// Both conversions go through bytes per second using integer division, so fractions
			// are dropped. For example, 12 bps becomes 1 byte, which converts back to 8 bps, and
			// 10 Mbps gives 10*1048576/8 = 1310720 bytes, or 1280 KBps.
			ulong bytesAmount;
			switch (bandwidth.Unit)
			{
				case BandwidthUnit.bps:
					bytesAmount = bandwidth.Value / 8;
					break;
				case BandwidthUnit.Kbps:
					bytesAmount = bandwidth.Value * t1 / 8;
					break;
				case BandwidthUnit.Mbps:
					bytesAmount = bandwidth.Value * t2 / 8;
					break;
				case BandwidthUnit.Gbps:
					bytesAmount = bandwidth.Value * t3 / 8;
					break;
				case BandwidthUnit.Bps:
					bytesAmount = bandwidth.Value;
					break;
				case BandwidthUnit.KBps:
					bytesAmount = bandwidth.Value * t1;
					break;
				case BandwidthUnit.MBps:
					bytesAmount = bandwidth.Value * t2;
					break;
				case BandwidthUnit.GBps:
					bytesAmount = bandwidth.Value * t3;
					break;
				default:
					// An unknown source unit becomes 0 bytes, while an unknown target unit throws.
					bytesAmount = 0;
					break;
			}
			ulong value;
			switch (targetUnit)
			{
				case BandwidthUnit.Gbps:
					value = bytesAmount * 8 / t3;
					break;
				case BandwidthUnit.Mbps:
					value = bytesAmount * 8 / t2;
					break;
				case BandwidthUnit.Kbps:
					value = bytesAmount * 8 / t1;
					break;
				case BandwidthUnit.bps:
					value = bytesAmount * 8;
					break;
				case BandwidthUnit.Bps:
					value = bytesAmount;
					break;
				case BandwidthUnit.KBps:
					value = bytesAmount / t1;
					break;
				case BandwidthUnit.MBps:
					value = bytesAmount / t2;
					break;
				case BandwidthUnit.GBps:
					value = bytesAmount / t3;
					break;
				default:
					throw new ArgumentOutOfRangeException("targetUnit", targetUnit, null);
			}

			// When rounding is on, a result of 0 retries with the next lower enum value and a
			// result of 1024 or more retries with the next higher one, so the declaration order of
			// BandwidthUnit sets the order of steps. Each retry converts the original bandwidth
			// again, so truncation does not build up from step to step.
			return (value == 0 && roundToAppropriateUnit && targetUnit > BandwidthUnit.bps) ? bandwidth.ConvertTo(targetUnit - 1, roundToAppropriateUnit: true) : ((value >= 1024 && roundToAppropriateUnit && targetUnit < BandwidthUnit.GBps) ? bandwidth.ConvertTo(targetUnit + 1, roundToAppropriateUnit: true) : new Bandwidth
			{
				Enabled = bandwidth.Enabled,
				Value = value,
				Unit = targetUnit
			});
		}

		public static StateWatcher<TProperty> Watch<TObject, TProperty>(this TObject @object, Func<TObject, TProperty> func, Action<ObjectWatchOptions> configurator)
		{
			// Defaults are a 250 ms poll and a 60 minute expiry, and the configurator runs
			// afterwards so it can override them.
			ObjectWatchOptions options = new ObjectWatchOptions
			{
				CheckInterval = TimeSpan.FromMilliseconds(250.0),
				Timeout = TimeSpan.FromMinutes(60.0),
				HideExceptions = false
			};
			configurator?.Invoke(options);
			return StateWatcher.Watch(() => func(@object)).CheckEvery(options.CheckInterval).ExpireAfter(options.Timeout);
		}

		public static StateWatcher<TProperty> Watch<TObject, TProperty>(this TObject @object, Func<TObject, TProperty> func)
		{
			// Passes a configurator that sets the same defaults again, so the result matches
			// calling with no configurator.
			return @object.Watch(func, delegate (ObjectWatchOptions options)
			{
				options.CheckInterval = TimeSpan.FromMilliseconds(250.0);
				options.Timeout = TimeSpan.FromMinutes(60.0);
			});
		}

		public static StateWatcher<TProperty> Watch<TObject, TProperty>(this TObject @object, Func<TObject, Task<TProperty>> func, Action<ObjectWatchOptions> configurator)
		{
			ObjectWatchOptions options = new ObjectWatchOptions
			{
				CheckInterval = TimeSpan.FromMilliseconds(250.0),
				Timeout = TimeSpan.FromMinutes(60.0),
				HideExceptions = false
			};
			configurator?.Invoke(options);
			// The async selector is awaited inside the lambda, so each poll waits for func's task
			// to finish.
			return StateWatcher.Watch(async () => await func(@object)).CheckEvery(options.CheckInterval).ExpireAfter(options.Timeout);
		}

		public static StateWatcher<TProperty> Watch<TObject, TProperty>(this TObject @object, Func<TObject, Task<TProperty>> func)
		{
			return @object.Watch(func, delegate (ObjectWatchOptions options)
			{
				options.CheckInterval = TimeSpan.FromMilliseconds(250.0);
				options.Timeout = TimeSpan.FromMinutes(60.0);

			});
		}
	}
}
