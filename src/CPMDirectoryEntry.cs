/*
 * Builds, parses and lists 32-byte directory entries in the CP/M layout: a user byte, an 8-byte
 * name, a 3-byte type, extent low, reserved, extent high, a record count and 16 one-byte block
 * numbers. The three constructors that take a block map claim free blocks by scanning it upward
 * from a start index and writing 1 into each free slot they take. The caller's map is therefore
 * changed, and it is shared across entries built one after another. The byte-array constructor
 * reads an existing entry back, ToArray writes the 32 bytes out and ToString produces one listing
 * line.
 */
using System;
using System.Linq;
using System.Text;

using System.Windows;
using System.Security.Principal;

namespace ADAMIM
{
    /// <summary>
    /// Every byte field is a fixed-size array that starts at zero, so any slot a constructor leaves
    /// unset, including after an early return, stays zero.
    /// </summary>
    public class CPMDirectoryEntry
    {
        public byte[] DIR_USER { get; } = new byte[1];
        public byte[] DIR_NAME { get; } = new byte[8];
        public byte[] DIR_TYPE { get; } = new byte[3];
        /// <summary>
        /// Type as text, decoded with Encoding.Default; only the byte-array constructor sets it, so
        /// it is null on entries built from a name.
        /// </summary>
        public string DIR_TYPE2;
        public byte[] DIR_EXTENTLO { get; } = new byte[1];
        public byte[] DIR_RESERVED { get; } = new byte[1];
        public byte[] DIR_EXTENTHI { get; } = new byte[1];
        public byte[] DIR_RECORDS { get; } = new byte[1]; //  128 bytes per record
        public byte[] DIR_ALLOCATION { get; } = new byte[16]; // a zero value indicates an unused allocation slot
        /// <summary>
        /// Holds a block count as four BitConverter bytes for ToString; ToArray does not write it,
        /// and an entry rebuilt from bytes gets the count of non-zero allocation slots instead.
        /// </summary>
        public byte[] DIR_SIZE { get; } = new byte[4]; // LIST command

        // Constructor for CPM boot directory entry
        public CPMDirectoryEntry(byte[] cpmbam, string name, uint startBlock, int blocks, int length)
        {
            // Here length is the file size in bytes and blocks is the number of blocks to claim
            // from cpmbam starting at startBlock; start never turns false, so the scan always
            // moves on past used blocks.
            int u;
            bool start = true;

            Rename(name);
            DIR_USER[0] = 0;
            // An empty file gets no records and no blocks; the loop from n = blocks = 0 clears all
            // 16 slots.
            if (blocks == 0)
            {
                DIR_EXTENTLO[0] = 0;
                DIR_RESERVED[0] = 0;
                DIR_EXTENTHI[0] = 0;
                DIR_RECORDS[0] = 0;
                for (int n = blocks; n < 16; n++)
                {
                    DIR_ALLOCATION[n] = 0;
                }
                DIR_SIZE[0] = 0;
                DIR_SIZE[1] = 0;
                DIR_SIZE[2] = 0;
                DIR_SIZE[3] = 0;
            }
            else
            {
                // Only 1 to 16 blocks fit the 16 allocation slots of one entry; with 17 or more
                // this branch is skipped, and only DIR_SIZE is filled below while records and
                // allocation stay zero.
                if (blocks < 17)
                {
                    DIR_EXTENTLO[0] = 0;
                    DIR_RESERVED[0] = 0;
                    DIR_EXTENTHI[0] = 0;
                    // Rounds the length up to whole 128-byte records, e.g. 1000 bytes is 7 with
                    // remainder 104, so 8.
                    u = length / 128;
                    if ((length % 128) > 0)
                    {
                        u++;
                    }
                    DIR_RECORDS[0] = (byte)u;
                    // A block is taken by writing 1 at p, and p is not advanced after a take, so
                    // the next pass sees that 1 and moves on; each entry thus gets strictly
                    // increasing block numbers.
                    byte p = (byte)startBlock;
                    int i = 0;
                    while (i < blocks)
                    {
                        while (true)
                        {
                            if (cpmbam[p] == 0)
                            {
                                cpmbam[p] = 1;
                                break;
                            }
                            else
                            {
                                p++;
                                // Indexes above 145 are never claimed; on reaching one a message
                                // box reports it and the constructor returns, with the remaining
                                // slots and DIR_SIZE still zero.
                                if (p > 145)
                                {
                                    MessageBox.Show("ERROR start= " + p.ToString(), "INFO",
                                        MessageBoxButton.OK);
                                    return;
                                }
                                if (start == true)
                                {
                                    continue;
                                }
                                else
                                {
                                    break;
                                }
                            }
                        }
                        DIR_ALLOCATION[i] = p;
                        i++;
                    }
                    if (blocks < 16)
                    {
                        for (int j = blocks; j < 16; j++)
                        {
                            DIR_ALLOCATION[j] = 0;
                        }
                    }
                }
                // DIR_SIZE takes the requested block count in BitConverter byte order, which
                // ToString reads back with ToInt32.
                DIR_SIZE[0] = System.BitConverter.GetBytes(blocks)[0];
                DIR_SIZE[1] = System.BitConverter.GetBytes(blocks)[1];
                DIR_SIZE[2] = System.BitConverter.GetBytes(blocks)[2];
                DIR_SIZE[3] = System.BitConverter.GetBytes(blocks)[3];
            }
        }

        // Constructor for CPM directory entry EXTENTS
        public CPMDirectoryEntry(byte[] cpmbam, string name, uint startBlock, int extent)
        {
            // Builds a full extent: the extent number goes in EXTENTLO, exactly 16 blocks are
            // claimed with the same upward scan, and DIR_SIZE becomes 16.
            bool start = true;
            Rename(name);
            DIR_USER[0] = 0;
            // The byte cast keeps only the low 8 bits of extent.
            DIR_EXTENTLO[0] = (byte)extent;
            DIR_RESERVED[0] = 0;
            DIR_EXTENTHI[0] = 0;
            DIR_RECORDS[0] = 128;       // new extent need 128 for whole extent..16kb
            byte b = (byte)startBlock;
            for (int c = 0; c < 16; c++)
            {
                while (true)
                {
                    if (cpmbam[b] == 0)
                    {
                        cpmbam[b] = 1;
                        break;
                    }
                    else
                    {
                        b++;
                        // Same 145 limit as above; an early return leaves the later slots and
                        // DIR_SIZE at zero.
                        if (b > 145)
                        {
                            MessageBox.Show("ERROR start= " + b.ToString(), "INFO",
                                MessageBoxButton.OK);
                            return;
                        }
                        if (start == true)
                        {
                            continue;
                        }
                        else
                        {
                            break;
                        }
                    }
                }
                DIR_ALLOCATION[c] = b;
            }
            // 16 blocks here match the 128 records of 128 bytes set above, 16384 bytes in all,
            // i.e. 1024 bytes per block.
            int length = 16;
            DIR_SIZE[0] = System.BitConverter.GetBytes(length)[0];
            DIR_SIZE[1] = System.BitConverter.GetBytes(length)[1];
            DIR_SIZE[2] = System.BitConverter.GetBytes(length)[2];
            DIR_SIZE[3] = System.BitConverter.GetBytes(length)[3];
        }

        // Constructor for CPM directory entry EXTENTS Overload
        public CPMDirectoryEntry(byte[] cpmbam, string name, uint startBlock, int blocks, int length, int extent, bool lastextent)
        {
            // Builds the final extent of a file, where length is the whole file's size and blocks
            // its total block count.
            int x;
            bool start = true;
            Rename(name);
            DIR_USER[0] = 0;
            DIR_EXTENTLO[0] = (byte)extent;
            DIR_RESERVED[0] = 0;
            DIR_EXTENTHI[0] = 0;         // high is set to zero because we never get above extent 1
            // t is the byte count in the last 16384-byte extent: length 20000 gives k = 1, r =
            // 16384, t = 3616; an exact multiple gives 0, which is taken as a full extent of
            // 16384.
            int k = length / 16384;
            int r = (16384) * k;
            int t = length - r;
            if (t == 0)
            {
                t = 16384;
            }
            // Rounded up to 128-byte records: 3616 is 28 with remainder 32, so 29; a full extent
            // gives 128.
            x = t / 128;
            if (t % 128 > 0)
            {
                x++;
            }
            DIR_RECORDS[0] = (byte)x;
            byte b = (byte)startBlock;
            // j is the number of blocks left for this extent, e.g. 20 blocks at extent 1 gives 4;
            // it has to lie between 0 and 16 to fit the allocation slots.
            int j = (blocks - (extent * 16));
            for (int c = 0; c < j; c++)
            {
                while (true)
                {
                    if (cpmbam[b] == 0)
                    {
                        cpmbam[b] = 1;
                        break;
                    }
                    else
                    {
                        b++;
                        if (b > 145)
                        {
                            MessageBox.Show("ERROR start= " + b.ToString(), "INFO",
                                MessageBoxButton.OK);
                            return;
                        }
                        if (start == true)
                        {
                            continue;
                        }
                        else
                        {
                            break;
                        }
                    }
                }
                DIR_ALLOCATION[c] = b;
            }
            if (j < 16)
            {
                for (int c = j; c < 16; c++)
                {
                    DIR_ALLOCATION[c] = 0;
                }
            }
            // DIR_SIZE here is this extent's block count j, not the file's total.
            DIR_SIZE[0] = System.BitConverter.GetBytes(j)[0];
            DIR_SIZE[1] = System.BitConverter.GetBytes(j)[1];
            DIR_SIZE[2] = System.BitConverter.GetBytes(j)[2];
            DIR_SIZE[3] = System.BitConverter.GetBytes(j)[3];
        }


        public CPMDirectoryEntry(byte[] bytes)
        {

            // Reads the first 32 bytes in on-disk field order, with l as the running offset, so
            // the array needs at least 32 bytes.
            byte acount = 0;
            int l = 0;

            DIR_USER[0] = bytes[l++];

            for (int i = 0; i < 8; i++)
            {
                DIR_NAME[i] = bytes[l++];
            }
            for (int i = 0; i < 3; i++)
            {
                DIR_TYPE[i] = bytes[l++];
            }
            DIR_TYPE2 = Encoding.Default.GetString(DIR_TYPE);
            DIR_EXTENTLO[0] = bytes[l++];
            DIR_RESERVED[0] = bytes[l++];
            DIR_EXTENTHI[0] = bytes[l++];
            DIR_RECORDS[0] = bytes[l++];
            for (int i = 0; i < 16; i++)
            {
                DIR_ALLOCATION[i] = bytes[l++];
                // Zero marks an unused slot, so acount counts the blocks in use, from 0 to 16.
                if (DIR_ALLOCATION[i] != 0)
                {
                    acount++;
                }
            }
            DIR_SIZE[0] = acount;          // figure size in blocks but we need it in records
            DIR_SIZE[1] = 0;
            DIR_SIZE[2] = 0;
            DIR_SIZE[3] = 0;
        }

        public CPMDirectoryEntry Rename(string newName)
        {
            int q = 0;
            string n = "FILENAME";
            string v = "COM";

            // A dot at index 1 or later splits name and type at the first dot; a leading dot or no
            // dot makes the whole string the name, with a blank type.
            q = newName.IndexOf('.');
            if (q > 0)
            {
                n = newName.Substring(0, q);
                v = newName.Substring(q + 1);
                if (n.Length > 8)
                {
                    n = n.Substring(0, 8);
                }
                if (n.Length < 8)
                {
                    n = n.PadRight(8, ' ');
                }
                // Only a type of exactly three characters is kept; readme.md gives COM, and
                // a.b.cde gives the type text b.cde, so COM as well.
                if (v.Length == 3)
                {
                    v = v.Substring(0, 3);
                }
                else
                {
                    v = "COM";
                }
            }
            else
            {
                // The name is cut to 8 characters and space-padded, e.g. game gives GAME plus four
                // spaces and a type of three spaces; an empty string gives eight spaces.
                int l = newName.Length;
                if (l > 8)
                {
                    l = 8;
                }
                n = newName.Substring(0, l).PadRight(8, ' ');
                v = "   ";
            }

            v = v.ToUpper();
            n = n.ToUpper();

            // Each char is cast to a byte, keeping its low 8 bits; the padding above leaves n at 8
            // and v at 3 characters to fill DIR_NAME and DIR_TYPE.
            int a = 0;
            foreach (byte c in n.ToCharArray().Select(x => (byte)x))
            {
                DIR_NAME[a++] = c;
            }
            a = 0;
            foreach (byte c in v.ToCharArray().Select(x => (byte)x))
            {
                DIR_TYPE[a++] = c;
            }
            // Returns the same instance so calls can be chained.
            return (this);
        }

        public string Name
        {
            get
            {
                // Trimming drops the space padding; ToString treats an empty result as no entry.
                string n = new string(DIR_NAME.Select(x => (char)x).ToArray()).Trim();
                if (n.Length > 8)
                {
                    n = n.Substring(0, 8);
                }
                return n;
            }

        }

        public string Type
        {
            get
            {
                // Trimming turns the three-space type of a dotless name into an empty string.
                string n = new string(DIR_TYPE.Select(x => (char)x).ToArray()).Trim();
                if (n.Length > 3)
                {
                    n = n.Substring(0, 3);
                }
                return n;
            }

        }

        public byte[] ToArray()
        {
            int i = 0;
            // Writes the same order the byte-array constructor reads, so a round trip keeps every
            // on-disk field; DIR_SIZE and DIR_TYPE2 are not written.
            byte[] bytes = new byte[32];

            bytes[i++] = DIR_USER[0];
            for (int l = 0; l < 8; l++)                    // name is 11 bytes for 8 and 3
            {
                bytes[i++] = DIR_NAME[l];
            }
            for (int l = 0; l < 3; l++)
            {
                bytes[i++] = DIR_TYPE[l];
            }
            bytes[i++] = DIR_EXTENTLO[0];
            bytes[i++] = DIR_RESERVED[0];
            bytes[i++] = DIR_EXTENTHI[0];
            bytes[i++] = DIR_RECORDS[0];
            for (int l = 0; l < 16; l++)
            {
                bytes[i++] = DIR_ALLOCATION[l];
            }

            return bytes;                   // entry is 32 bytes
        }

        public override string ToString()
        {
            string n = null;

            // Returns null when the first allocation byte or the user byte is 0xE5, the CP/M
            // erased-entry fill, or when the trimmed name is empty.
            if ((DIR_ALLOCATION[0] != 0xE5) && (!string.IsNullOrEmpty(Name)))
            {
                if (((DIR_USER[0] != 0xE5) && (DIR_EXTENTLO[0] == 0)))
                {
                    // Extent 0 lines start with a space and later extents with >, e.g. HELLO.TXT
                    // with DIR_SIZE 8 gives " HELLO    TXT 08K".
                    n = string.Format(" {0} {1} {2:00}K",
                                                       (Name.PadRight(8, ' ')),
                                                       (Type),
                                                       (System.BitConverter.ToInt32(DIR_SIZE, 0))
                                                     );
                }
                else if (((DIR_USER[0] != 0xE5) && (DIR_EXTENTLO[0] != 0)))
                {
                    n = string.Format(">{0} {1} {2:00}K",
                                                       (Name.PadRight(8, ' ')),
                                                       (Type),
                                                       (System.BitConverter.ToInt32(DIR_SIZE, 0))
                                                     );
                }
            }
            return n;
        }
    }
}
