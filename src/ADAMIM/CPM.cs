/*
 * Holds a disk image in memory as one byte array and works on its directory and data blocks. A
 * 1024-byte logical block is stored as two 512-byte halves. The first half sits at block×1024, and
 * GetBlockAddr gives the second half's offset. LoadFile must run first: it fills data, builds
 * Entries from the reassembled directory and marks used blocks in cpmbam. AddFile, DeleteFile and
 * GetFile then work on Entries and data, and SaveFile writes 64 entries back and streams the whole
 * image out. numfiles tracks live entries and bounds the scans in GetFile and DeleteFile.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;

namespace ADAMIM;

internal class CPM
{
    /// <summary>
    /// The whole image, sized to the length passed to the constructor; every read and write
    /// addresses it by byte offset.
    /// </summary>
    public byte[] data;
    public CPMDirectoryEntry[] Entries { get; set; }
    protected readonly uint length;
    protected readonly uint dirsize;
    public int numfiles;
    /// <summary>
    /// One byte per allocation number, 1 for used and 0 for free; LoadFile sets entries from
    /// directory allocations and DeleteFile clears them.
    /// </summary>
    public byte[] cpmbam;
    public int blockstotal;
    public int blocksused;

    public CPM(uint length, uint dirsize)
    {
        data = new byte[length];
        this.length = length;
        this.dirsize = dirsize;
        cpmbam = new byte[150];

        // Allocation numbers 0 and 1 start out marked used before any directory is read.
        cpmbam[0] = 1;
        cpmbam[1] = 1;
        // Counts whole 1 KB blocks minus 15, e.g. a 163840-byte image gives 160 - 15 = 145.
        blockstotal = (int)length / 1024 - 15;
        blocksused = 0;
    }

	/// <summary>
	/// The stream must be exactly the image length, or an exception is thrown before anything is
	/// parsed.
	/// </summary>
	public CPM LoadFile(Stream file, int startblock, int numdirentries)
	{
        byte[] tempDirectory = new byte[32];

        // read the file first
        if (file.Length == length)
        {
            file.Read(data, 0, (int)length);
        }
        else
        {
            throw new Exception("File stream and disk image are not the same size.");
        }

        // now we fix up the Directory
        byte[] newdirectory = ArrangeDirectory(data, dirsize, startblock);
        // numdirentries×32 must fit in dirsize×1024, e.g. 2 blocks hold 64 entries; a larger count
        // makes ConstrainedCopy throw.
        Entries = new CPMDirectoryEntry[numdirentries];
        numfiles = 0;
        // now load directory
        for (int ofs = 0; ofs < 32 * numdirentries; ofs += 32)
        {
            // copy 32 bytes to temp for directory entry
            Array.ConstrainedCopy(newdirectory, ofs, tempDirectory, 0, 32);
            // now create the entry class
            Entries[ofs / 32] = new CPMDirectoryEntry(tempDirectory);
            // count how many files we have
            if (Entries[ofs / 32].DIR_ALLOCATION[0] != 0xe5 &&
                Entries[ofs / 32].DIR_USER[0] != 0xe5)
            {
                // A slot counts as a file only if neither its user byte nor its first allocation
                // byte is 0xe5.
                numfiles++;
                blocksused += Entries[ofs / 32].DIR_SIZE[0];
                // create blocksused array
                for (int dex = 0; dex < 16; dex++)
                {
                    // Zero allocation bytes are treated as unused slots, so allocation number 0 is
                    // never marked from a directory entry.
                    if (Entries[ofs / 32].DIR_ALLOCATION[dex] > 0)
                    {
                        int index = Entries[ofs / 32].DIR_ALLOCATION[dex];
                        cpmbam[index] = 1;
                    }
                }
            }
        }
		return this;
    }

    // Save file to .dsk file
    public CPM SaveFile(Stream file)
    {
        // Each entry serialises to 1+8+3+1+1+1+1+16 = 32 bytes, so 64 entries fill the 2048-byte
        // buffer; Entries must hold at least 64 elements.
        int tempIndex = 0, blkAddr = 0;
        byte[] buffer = new byte[2048];
        int bufDex = 0;

        // first load all the directory entries into appropriate spot in
        // temp directory
        for (int dirx = 0; dirx < 64; dirx++)
        {
            buffer[bufDex++] = Entries[dirx].DIR_USER[0];
            for (int dex = 0; dex < 8; dex++)
            {
                buffer[bufDex++] = Entries[dirx].DIR_NAME[dex];
            }

            for (int dex = 0; dex < 3; dex++)
            {
                buffer[bufDex++] = Entries[dirx].DIR_TYPE[dex];
            }
            buffer[bufDex++] = Entries[dirx].DIR_EXTENTLO[0];
            buffer[bufDex++] = Entries[dirx].DIR_RESERVED[0];
            buffer[bufDex++] = Entries[dirx].DIR_EXTENTHI[0];
            buffer[bufDex++] = Entries[dirx].DIR_RECORDS[0];
            for (int dex = 0; dex < 16; dex++)
            {
                buffer[bufDex++] = Entries[dirx].DIR_ALLOCATION[dex];
            }
        }

        // Copy the directory to blocks 13 and 14
        for (int dex = 13; dex < 15; dex++)
        {
            // Writes back to blocks 13 and 14 only, first half at the linear offset and second
            // half at GetBlockAddr's high offset, whatever startblock LoadFile used.
            Array.ConstrainedCopy(buffer, tempIndex, data, dex * 1024, 512);
            tempIndex += 512;
            blkAddr = GetBlockAddr(dex, 2);
            Array.ConstrainedCopy(buffer, tempIndex, data, blkAddr, 512);
            tempIndex += 512;
        }

        // Writes the whole image from offset 0 of data at the stream's current position.
        file.Write(data, 0, (int)length);
        file.Flush();
        return this;
    }

    // Add file to cpm data
    public DirectoryEntry AddFile(Stream fileData, string filename, int blocks, int position, int length, int totalfiles)
    {
        // blocks is the file's size in 1 KB blocks. Each directory entry holds up to 16 of them,
        // so a file spans ceil(blocks/16) entries, at least one. The search below needs that many
        // empty slots.
        bool keepgoing = true;
        int filedex = 0; // index position of where destination file is
        int dataDex = 0;
        int numblks = 0;
        int lastindex = 0;
        int numdirblk = 0;
        int lastdirblk = 0;
        int lastentry = -1;
        int blkhit = 0;
        int remainder = 0;
        int tempnumblks = 0;
        int bpdex = 0;
        // Bytes held in the final 1 KB block, e.g. a 2500-byte file gives 452, and an exact
        // multiple of 1024 gives a full 1024.
        int lastblock = (int)fileData.Length % 1024;
        if (lastblock == 0)
        {
            lastblock = 1024;
        }

        // assign the file bytes to 
        byte[] buffer = null;
        byte[] blockpos = null;

        // check how many directory blocks filesize needs
        numdirblk = blocks / 16;
        // get remainder for partial directory entry
        remainder = blocks % 16;
        // lastdirblk ends up as the number of full 16-block entries written before the final one.
        // For 40 blocks: 2 full, remainder 8, so 3 entries, minus 1 gives 2.
        lastdirblk = numdirblk;
        if (remainder > 0)
        {
            lastdirblk += 1;
        }

        // decrement to support a ZERO relative
        lastdirblk -= 1;
        // if that return zero, make it one
        if (lastdirblk == 0)
        {
            // Raising 0 to 1 matters only to the branch for more than 16 blocks. With 32 blocks
            // the count becomes 2, minus 1 gives 1 full entry, and the final entry takes the other
            // 16.
            lastdirblk = 1;
        }

        if (remainder > 0)
        {
            remainder = 1;
        }

        // reset numblks
        if (blocks == 0)
        {
            numblks = 1;
        }
        else
        {
            // numblks is the number of directory entries needed, e.g. 40 blocks gives 2 + 1 = 3.
            numblks = numdirblk + remainder;
        }

        // if ZERO take the first entry
        // if not zero, find enough available entries
        lastentry = -1;
        filedex = -1;
        // ZERO block file
        if (totalfiles == 0)
        {
            // With no files yet, slot 0 is taken directly and no search is done.
            filedex = 0;
            keepgoing = false;
        }

        while (keepgoing)
        {
            // Scans slots from 0 for empty ones, marked by a user byte of 0xe5.
            lastentry++;
            if (lastentry > 63)
            {
                // Running past slot 63 leaves keepgoing true, so the error message below is shown
                // and nothing is written.
                filedex = totalfiles - 1;
                break;
            }

            // if we have more than 16 blocks and reach end of disk
            // get us out, assume no disk will ever be formatted to 0 entries.
            if (blocks > 16 && lastentry == 63)
            {
                // A multi-entry file that reaches slot 63 also stops with keepgoing true and takes
                // the error path.
                keepgoing = true;
                break;
            }

            // check for empty entry
            if (Entries[lastentry].DIR_USER[0] == 0xe5)
            {
                // if only one entry is needed capture the first
                // empty entry
                if (numblks == 1)
                {
                    // filedex is the first empty slot; for multi-entry files, blkhit counts
                    // empties until numblks are found, and later slots are reached through
                    // GetNextIndex.
                    filedex = lastentry;
                    keepgoing = false;
                }

                // if number of blocks is greater than 1
                // locate all the empty entries necessary to
                // fill out directory entries
                if (numblks > 1 && filedex == -1)
                {
                    filedex = lastentry;
                }

                if (numblks > 1)
                {
                    blkhit++;
                    if (blkhit == numblks)
                    {
                        keepgoing = false;
                    }
                }
            }
        }

        if (keepgoing)
        {
            MessageBox.Show("Unable to allocate directory entry.",
                "ERROR");
            return null;
        }

        // Convert to cpm byte array
        if (blocks > 0)
        {
            blockpos = new byte[blocks];
        }

        if (blocks == 0)
        {
            // A zero-block file gets only a directory entry and returns before any data is read or
            // copied.
            Entries[filedex] = new CPMDirectoryEntry(cpmbam,
                filename, (uint)position, blocks, (int)fileData.Length);
            numfiles += 1;
            return null;
        }
        else if (blocks < 17)
        {
            // blockpos receives the allocation numbers the new entry holds, which tell the copy
            // loop below where each 1 KB block goes.
            Entries[filedex] = new CPMDirectoryEntry(cpmbam,
                filename, (uint)position, blocks, (int)fileData.Length);
            for (int dex = 0; dex < blocks; dex++)
            {
                blockpos[dex] = Entries[filedex].DIR_ALLOCATION[dex];
            }
        }
        else
        {
            // Writes each full 16-block entry with extent index lastindex, then gathers its 16
            // allocation numbers into blockpos in order.
            lastindex = 0;
            bpdex = 0;
            for (int dex = 0; dex < lastdirblk; dex++)
            {
                Entries[filedex] = new CPMDirectoryEntry(cpmbam, filename, (uint)position, lastindex);
                // The last allocation number of this entry becomes the position handed to the next
                // entry.
                position = Entries[filedex].DIR_ALLOCATION[15];
                int tempdex = 0;
                for (int dindex = bpdex; dindex < bpdex + 16; dindex++)
                {
                    blockpos[dindex] = Entries[filedex].DIR_ALLOCATION[tempdex];
                    tempdex++;
                }
                bpdex += 16;
                // Moves to the next empty slot after the current one, which need not be adjacent.
                filedex = GetNextIndex(filedex);
                lastindex += 1;
            }
            // Full entries are counted here, and the final entry is counted by the increment at
            // the end of the method.
            numfiles += lastdirblk;

            {
                // The final entry carries the leftover blocks and the byte length. Its allocation
                // numbers fill blockpos from bpdex up to blocks, e.g. 32 to 39 for a 40-block
                // file.
                Entries[filedex] = new CPMDirectoryEntry(cpmbam, filename, (uint)position, blocks, length, lastindex, true);
                int tempdex = 0;
                for (int dindex = bpdex; dindex < blocks; dindex++)
                {
                    blockpos[dindex] = Entries[filedex].DIR_ALLOCATION[tempdex];
                    tempdex++;
                }
            }
        }

        // now convert the data
        if (fileData.Length < 512)
        {
            // The buffer is at least 512 bytes, so a short file's last-block copy never reads past
            // the buffer's end.
            buffer = new byte[512];
        }
        else
        {
            buffer = new byte[fileData.Length];
        }

        fileData.Read(buffer, 0, buffer.Length);
        dataDex = 0;
        bpdex = 0;

        // Allocation numbers are offset by 13 image blocks, e.g. allocation 2 lands at image block
        // 15. Only lastblock bytes of the final block are copied, split across both halves when
        // over 512.
        if (blocks == 1)
        {
            if (lastblock > 512)
            {
                Array.ConstrainedCopy(buffer, dataDex, data,
                                      (blockpos[bpdex] + 13) * 1024, 512);
                dataDex += 512;
                tempnumblks = GetBlockAddr(blockpos[bpdex] + 13, 2);
                Array.ConstrainedCopy(buffer, dataDex, data, tempnumblks, lastblock - 512);
            }
            else
            {
                Array.ConstrainedCopy(buffer, dataDex, data,
                                      (blockpos[bpdex] + 13) * 1024, lastblock);
            }
        }
        else
        {
            for (int dex = 0; dex < blocks - 1; dex++)
            {
                // Each block before the last is copied in full: 512 bytes at the linear offset and
                // 512 at the high-half offset.
                numblks = (blockpos[bpdex] + 13) * 1024;
                Array.ConstrainedCopy(buffer, dataDex, data, numblks, 512);
                dataDex += 512;
                numblks = GetBlockAddr(blockpos[bpdex] + 13, 2);
                Array.ConstrainedCopy(buffer, dataDex, data, numblks, 512);
                dataDex += 512;
                bpdex += 1;
            }

            if (lastblock > 512)
            {
                Array.ConstrainedCopy(buffer, dataDex, data,
                                      (blockpos[bpdex] + 13) * 1024, 512);
                dataDex += 512;
                numblks = GetBlockAddr(blockpos[bpdex] + 13, 2);
                Array.ConstrainedCopy(buffer, dataDex, data, numblks, lastblock - 512);
            }
            else
            {
                Array.ConstrainedCopy(buffer, dataDex, data,
                                      (blockpos[bpdex] + 13) * 1024, lastblock);
            }
        }
        // increment numfiles
        numfiles += 1;
        return null;
    }

    /// <summary>
    /// Utility method that returns the next INDEX with
    /// allocation_user set to 0xe5.
    /// </summary>
    /// <param name="dex"></param>
    /// <returns></returns>
    private int GetNextIndex(int dex)
    {
        // Searches forward from dex+1 with no upper bound, relying on AddFile's scan having found
        // enough empty slots after the first one.
        bool keepgoing = true;

        while (keepgoing)
        {
            dex += 1;
            if (Entries[dex].DIR_USER[0] == 0xe5)
            {
                keepgoing = false;
            }
        }

        return dex;
    }

    /// <summary>
    /// Takes directory block(s) of CPM image and reorders them.
    /// </summary>
    /// <param name="data"></param>
    /// <param name="startblock"></param>
    /// <returns></returns>
	private byte[] ArrangeDirectory (byte[] data, uint dirsize, int startblock) {
        // Output is dirsize×1024 bytes, each block written as its low half followed by its high
        // half, starting at startblock.
        byte[] newdata = new byte[dirsize * 1024];
        int tempIndex;
        int newIndex = 0;

        // first part
        for (int dex = startblock; dex < startblock + dirsize; dex++)
        {
            tempIndex = GetBlockAddr(dex, 1);
            Array.ConstrainedCopy(data, tempIndex, newdata, newIndex, 512);
            newIndex += 512;
            tempIndex = GetBlockAddr(dex, 2);
            Array.ConstrainedCopy(data, tempIndex, newdata, newIndex, 512);
            newIndex += 512;
        }
        return newdata;
    }
	
	/// <summary>
	/// GetBlockAddr - Utility method for CPM class.
	/// </summary>
	/// <param name="block"></param>
	/// <returns></returns>
	public static int GetBlockAddr(int block, int hilo) {
        // The offset is the block's 4 KB group plus a table entry for block mod 4. For block 13,
        // the group is 0x3000, the low half is 0x3400 and the high half 0x3E00. For block 14, the
        // low half is 0x3800 and the high half 0x3200.
        int[] hiaddr = new int[] { 0x0a00, 0x0e00, 0x200, 0x600 };
        int[] loaddr = new int[] { 0x000, 0x400, 0x800, 0xc00 };
        // Integer division puts blocks 0–3 in group 0, 4–7 in group 0x1000, and so on.
        int tempblk = (block / 4) * 0x1000;
        int arridx = 0;
        int retaddr;
        // Both branches give block mod 4 for non-negative blocks.
        if (block > 3)
        {
            arridx = block % 4;
        }
        else
        {
            arridx = block;
        }

        if (hilo == 1)
        {
            retaddr = tempblk + loaddr[arridx];
        }
        else
        {
            retaddr = tempblk + hiaddr[arridx];
        }

        return retaddr;
    }

    // Decode a .dsk file back to original
    public byte[] DecodeDskFile(int blocks, byte[] allocation, int reserved)
    {
        // reserved is a count of 128-byte records in the last extent; with the allocation list it
        // fixes both the output length and how much of the final block is copied.
        int cpmBlock = 0, dex = 0, dataSize = 0;
        byte[] retData;


        /* Return data size */
        if (blocks < 17)
        {
            // A single-entry file is exactly reserved×128 bytes.
            dataSize = reserved * 128;
        }
        else
        {
            int numblks = blocks / 16;
            int remainder = blocks % 16;
            // Counts 16 KB per full 16-block entry. For 40 blocks with 64 records: 2×16384 =
            // 32768, remainder 8, plus 8192 gives 40960.
            dataSize = 0x4000 * numblks;

            // When blocks is an exact multiple of 16 and the last entry is partial, that entry's
            // 16 KB is replaced by its real size. For 32 blocks with 100 records: 32768 - 16384 +
            // 12800 = 29184.
            if (reserved != 128)
            {
                if (remainder == 0)
                {
                    dataSize -= 0x4000;
                }
                dataSize += (reserved * 128);
            }
        }

        // allocate retData
        retData = new byte[dataSize];

        /* Copy over data */
        if (blocks == 1)
        {
            // Above 512 bytes, the data continues into the block's high half at GetBlockAddr's
            // offset.
            if ((reserved * 128) > 512)
            {
                Array.ConstrainedCopy(data, (allocation[0] + 13) * 1024, retData, dex, 512);
                dex += 512;
                cpmBlock = GetBlockAddr(allocation[0] + 13, 2);
                Array.ConstrainedCopy(data, cpmBlock, retData, dex, reserved * 128 - 512);
            }
            else
            {
                Array.ConstrainedCopy(data, (allocation[0] + 13) * 1024, retData, dex, reserved * 128);
            }
        }
        else if (blocks > 1)
        {
            /* Copy over other blocks */
            for (int alldex = 0; alldex < blocks - 1; alldex++)
            {
                cpmBlock = (allocation[alldex] + 13) * 1024;
                Array.ConstrainedCopy(data, cpmBlock, retData, dex, 512);
                dex += 512;
                cpmBlock = GetBlockAddr(allocation[alldex] + 13, 2);
                Array.ConstrainedCopy(data, cpmBlock, retData, dex, 512);
                dex += 512;
            }

            /* Copy over last block */
            int remainder = (reserved * 128) % 1024;
            if (remainder == 0)
            {
                remainder = 1024;
            }
            if (remainder > 512)
            {
                Array.ConstrainedCopy(data, (allocation[blocks - 1] + 13) * 1024,
                    retData, dex, 512);
                dex += 512;
                cpmBlock = GetBlockAddr(allocation[blocks - 1] + 13, 2);
                Array.ConstrainedCopy(data, cpmBlock, retData, dex, remainder - 512);
            }
            else
            {
                Array.ConstrainedCopy(data, (allocation[blocks - 1] + 13) * 1024,
                                      retData, dex, remainder);
            }
        }

        return retData;
    }

    /// <summary>
    /// Gets a file from the CPM image in memory.
    /// </summary>
    /// <param name="filename"></param>
    /// <param name="filetype"></param>
    /// <param name="file"></param>
    /// <returns></returns>
    public CPMDirectoryEntry GetFile(string filename, string filetype, Stream file)
    {
        // Returns the first matching entry. The file's bytes are decoded and written to the stream
        // only when the entry is found; null means nothing was written.
        int size = 0, dereserved = 0, deex = 0, deentry = 0, proc = 0;
        byte[] scratch = null;
        byte[] retData;
        CPMDirectoryEntry entry;

        // find first instance of filename and filetype
        entry = Find(filename, filetype);
        // see if entry is not null
        if (entry != null)
        {
            // DIR_SIZE is read as a 16-bit little-endian count of blocks.
            size = BitConverter.ToUInt16(entry.DIR_SIZE, 0);

            // if size is less than 16 its the only entry - easy copy
            if (size < 16)
            {
                // Below 16 blocks, the entry's own first size allocation bytes and record count
                // describe the whole file.
                scratch = new byte[size];
                for (int dex = 0; dex < size; dex++)
                {
                    scratch[dex] = entry.DIR_ALLOCATION[dex];
                }
                dereserved = entry.DIR_RECORDS[0];
            }
            else
            {
                /* Get File Size */
                /* Find First Entry */
                deex = -1;
                do
                {
                    deex += 1;
                    if (entry.Name == Entries[deex].Name &&
                        entry.DIR_TYPE2 == Entries[deex].DIR_TYPE2)
                    {
                        proc = 1;
                    }
                } while (proc == 0);

                int blks = 0;
                deex = 0;
                deentry = 0;
                size = 0;
                // Sums block counts over every live entry with the same name and type. The walk
                // stops after numfiles live entries have been seen.
                do
                {
                    if (Entries[deex].DIR_USER[0] != 0xe5)
                    {
                        if (entry.Name == Entries[deex].Name &&
                            entry.DIR_TYPE2 == Entries[deex].DIR_TYPE2)
                        {
                            blks += 1;
                            size += BitConverter.ToUInt16(Entries[deex].DIR_SIZE, 0);
                        }
                        deentry += 1;
                    }
                    deex += 1;
                } while (deentry < numfiles);

                scratch = new byte[size];
                // load all allocations into 
                dereserved = 128;
                deex = 0;
                deentry = 0;
                int ex = 0;
                do
                {
                    if (Entries[deex].DIR_USER[0] != 0xe5)
                    {
                        if (entry.Name == Entries[deex].Name &&
                            entry.DIR_TYPE2 == Entries[deex].DIR_TYPE2)
                        {
                            for (int dex = 0; dex < 16; dex++)
                            {
                                if (Entries[deex].DIR_ALLOCATION[dex] > 0)
                                {
                                    scratch[ex] = Entries[deex].DIR_ALLOCATION[dex];
                                    ex++;
                                }
                            }

                            // Zero allocation bytes are skipped, so scratch lists only real
                            // blocks, in directory order.
                            if (Entries[deex].DIR_RECORDS[0] != 128)
                            {
                                dereserved = Entries[deex].DIR_RECORDS[0];
                            }
                        }
                        deentry += 1;
                    }
                    deex += 1;
                } while (deentry < numfiles);
            }
            
            // Block count, allocation list and final record count go to DecodeDskFile, which
            // rebuilds the bytes.
            retData = DecodeDskFile(size, scratch, dereserved);
            file.Write(retData, 0, retData.Length);
            file.Flush();
        }
        return entry;
    }

    // delete a file
    /// <summary>
    /// This method will delete a single file - enties and allocation
    /// </summary>
    /// <param name="file"></param>
    /// <param name="entry"></param>
    /// <returns></returns>
    public CPMDirectoryEntry DeleteFile(Stream file, CPMDirectoryEntry entry)
    {
        if (entry == null)
        {
            throw new ArgumentNullException("entry");
        }

        // Passing Stream.Null itself is rejected by reference, before any entry is changed.
        if (file == Stream.Null)
        {
            throw new ArgumentNullException("file");
        }

        // proc counts live entries visited and ends the walk once numfiles of them have been seen.
        int proc = 1, deex = 0, deleted = 0;

        do
        {
            if (Entries[deex].DIR_USER[0] != 0xe5)
            {
                if (entry.Name == Entries[deex].Name &&
                    entry.DIR_TYPE2 == Entries[deex].DIR_TYPE2)
                {
                    // Every entry with the same name and type is freed, so a multi-entry file is
                    // removed completely. Its allocation numbers are cleared in cpmbam.
                    Entries[deex].DIR_USER[0] = 0xe5;
                    deleted++;
                    for (int alloc = 0; alloc < 16; alloc++)
                    {
                        if (Entries[deex].DIR_ALLOCATION[alloc] > 0)
                        {
                            cpmbam[Entries[deex].DIR_ALLOCATION[alloc]] = 0;
                        }
                    }
                }
                proc++;
            }
            deex += 1;
        } while (proc < numfiles + 1);
        // numfiles must drop before saving, so later walks stop at the right live-entry count.
        numfiles -= deleted;

        // The whole image, with the first 64 entries re-serialised, is written to the given
        // stream.
        SaveFile(file);
        return entry;
    }

    /// <summary>
    /// Find - Finds a file in the CPM Image and returns the CPMDirectoryEntry
    /// of the found item.  Returns NULL if no file is found.
    /// </summary>
    /// <param name="filename"></param>
    /// <param name="filetype"></param>
    /// <returns></returns>
    public CPMDirectoryEntry Find(string filename, string filetype)
    {
        // Matching trims padding from the stored name and type and then compares them exactly,
        // with case counting.
        return Entries.FirstOrDefault(x => x != null && x.Name != null && x.Name.Trim() == filename && x.Type.Trim() == filetype);
    }

    // BlockCopy - Copy blocks from one spot to another
    public CPM BlockCopy(Stream file, int start, int number)
    {
        // The output holds number×1024 bytes: number whole blocks starting at start, each as its
        // low half then its high half.
        int dex = 0;
        int blkAddress;
        byte[] buffer = new byte[number * 1024];

        dex = 0;
        for (int cpmdex = start; cpmdex < start + number; cpmdex++)
        {
            // Unlike AddFile and DecodeDskFile, block numbers are used as they are, without the
            // +13 offset, e.g. start 13 and number 2 copy image blocks 13 and 14.
            Array.ConstrainedCopy(data, cpmdex * 1024, buffer, dex, 512);
            dex += 512;
            blkAddress = GetBlockAddr(cpmdex, 2);
            Array.ConstrainedCopy(data, blkAddress, buffer, dex, 512);
            dex += 512;
        }

        /* Write file */
        file.Write(buffer, 0, buffer.Length);
        file.Flush();
        return null;
    }
}
