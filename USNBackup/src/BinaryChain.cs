/*
 * Copies a native binary chain into managed lists of file paths and version numbers plus the chain
 * guid, then finds where a given version sits in the version list.
 */
using System;
using System.Collections.Generic;

namespace USNBackup
{
    public class BinaryChain
    {
        public List<string> Files { get; set; }
        public List<int> Versions { get; set; }
        public string Guid { get; set; }

        public BinaryChain(BraleLix.BinaryChain clrChain)
        {
            Versions = new List<int>();
            Files = new List<string>();

            // Capacity is preset to the native counts so the adds below never have to grow the
            // lists.
            Files.Capacity = clrChain.binary_paths.Count;
            Versions.Capacity = clrChain.versions.Count;

            foreach (string item in clrChain.binary_paths)
            {
                Files.Add(new string(item));
            }

            foreach (int item in clrChain.versions)
            {
                Versions.Add(item);
            }

            Guid = clrChain.chain_guid;
        }

        /// <summary>
        /// Linear scan that returns the first index whose entry equals version, or -1 when it is
        /// absent; for example, Versions [1, 2, 5] with version 5 gives 2.
        /// </summary>
        public int GetVersionIndice(int version)
        {
            for (int i = 0; i < Versions.Count; i++)
            {
                if (Versions[i] == version)
                {
                    return i;
                }
            }

            return -1;
        }
    }
}
