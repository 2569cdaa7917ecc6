/*
 * Builds a managed view of a BraleLix.BinaryChain as two lists, Files and Versions, filled in
 * source order from binary_paths and versions, plus the chain guid. GetVersionIndice returns a
 * position found by searching only Versions.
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
            // Capacity is preset to the source counts so the loops below add items without
            // regrowing.
            Files.Capacity = clrChain.binary_paths.Count;
            Versions.Capacity = clrChain.versions.Count;
            foreach (string value in clrChain.binary_paths)
            {
                Files.Add(new string(value));
            }
            foreach (int value in clrChain.versions)
            {
                Versions.Add(value);
            }

            this.Guid = clrChain.chain_guid;
        }

        /// <summary>
        /// Gets the version's index number inside Versions and Files.
        /// Returns -1 if it doesn't exist.
        /// </summary>
        public int GetVersionIndice(int version)
        {
            // A linear scan that returns the first match. With Versions [1,2,3] and version 3 it
            // returns 2, and with version 7 it returns -1.
            for(int i = 0; i < Versions.Count; i++)
            {
                if(Versions[i] == version)
                {
                    return i;
                }
            }
            return -1;
        }
    }
}
