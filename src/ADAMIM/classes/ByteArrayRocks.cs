/*
 * Extension method that searches a byte array by trying every start offset, so overlapping matches
 * are all reported.
 */
using System.Collections.Generic;

namespace com.quamemex.adam
{
    static class ByteArrayRocks
    {
        /// <summary>
        /// Every position where <paramref name="candidate"/> stands in <paramref name="self"/>.
        /// </summary>
        public static int[] Locate(this byte[] self, byte[] candidate)
        {
            List<int> positions = new List<int>();
            // The bound keeps reads inside self, so a longer candidate gives an empty result, and
            // an empty candidate matches every index from 0 through Length. For example, searching
            // {1,1,1} for {1,1} yields 0 and 1.
            for (int position = 0; position <= self.Length - candidate.Length; position++)
            {
                int i = 0;
                while (i < candidate.Length && self[position + i] == candidate[i])
                {
                    i++;
                }
                if (i == candidate.Length)
                {
                    positions.Add(position);
                }
            }
            return positions.ToArray();
        }
    }
}
