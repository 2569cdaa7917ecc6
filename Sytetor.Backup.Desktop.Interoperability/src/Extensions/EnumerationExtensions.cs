/*
 * Converts strings, ints and other enums into a target enum, and falls back to a fixed value
 * instead of failing when nothing matches. Also adds small sequence helpers: the async ones await
 * one item before starting the next, and Recurse walks a chain lazily. None of the methods share
 * state.
 */
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ManagedFileSystemEntry = Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.ManagedFileSystemEntry;

namespace Sytetor.Backup.Desktop.Interoperability.Extensions
{
    public static class EnumerationExtensions
    {
        /// <summary>
        /// Matching is exact and case-sensitive against the member names, so "desktop" and an
        /// unknown name both fall through to Videos. A null string throws on the first Equals call.
        /// </summary>
        public static ManagedFileSystemEntry.KnownFolder ParseKnownFolder(this string knownFolderString)
        {
            if (knownFolderString.Equals(ManagedFileSystemEntry.KnownFolder.Desktop.ToString()))
                return ManagedFileSystemEntry.KnownFolder.Desktop;
            if (knownFolderString.Equals(ManagedFileSystemEntry.KnownFolder.Documents.ToString()))
                return ManagedFileSystemEntry.KnownFolder.Documents;
            if (knownFolderString.Equals(ManagedFileSystemEntry.KnownFolder.Music.ToString()))
                return ManagedFileSystemEntry.KnownFolder.Music;
            if (knownFolderString.Equals(ManagedFileSystemEntry.KnownFolder.Pictures.ToString()))
                return ManagedFileSystemEntry.KnownFolder.Pictures;
            if (knownFolderString.Equals(ManagedFileSystemEntry.KnownFolder.Videos.ToString()))
                return ManagedFileSystemEntry.KnownFolder.Videos;
            return ManagedFileSystemEntry.KnownFolder.Videos;
        }

        public static TTargetEnumeration ToEnumeration<TTargetEnumeration>(this string enumerationName)
            where TTargetEnumeration : Enum
        {
            TTargetEnumeration result;

            object enumValue;
            // The name is lowercased and also parsed with ignoreCase true, so "MUSIC" and "music"
            // both match. A failed parse yields default, which is the value 0 even if no member
            // has it. A null name throws at ToLowerInvariant.
            if (Enum.TryParse(typeof(TTargetEnumeration), enumerationName.ToLowerInvariant(), true, out enumValue))
                result = (TTargetEnumeration)enumValue;
            else
                result = default(TTargetEnumeration);

            return result;
        }

        public static TTargetEnumeration ConvertTo<TTargetEnumeration>(this Enum enumeration)
            where TTargetEnumeration : Enum
        {
            // Convert.ToInt32 takes the numeric value of the source member, so the mapping between
            // the two enums is by number, not by name. A value beyond int range throws
            // OverflowException.
            var val = Convert.ToInt32(enumeration);

            return val.ConvertTo<TTargetEnumeration>();
        }

        public static TTargetEnumeration ConvertTo<TTargetEnumeration>(this int enumerationValue)
            where TTargetEnumeration : Enum
        {
            // The cast to int[] only succeeds when the target enum's underlying type is int. An
            // undefined input falls back to the smallest member: for values {2, 5, 9}, input 7
            // becomes 2 while input 5 stays 5. With no members, the fallback is 0.
            var arr = (int[])Enum.GetValues(typeof(TTargetEnumeration));
            var val = string.Empty;
            if (arr.Contains(enumerationValue))
                val = enumerationValue.ToString();
            else
            {
                var defo = arr.OrderBy(value => value).FirstOrDefault();

                val = defo.ToString();
            }

            var result = (TTargetEnumeration)Enum.Parse(typeof(TTargetEnumeration), val);

            return result;
        }

        /// <summary>
        /// The receiver's value is ignored; it only lets the compiler infer the enum type.
        /// </summary>
        public static IEnumerable<TEnumeration> GetAll<TEnumeration>(this TEnumeration enumeration)
            where TEnumeration : Enum
        {
            return Enum.GetValues(typeof(TEnumeration)).Cast<TEnumeration>();
        }

        public static void ForEach<TListItem>(this IEnumerable<TListItem> list, Action<TListItem> func)
        {
            foreach (var item in list)
                func(item);
        }

        public static async Task ForEachAsync<TListItem>(this IEnumerable<TListItem> list, Func<TListItem, Task> func)
        {
            foreach (var item in list) await func(item);
        }

        public static async Task<IEnumerable<TResult>> SelectAsync<TListItem, TResult>(this IList<TListItem> list,
            Func<TListItem, Task<TResult>> func)
        {
            var result = new List<TResult>();

            foreach (var item in list) result.Add(await func(item));

            return result;
        }

        public static IEnumerable<TItem> Recurse<TItem>(this TItem stub, Func<TItem, TItem> iterator)
            where TItem : class
        {
            while (stub != null)
            {
                yield return stub;
                var v = iterator(stub);
                if (v == stub) yield break;
                stub = v;
            }
        }

        public static bool NullOrSequenceEqual<TItem>(this IEnumerable<TItem> first, IEnumerable<TItem> second)
        {
            if (first == null && second == null) return true;
            if (first == null || second == null) return false;

            // Both sequences are sorted first, so order is ignored but counts are not: {1, 2, 2}
            // equals {2, 1, 2} but not {1, 2}.
            return first.OrderBy(item => item).SequenceEqual(second.OrderBy(item => item));
        }

        /// <summary>
        /// Takes the given item out of the bag and puts back any other items taken on the way.
        /// </summary>
        public static void Remove<TItem>(this ConcurrentBag<TItem> bag, TItem item) where TItem : class
        {
            var otherItems = new List<TItem>();
            while (bag.TryTake(out var takenItem) && !ReferenceEquals(takenItem, item)) otherItems.Add(takenItem);
            // Only the other taken items go back, and the matching one stays out. If it is never
            // found, every item is taken and put back.
            foreach (var otherItem in otherItems) bag.Add(otherItem);
        }
    }
}
