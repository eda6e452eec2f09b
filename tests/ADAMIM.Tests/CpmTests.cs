/*
 * Builds CP/M disk images in memory, saves them and reopens them through CPM the way the main
 * window does. The tests then check the free count of a blank disk, extraction in whole 128-byte
 * records, deletion, name padding and raw block copies. WithFile writes the directory entries and
 * data blocks itself, so the loader is checked against a layout the test fixes.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using com.quamemex.adam.cpm;
using Xunit;

namespace ADAMIM.Tests
{
    public class CpmTests
    {
        /// <summary>
        /// 160 blocks of 1024 bytes; Open builds its CPM with the same length.
        /// </summary>
        const uint Length = 160 * 1024;

        // A new CP/M disk with one file laid out from CP/M block 2, its extents in entries 0, 1, ...
        static byte[] WithFile(string name, string type, byte[] content)
        {
            CPM_Disk disk = new CPM_Disk(Length, false);
            int blocks = (content.Length + 1023) / 1024;
            byte[] padded = content.Concat(new byte[blocks * 1024 - content.Length]).ToArray();
            // Each extent entry maps up to 16 blocks, 16384 bytes. For 20000 bytes, 20 blocks,
            // extent 0 holds file blocks 0 to 15 and extent 1 holds blocks 16 to 19.
            for (int extent = 0; extent * 16 < blocks; extent++)
            {
                byte[] entry = new byte[32];
                Encoding.ASCII.GetBytes(name.PadRight(8) + type).CopyTo(entry, 1);
                entry[12] = (byte)extent;
                // Byte 15 counts the 128-byte records in this extent, capped at 128: for 20000
                // bytes extent 0 gets 128 and extent 1 gets (3616 + 127) / 128 = 29.
                entry[15] = (byte)Math.Min(128, (content.Length - extent * 16384 + 127) / 128);
                for (int a = 0; a < 16 && extent * 16 + a < blocks; a++)
                {
                    // File block k is CP/M block k + 2, so a 20-block file ends at CP/M block 21.
                    entry[16 + a] = (byte)(2 + extent * 16 + a);
                }
                disk.Entries[extent] = new CPMDirectoryEntry(entry);
            }
            // CP/M block n is disk block n + 13, in two halves
            for (int b = 0; b < blocks; b++)
            {
                // File block 0 lands in disk block 15: its first half at the plain address, its
                // second half where CPM.GetBlockAddr puts half 2.
                Array.ConstrainedCopy(padded, b * 1024, disk.data, (b + 15) * 1024, 512);
                Array.ConstrainedCopy(padded, b * 1024 + 512, disk.data, CPM.GetBlockAddr(b + 15, 2), 512);
            }
            MemoryStream fs = new MemoryStream();
            disk.SaveFile(fs);
            return fs.ToArray();
        }

        // As MainWindow opens a CP/M disk
        static CPM Open(byte[] image)
        {
            // The first bytes of the image still hold the 0xE5 fill of a blank disk, since file
            // data starts well past them.
            Assert.Equal(new byte[] { 0xe5, 0xe5 }, image.Take(2));
            CPM cpm = new CPM(Length, 2);
            // The 13 and 64 match the block shift WithFile uses and the entry count CPM_Disk
            // creates.
            cpm.LoadFile(new MemoryStream(image), 13, 64);
            return cpm;
        }

        static byte[] Content(int length)
        {
            // Multiplying by 13 keeps neighbouring bytes distinct, so a misplaced half block fails
            // the comparison.
            return Enumerable.Range(0, length).Select(i => (byte)(i * 13 + 5)).ToArray();
        }

        [Fact]
        public void NewCpmDiskOpensEmpty()
        {
            MemoryStream fs = new MemoryStream();
            new CPM_Disk(Length, true).SaveFile(fs);

            CPM cpm = Open(fs.ToArray());

            Assert.Equal(0, cpm.numfiles);
            Assert.Equal(145, cpm.blockstotal - cpm.blocksused);
        }

        [Theory]
        [InlineData(3000)]
        [InlineData(16384)]
        [InlineData(32768)]
        [InlineData(20000)]
        public void CpmToPcGivesTheFileInWholeRecords(int length)
        {
            CPM cpm = Open(WithFile("GAME", "COM", Content(length)));
            CPMDirectoryEntry entry = cpm.Entries[0];

            MemoryStream stream = new MemoryStream();
            Assert.Same(entry, cpm.GetFile(entry.Name, entry.Type, stream));

            // 3000 bytes round up to 24 records, 3072 bytes; 16384 and 32768 fill whole extents;
            // 20000 ends in a second extent of 29 records.
            int records = (length + 127) / 128;
            // The tail of the last record is padding, so only the first length bytes are compared
            // with the content.
            Assert.Equal(Content(length), stream.ToArray().Take(length));
            Assert.Equal(records * 128, stream.Length);
        }

        [Fact]
        public void CpmDeleteFreesTheEntriesAndBlocks()
        {
            CPM cpm = Open(WithFile("GAME", "COM", Content(20000)));
            // numfiles counts both extent entries of the one file, and cpmbam marks CP/M block 21,
            // the file's last block.
            Assert.Equal(2, cpm.numfiles);
            Assert.Equal(1, cpm.cpmbam[21]);

            MemoryStream fs = new MemoryStream();
            // DeleteFile frees the extents and blocks in memory and also writes the image to fs,
            // which the reopen below checks.
            cpm.DeleteFile(fs, cpm.Entries[0]);
            Assert.Equal(0, cpm.cpmbam[21]);
            // The count of live entries that later scans rest on
            Assert.Equal(0, cpm.numfiles);

            cpm = Open(fs.ToArray());
            Assert.Equal(0, cpm.numfiles);
        }

        [Fact]
        public void PcToCpmNameWithoutTypeIsSpacePadded()
        {
            CPMDirectoryEntry entry = new CPMDirectoryEntry(new byte[32]).Rename("readme");

            // Rename upper-cases the name and pads it to eight characters.
            Assert.Equal("README  ", Encoding.ASCII.GetString(entry.DIR_NAME));
        }

        [Fact]
        public void CpmToPcOfAnEmptyFileGivesNoBytes()
        {
            // The entry that AddFile makes for a zero-length PC file
            CPM_Disk disk = new CPM_Disk(Length, true);
            // Only the name is set, so the record count and every block byte stay zero.
            byte[] bytes = new byte[32];
            Encoding.ASCII.GetBytes("EMPTY   TXT").CopyTo(bytes, 1);
            disk.Entries[0] = new CPMDirectoryEntry(bytes);
            MemoryStream fs = new MemoryStream();
            disk.SaveFile(fs);
            CPM cpm = Open(fs.ToArray());

            MemoryStream stream = new MemoryStream();
            // With zero records and no blocks, GetFile writes nothing and still returns the entry
            // it found.
            Assert.Same(cpm.Entries[0], cpm.GetFile("EMPTY", "TXT", stream));
            Assert.Equal(0, stream.Length);
        }

        [Fact]
        public void CpmBlockCopyGivesPlainBlocks()
        {
            CPM cpm = Open(WithFile("GAME", "COM", Content(3072)));

            MemoryStream stream = new MemoryStream();
            // Disk block 16 is CP/M block 3, the file's second block, so two blocks from it give
            // content bytes 1024 to 3071.
            cpm.BlockCopy(stream, 16, 2);

            Assert.Equal(Content(3072).Skip(1024), stream.ToArray());
        }
    }
}
