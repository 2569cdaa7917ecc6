/*
 * Holds a chain guid with a list of version numbers and a list of binary paths.
 */
using System;
using System.Collections.Generic;

namespace BraleLix
{
    public class BinaryChain
    {
        public String chain_guid;
        public List<int> versions;
        public List<String> binary_paths;
    }
}
