using System.Linq;
using ADAMIM;

namespace com.quamemex.adam.cpm
{
    /// <summary>
    /// A blank CP/M disk: every byte 0xE5 and 64 empty directory entries.
    /// </summary>
    class CPM_Disk : CPM
    {
        public CPM_Disk(uint length, bool cpm512) : base(length, 2)
        {
            data = Enumerable.Repeat((byte)0xe5, (int)length).ToArray();
            Entries = new CPMDirectoryEntry[64];
            for (int i = 0; i < 64; i++)
            {
                Entries[i] = new CPMDirectoryEntry(Enumerable.Repeat((byte)0xe5, 32).ToArray());
            }
        }
    }
}
