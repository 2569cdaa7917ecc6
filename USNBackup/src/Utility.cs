/*
 * Static and instance wrappers over native helpers: a streaming hasher, library and journal setup,
 * whole-file hashing, LZ4 and Zstandard compression over pinned managed arrays, leak-context
 * hooks, the cloud transfer size, and loading a SQL version from a metadata path. Each method
 * converts its managed arguments to native types and returns the native result either unchanged or
 * cast.
 */
using System.Collections.Generic;

namespace USNBackup
{
    /// <summary>
    /// Hashes data incrementally: Feed may be called repeatedly, then End returns the hash as a
    /// string.
    /// </summary>
    public class AlnemexHasher
    {
        private BraleLix.AlnemexHasher clr_hasher { get; set; }

        public AlnemexHasher(ALNEMEX_HASH_TYPE hash_type)
        {
            clr_hasher = new BraleLix.AlnemexHasher(hash_type);
        }

        /// <summary>
        /// Pins the array at its first element, so an empty array throws IndexOutOfRangeException
        /// before reaching native code; len is passed on as given.
        /// </summary>
        public unsafe void Feed(byte[] data, ulong len)
        {
            fixed (byte* bytes = &data[0])
            {
                clr_hasher.Feed(bytes, len);
            }
        }

        public string End()
        {
            return clr_hasher.End();
        }
    }
    public class Utility
    {
        /// <summary>
        /// Extensions for metadata and binary files; the private setters mean no code outside this
        /// class can change them.
        /// </summary>
        public static string MetadataExtension { get; private set; } = ".nbfsmd";
        public static string BinaryExtension { get; private set; } = ".nbfsdb";

        /// <summary>
        /// Separator placed between the server and database names: a single backslash.
        /// </summary>
        public static string ServerDatabaseSeparator { get; private set; } = "\\";
        public static void InitLibrary(string LogPath)
        {
            BraleLix.Helpers.InitUSNNativeLibrary(LogPath);
        }

        public static string MeowHashEntireFile(string path)
        {
            return BraleLix.Helpers.MeowHashEntireFile(path);
        }

        /// <summary>
        /// Both arrays stay pinned for the whole native call; the sizes are widened to ulong and
        /// the native result is cast back to int. Unlike Feed, fixed on a null or empty array gives
        /// a null pointer instead of throwing.
        /// </summary>
        public static unsafe int compress_lz4(byte[] src, byte[] dst, int src_size, int dst_size)
        {
            fixed (byte* src_managed = src)
            {
                fixed (byte* dst_managed = dst)
                {
                    return (int)BraleLix.Helpers.compress_lz4(src_managed, dst_managed, (ulong)src_size, (ulong)dst_size);
                }
            }
        }
        public static unsafe int decompress_lz4(byte[] src, byte[] dst, int src_size, int dst_size)
        {
            fixed (byte* src_managed = src)
            {
                fixed (byte* dst_managed = dst)
                {
                    return (int)BraleLix.Helpers.decompress_lz4(src_managed, dst_managed, (ulong)src_size, (ulong)dst_size);
                }
            }
        }
        public static unsafe int compress_zstd(byte[] src, byte[] dst, int src_size, int dst_size)
        {
            fixed(byte* src_managed = src)
            {
                fixed (byte* dst_managed = dst)
                {
                    return (int)BraleLix.Helpers.compress_zstd(src_managed, dst_managed, (ulong)src_size, (ulong)dst_size);
                }
            }
        }
        public static unsafe int decompress_zstd(byte[] src, byte[] dst, int src_size, int dst_size)
        {
            fixed (byte* src_managed = src)
            {
                fixed (byte* dst_managed = dst)
                {
                    return (int)BraleLix.Helpers.decompress_zstd(src_managed, dst_managed, (ulong)src_size, (ulong)dst_size);
                }
            }
        }
        /// <summary>
        /// Empty body, so calling it has no effect.
        /// </summary>
        public static void DEBUG_CheckForLeaks()
        {
        }
        public static void DEBUG_PushLeakContext()
        {
            BraleLix.Helpers.PushLeakContext();
        }
        public static void DEBUG_PopLeakContext()
        {
            BraleLix.Helpers.PopLeakContext();
        }
        /// <summary>
        /// The native transfer size is cast to int.
        /// </summary>
        public static int GetIdealCloudTransferSize()
        {
            return (int)BraleLix.Helpers.cloud_transfer_size;
        }

        /// <summary>
        /// Returns the native list of flags unchanged.
        /// </summary>
        public static List<bool> InitAllJournals()
        {
            return BraleLix.Helpers.InitJournals();
        }

        /// <summary>
        /// Gets its answer by calling native CheckRangeTracking with the volume letter.
        /// </summary>
        public static bool IsUSNJournalEnabled(char volume_letter)
        {
            return BraleLix.Helpers.CheckRangeTracking(volume_letter);
        }

        /// <summary>
        /// Loads a native version from the path and wraps it through the native SQLVersion
        /// constructor, so the restore-side fields are filled.
        /// </summary>
        public static SQLVersion GetSQLVersion(string path)
        {
            return new SQLVersion(BraleLix.Helpers.GetSQLVersionFromPath(path));
        }
    }
}
