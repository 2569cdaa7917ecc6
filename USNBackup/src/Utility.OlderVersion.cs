/*
 * Static wrappers over BraleLix.Helpers for library setup, whole-file hashing, LZ4 and Zstd buffer
 * compression, leak-context tracking, journal checks and SQL version loading. They also supply the
 * metadata and binary extensions used to name backup files. The compression wrappers pin both
 * arrays, widen the sizes to ulong for the native call, and narrow its result back to int.
 */
using Newtonsoft.Json;
using BraleLix;

namespace USNBackup
{
    public class Utility
    {
        public static void InitLibrary(string LogPath)
        {
            Helpers.InitUSNNativeLibrary(LogPath);
        }
        public static string MeowHashEntireFile(string path)
        {
            return Helpers.MeowHashEntireFile(path);
        }
        public static String MetadataExtension { get; } = ".nbfsmd";
        public static String BinaryExtension { get; } = ".nbfsdb";
        /// <summary>
        /// The sizes are not checked against the array lengths, so callers must keep them within
        /// src and dst; a negative size becomes a huge ulong, and a fixed pointer to an empty array
        /// is null.
        /// </summary>
        public static unsafe int compress_lz4(byte[] src, byte[] dst, int src_size, int dst_size)
        {
            fixed ( byte* src_ptr = src)
            {
                fixed (byte* dst_ptr = dst)
                {
                    return (int)Helpers.compress_lz4(src_ptr, dst_ptr, ((ulong)src_size), ((ulong)dst_size));
                }
            }
        }

        /// <summary>
        /// Same pinning and size rules as compress_lz4; dst_size sets the room the native call may
        /// write into.
        /// </summary>
        public static unsafe int decompress_lz4(byte[] src, byte[] dst, int src_size, int dst_size)
        {
            fixed (byte* src_ptr = src)
            {
                fixed (byte* dst_ptr = dst)
                {
                    return (int)Helpers.decompress_lz4(src_ptr, dst_ptr, (ulong)src_size, (ulong)dst_size);
                }
            }
        }

        public static unsafe int compress_zstd(byte[] src, byte[] dst, int src_size, int dst_size)
        {
            fixed (byte* src_ptr = src)
            {
                fixed (byte* dst_ptr = dst)
                {
                    return (int)Helpers.compress_zstd(src_ptr, dst_ptr, ((ulong)src_size), ((ulong)dst_size));
                }
            }
        }

        public static unsafe int decompress_zstd(byte[] src, byte[] dst, int src_size, int dst_size)
        {
            fixed (byte* src_ptr = src)
            {
                fixed (byte* dst_ptr = dst)
                {
                    return (int)Helpers.decompress_zstd(src_ptr, dst_ptr, (ulong)src_size, (ulong)dst_size);
                }
            }
        }

      
        public static void DEBUG_CheckForLeaks()
        {
        }
        /// <summary>
        /// RestoreSingleFile pairs this with DEBUG_PopLeakContext around one restore.
        /// </summary>
        public static void DEBUG_PushLeakContext()
        {
            Helpers.PushLeakContext();
        }

        public static void DEBUG_PopLeakContext()
        {
            Helpers.PopLeakContext();
        }

        public static int GetIdealCloudTransferSize()
        {
            // The native cloud_transfer_size is narrowed to int.
            return (int)Helpers.cloud_transfer_size;
        }
        public static List<bool> InitAllJournals()
        {
            return Helpers.InitJournals();
        }
        /// <summary>
        /// Maps to CheckRangeTracking for the given drive letter.
        /// </summary>
        public static bool IsUSNJournalEnabled(char volume_letter)
        {
            return Helpers.CheckRangeTracking(volume_letter);
        }

        /// <summary>
        /// Wraps the native SQL version read from path in a SQLVersion.
        /// </summary>
        public static SQLVersion GetSQLVersion(string path)
        {
            return new SQLVersion(Helpers.GetSQLVersionFromPath(path));
        }
    }
}
