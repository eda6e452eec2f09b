using System;
using System.Linq;

namespace ADAMIM
{
    /// <summary>
    /// Holds one directory: the header record plus fixed 26-byte entry records, packed 39 to each
    /// 1024-byte block.
    /// </summary>
    public class DirectoryBlock
    {
        public DirectoryHeader Header { get; set; }

        public DirectoryEntry[] Entries { get; }

        /// <summary>
        /// Create a new directory block from <paramref name="data"/>
        /// </summary>
        /// <param name="data">Array containing directory and file headers</param>
        public DirectoryBlock(byte[] data, uint numdirentries)
        {
            // Slot 0 is never filled here. The header takes that record and is kept in Header, so
            // entries start at index 1.
            Entries = new DirectoryEntry[numdirentries];

            // Current header
            byte[] header = new byte[26];
            
            Array.ConstrainedCopy(data, 0, header, 0, 26);
            Header = new DirectoryHeader(header);

            int block = 1;
            int entry = 2;
            int i = 26;
            for(int count = 1; count < numdirentries; ++count) {
                Array.ConstrainedCopy(data, i, header, 0, 26);
                Entries[block] = new DirectoryEntry(header);
                ++block; ++entry; i += 26;
                // Each block holds 39 records of 26 bytes (1014) plus 10 bytes, giving 1024. In
                // the first block the header counts as record 1, which is why entry starts at 2.
                if(entry == 40) {
                    // Padding to reach 256
                    i += 10;
                    entry = 1;
                }
            }
        }

        /// <summary>
        /// Writes this directory block to an array.
        /// </summary>
        /// <param name="dirsize">Directory size in blocks of 1024 bytes</param>
        public byte[] ToArray(uint dirsize)
        {
            uint[] DirEntryPerSize = { 0, 39, 76, 115, 115, 115, 115, 115, 115, 115, 115, 115, 115 };
            byte[] array = new byte[dirsize * 1024];

            // First entry is always directory information
            Array.ConstrainedCopy(Header.ToArray(), 0, array, 0, 26);
            
            // Convert all directory entries to arrays            
            int entry = 2;
            int i = 26; // Skipping the directory block
            // The table is indexed by dirsize, so dirsize must be 1 to 12, and Entries needs at
            // least that many slots.
            for(int count = 1; count < DirEntryPerSize[dirsize]; ++count) {
                // Null slots are skipped without advancing i, so later entries move up and leave
                // no gaps in the output.
                if(Entries[count] != null) {
                    Array.ConstrainedCopy(Entries[count].ToArray(), 0, array, i, 26);
                    ++entry; i += 26;
                    if(entry == 40) {
                        // Padding to reach 256
                        i += 10;
                        entry = 1;
                    }
                }
            }

            return array;
        }

        /// <summary>
        /// Find a file entry in the directory.
        /// </summary>
        public DirectoryEntry Find(string filename)
        {
            // This is an exact, case-sensitive match after trimming, and it returns null when
            // nothing matches.
            return Entries.FirstOrDefault(x => x != null && x.Name != null && x.Name.Trim() == filename);
        }
    }

}
