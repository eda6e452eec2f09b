/*
 * Builds EOS images with the calls the new-image dialog and main window use, saves them to memory
 * and reopens them, so each check sees what the saved bytes hold. The helpers create, open by
 * type, save, list the user entries up to BLOCKS LEFT and fill a disk with generated files. The
 * tests copy files between PC and ADAM both ways, locate and edit one partition of a joined IDE
 * image, and delete and crunch. They also check renaming, volume edits and raw block copies.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using com.quamemex.adam;
using Xunit;

namespace ADAMIM.Tests
{
    public class FloppyDiskTests
    {
        /// <summary>
        /// Type codes passed to FloppyDisk: 1 is plain 1024-byte blocks, 2 is the split DSK layout
        /// that CPM.GetBlockAddr maps, and 3 counts blocks from a partition's directory offset.
        /// </summary>
        const int DDP = 1;
        const int DSK = 2;
        const int IMG = 3;

        // As NewImageDialog makes and saves a new image
        static byte[] NewImage(uint blocks, uint dirsize, string volname)
        {
            // The constructor puts BOOT at block 0, the directory after it, and BLOCKS LEFT from
            // block 1 + dirsize.
            FloppyDisk f = new FloppyDisk(blocks * 1024, dirsize);
            // The trailing char 3 ends the name; Header.Name gives it back without that byte.
            f.Directory.Header = new DirectoryHeader(volname + (char)3, (int)blocks);
            // The high bit is set here, and Open masks it off with 0x7f to get dirsize back.
            f.Directory.Header.DIR_SIZE = (byte)(dirsize | 0x80);
            MemoryStream fs = new MemoryStream();
            // Saved with the plain layout at offset 1024; the DSK tests still find this directory
            // when they open the image as type 2.
            f.SaveFile(fs, dirsize, 1, null, 0);
            return fs.ToArray();
        }

        // As MainWindow opens a DSK or DDP image, or partition 0 of an IMG
        static FloppyDisk Open(byte[] image, int type)
        {
            // A bare FloppyHeader reads just the directory header, which gives dirsize before the
            // FloppyDisk is built.
            DirectoryHeader header = new FloppyHeader((uint)image.Length).LoadFile(new MemoryStream(image));
            Assert.Equal(new byte[] { 0x55, 0xaa, 0x00, 0xff }, header.DIR_CHECK);
            FloppyDisk floppy = new FloppyDisk((uint)image.Length, (uint)(header.DIR_SIZE & 0x7f));
            if (type == DSK)
                floppy.LoadFile(new MemoryStream(image));
            else
                floppy.LoadDDPFile(new MemoryStream(image));
            return floppy;
        }

        static byte[] Save(FloppyDisk floppy, int type)
        {
            MemoryStream fs = new MemoryStream();
            // The one-entry partition table is read only for type 3, where partition 0's header
            // sits at 1024.
            floppy.SaveFile(fs, floppy.dirsize, type, new int[] { 1024 }, 0);
            return fs.ToArray();
        }

        static byte[] Content(int length, int seed)
        {
            return Enumerable.Range(0, length).Select(i => (byte)(i * 7 + seed)).ToArray();
        }

        // The files that MainWindow lists, up to BLOCKS LEFT
        static DirectoryEntry[] Listed(FloppyDisk floppy)
        {
            // Entries 1 and 2 are BOOT and DIRECTORY, so user files start at index 3 and end
            // before the NotAFile entry.
            return floppy.Directory.Entries.Skip(3).TakeWhile(x => (x.DIR_ATTRIBUTES & DirectoryAttributes.NotAFile) != DirectoryAttributes.NotAFile).ToArray();
        }

        static uint BlocksLeft(FloppyDisk floppy)
        {
            DirectoryEntry left = floppy.Directory.Find("BLOCKS LEFT");
            // Free blocks run from BLOCKS LEFT's start to the volume end; a new 160-block disk
            // with dirsize 1 starts it at 2, leaving 158.
            return floppy.TotalBlocks - BitConverter.ToUInt32(left.DIR_START_BLOCK, 0);
        }

        static FloppyDisk WithFiles(int type, params int[] lengths)
        {
            // DSK images get 160 blocks and the others 256, each with a one-block directory.
            FloppyDisk floppy = Open(NewImage(type == DSK ? 160u : 256u, 1, "GAMES"), type);
            for (int i = 0; i < lengths.Length; i++)
            {
                // Each file gets its own seed and a name ending in char 3; reads use the name
                // without that byte.
                floppy.AddFile(new MemoryStream(Content(lengths[i], i)), "FILE" + i + "A\u0003", DirectoryAttributes.UserFile, type);
            }
            // Reopening after the save makes each test see the stored directory, not the one in
            // memory.
            return Open(Save(floppy, type), type);
        }

        [Theory]
        [InlineData(160u)]
        [InlineData(720u)]
        public void NewImageOpensAsEmptyEosDisk(uint blocks)
        {
            FloppyDisk floppy = Open(NewImage(blocks, 1, "GAMES"), DSK);

            Assert.Equal("BOOT", floppy.Directory.Entries[1].Name);
            Assert.Equal("GAMES", floppy.Directory.Header.Name);
            Assert.Equal((int)blocks, BitConverter.ToInt32(floppy.Directory.Header.VOL_SIZE, 0));
            Assert.Empty(Listed(floppy));
            Assert.Equal(blocks - 2, BlocksLeft(floppy));
        }

        [Fact]
        public void PcToDskAndBackWithCopyKAndStripK()
        {
            byte[] content = Content(1500, 0);
            FloppyDisk floppy = WithFiles(DSK, 1500);
            byte[] image = Save(floppy, DSK);

            DirectoryEntry entry = Assert.Single(Listed(floppy));
            Assert.Equal("FILE0A", entry.Name);
            Assert.Equal(DateTime.Today, entry.Date);
            // 1500 bytes take 2 blocks from block 2, which moves BLOCKS LEFT to 4: 160 - 4 = 156.
            Assert.Equal(156u, BlocksLeft(floppy));

            MemoryStream copyk = new MemoryStream();
            Assert.Same(entry, floppy.GetDskFile("FILE0A", copyk, true));
            // copyk keeps whole blocks: 2 blocks, 2048 bytes.
            Assert.Equal(2048, copyk.Length);
            MemoryStream stripk = new MemoryStream();
            floppy.GetDskFile("FILE0A", stripk, false);
            // Stripping cuts the last block to DIR_LAST_COUNT, 1500 - 1024 = 476 bytes, which
            // gives back exactly 1500.
            Assert.Equal(content, stripk.ToArray());

            // Block 2's second half lies where the CP/M mapping puts it
            Assert.Equal(content.Skip(512).Take(512), image.Skip(CPM.GetBlockAddr(2, 2)).Take(512));
        }

        [Fact]
        public void PcToDdpAndBack()
        {
            byte[] content = Content(3000, 0);
            FloppyDisk floppy = WithFiles(DDP, 3000);

            MemoryStream stream = new MemoryStream();
            floppy.GetFile("FILE0A", stream, false);
            Assert.Equal(content, stream.ToArray());
            // DDP blocks are plain, so the file starting at block 2 begins at byte 2048 of the
            // image.
            Assert.Equal(content, Save(floppy, DDP).Skip(2 * 1024).Take(3000));
        }

        [Fact]
        public void ImgPartitionsAreFoundOpenedAndKeptApart()
        {
            byte[] partition0 = NewImage(100, 8, "P0");
            byte[] partition1 = NewImage(100, 8, "P1");
            byte[] image = partition0.Concat(partition1).ToArray();

            // 0x88 is 8 | 0x80, the DIR_SIZE that NewImage stores for dirsize 8, followed by the
            // DIR_CHECK bytes that Open asserts; each match lies 12 bytes into a header at 1024
            // within its partition.
            int[] partitions = ByteArrayRocks.Locate(image, new byte[] { 0x88, 0x55, 0xaa, 0x00, 0xff });
            Assert.Equal(new[] { 1024 + 12, 100 * 1024 + 1024 + 12 }, partitions);

            // As GetIMGFile opens the second partition
            int[] partitiontable = { 1024, partitions[1] - 12 };
            // Subtracting 12 turns a match back into its directory header offset, 103424 for
            // partition 1; LoadAgain reads the header there.
            DirectoryHeader header = new FloppyHeader((uint)image.Length).LoadAgain(new MemoryStream(image), partitiontable[1]);
            Assert.Equal("P1", header.Name);
            FloppyDisk floppy = new FloppyDisk((uint)image.Length, (uint)(header.DIR_SIZE & 0x7f));
            // Type 3 puts block b at offset - 1024 + b * 1024, so block 0 of partition 1 is byte
            // 102400.
            floppy.LoadIMGFile(new MemoryStream(image), partitiontable[1]);
            Assert.Equal("BOOT", floppy.Directory.Entries[1].Name);

            byte[] content = Content(2500, 3);
            // 2500 bytes take 3 blocks inside partition 1.
            floppy.AddFile(new MemoryStream(content), "DATAA\u0003", DirectoryAttributes.UserFile, IMG);
            MemoryStream fs = new MemoryStream();
            // For type 3, SaveFile writes the directory at partitiontable[1] and leaves partition
            // 0's directory as it was.
            floppy.SaveFile(fs, floppy.dirsize, IMG, partitiontable, 1);
            image = fs.ToArray();

            floppy = new FloppyDisk((uint)image.Length, 8);
            floppy.LoadIMGFile(new MemoryStream(image), partitiontable[1]);
            MemoryStream stream = new MemoryStream();
            floppy.GetIMGPCFile("DATAA", stream, partitiontable[1]);
            // GetIMGPCFile passes no strip, so whole blocks come back: 3072 bytes.
            Assert.Equal(3072, stream.Length);
            Assert.Equal(content, stream.ToArray().Take(2500));
            // GetAdamIMGFile strips to DIR_LAST_COUNT, which gives exactly 2500 bytes.
            Assert.Equal(content, floppy.GetAdamIMGFile("DATAA", partitiontable[1]));
            // Partition 0, opened at 1024, still lists nothing, so the write stayed in partition
            // 1.
            Assert.Empty(Listed(Open(image, DDP)));
        }

        [Fact]
        public void AdamToAdamFromDskToDdpKeepsLengths()
        {
            FloppyDisk source = WithFiles(DSK, 5000);
            FloppyDisk target = WithFiles(DDP);
            DirectoryEntry item = Listed(source)[0];

            // The stripped 5000 bytes become 5 blocks again, last count 5000 - 4096 = 904, which
            // matches the source entry; char 3 is added back to the name.
            target.AddNewFile(source.GetAdamDskFile(item.Name), item.Name + '\u0003', item.DIR_ATTRIBUTES, DDP, 1024);
            target = Open(Save(target, DDP), DDP);

            DirectoryEntry copy = Assert.Single(Listed(target));
            Assert.Equal(item.DIR_USED_LENGTH, copy.DIR_USED_LENGTH);
            Assert.Equal(item.DIR_LAST_COUNT, copy.DIR_LAST_COUNT);
            Assert.Equal(Content(5000, 0), target.GetAdamFile(item.Name));
        }

        [Fact]
        public void DeleteThenCrunchMovesLaterFilesDown()
        {
            // The files take blocks 2-3, 4-6 and 7, which leaves BLOCKS LEFT at 8.
            FloppyDisk floppy = WithFiles(DSK, 2000, 3000, 1000);
            DirectoryEntry deleted = Listed(floppy)[1];
            uint freedstart = BitConverter.ToUInt32(deleted.DIR_START_BLOCK, 0);

            MemoryStream fs = new MemoryStream();
            // DeleteFile sets FileDeleted and saves; partitiontable can be null because SaveFile
            // reads it only for type 3.
            floppy.DeleteFile(fs, deleted, floppy.dirsize, DSK, null, 0);
            floppy = Open(fs.ToArray(), DSK);
            Assert.Equal(DirectoryAttributes.FileDeleted, Listed(floppy)[1].DIR_ATTRIBUTES & DirectoryAttributes.FileDeleted);
            // The deleted entry stays in the list until Crunch runs.
            Assert.Equal(3, Listed(floppy).Length);

            // Crunch frees 3 blocks: FILE2A moves from block 7 to 4, and BLOCKS LEFT moves from 8
            // to 5.
            floppy = Open(Save(floppy.Crunch("GAMES.dsk", DSK, 1024), DSK), DSK);

            Assert.Equal(new[] { "FILE0A", "FILE2A" }, Listed(floppy).Select(x => x.Name));
            // The moved file now starts where the deleted one did.
            Assert.Equal(freedstart, BitConverter.ToUInt32(Listed(floppy)[1].DIR_START_BLOCK, 0));
            Assert.Equal(Content(1000, 2), floppy.GetAdamDskFile("FILE2A"));
            Assert.Equal(Content(2000, 0), floppy.GetAdamDskFile("FILE0A"));
            // 160 total minus BLOCKS LEFT's new start of 5 leaves 155.
            Assert.Equal(160u - 2 - 2 - 1, BlocksLeft(floppy));
        }

        [Fact]
        public void RenameAndAttributesAreSaved()
        {
            FloppyDisk floppy = WithFiles(DDP, 100);

            // As btnRENAME_Click and btnATTRIBUTES_Click edit the entry
            DirectoryEntry entry = floppy.Directory.Entries.FirstOrDefault(x => x != null && x.Name == "FILE0A");
            entry.Rename("NEWNAME1234h");
            entry.DIR_ATTRIBUTES = DirectoryAttributes.UserFile | DirectoryAttributes.WriteProtected;
            entry.CREATION_DATE[0] = 0x99;
            // The entry is the object held in the directory, so the edits are already there;
            // ChangeAttributes finds it by its new name and stores it back.
            floppy.ChangeAttributes(entry);
            floppy = Open(Save(floppy, DDP), DDP);

            DirectoryEntry saved = Assert.Single(Listed(floppy));
            // The twelve-character name keeps its first ten characters and its last one, with char
            // 3 in byte 11.
            Assert.Equal("NEWNAME123h", saved.Name);
            Assert.Equal(0x03, saved.DIR_NAME[11]);
            Assert.Equal(DirectoryAttributes.UserFile | DirectoryAttributes.WriteProtected, saved.DIR_ATTRIBUTES);
            Assert.Equal(0x99, saved.CREATION_DATE[0]);
            Assert.Equal(Content(100, 0), floppy.GetAdamFile("NEWNAME123h"));
        }

        [Fact]
        public void VolumeNameSizeAndDateAreSaved()
        {
            FloppyDisk floppy = Open(NewImage(160, 1, "GAMES"), DSK);

            // As btnVOLUMEEDIT_Click writes the new volume
            DirectoryHeader dh = floppy.Directory.Header;
            // Char 3 ends the name, so what is left of GAMES after it in VOL_NAME is not read.
            byte[] cpb = Encoding.ASCII.GetBytes("AB" + (char)3);
            for (int i = 0; i < cpb.Length; i++)
            {
                dh.VOL_NAME[i] = cpb[i];
            }
            // TotalBlocks reads VOL_SIZE, so the saved size shows up there after reopening.
            Array.ConstrainedCopy(BitConverter.GetBytes(150), 0, dh.VOL_SIZE, 0, 4);
            dh.CREATION_DATE[0] = 0x26;
            floppy = Open(Save(floppy, DSK), DSK);

            Assert.Equal("AB", floppy.Directory.Header.Name);
            Assert.Equal(150u, floppy.TotalBlocks);
            Assert.Equal(0x26, floppy.Directory.Header.CREATION_DATE[0]);

            // A shorter name leaves nothing of the old one
            Assert.Equal("A", floppy.Directory.Header.Rename("A").Name);
        }

        [Fact]
        public void BlockCopyFromDskGivesPlainBlocks()
        {
            FloppyDisk floppy = WithFiles(DSK, 4096);

            MemoryStream stream = new MemoryStream();
            // 4096 bytes are blocks 2 to 5; reading 2 blocks from block 3 in the DSK layout gives
            // content bytes 1024 to 3071 as plain bytes.
            byte[] bytes = floppy.BlockCopy(stream, DSK, 0, 3, 2, 0, 1024);

            Assert.Equal(Content(4096, 0).Skip(1024).Take(2048), bytes);
            Assert.Equal(bytes, stream.ToArray());
        }
    }
}
