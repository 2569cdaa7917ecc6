/*
 * Passes managed byte arrays to a BraleLix.NarHasher: Feed pins an array for the native call, and
 * End returns the result as a string.
 */
using BraleLix;

namespace USNBackup
{
    public class NarHasher
    {
        public NarHasher(NAR_HASH_TYPE hash_type)
        {
            this.clr_hasher = new BraleLix.NarHasher(hash_type);
        }

        private BraleLix.NarHasher clr_hasher { get; set; }
        public void Feed(byte[] data, ulong len)
        {
            unsafe
            {
                // Taking &data[0] throws on an empty array, so data must hold at least one byte
                // even when len is 0.
                fixed (byte* data_ptr = &data[0])
                {
                    this.clr_hasher.Feed(data_ptr, len);
                }
            }
        }

        public string End()
        {
            return this.clr_hasher.End();
        }
    }
}
