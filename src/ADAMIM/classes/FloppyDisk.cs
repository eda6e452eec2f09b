using System;
using System.IO;
using ADAMIM;

namespace com.quamemex.adam
{
    /// <summary>
    /// EOS image: a DDP tape (type 1), a DSK disk (type 2) or a partition of an IDE image (type 3).
    /// </summary>
    class FloppyDisk : FloppyHeader
    {
        public uint dirsize;
        public DirectoryBlock Directory { get; set; }

        // Directory header of the partition loaded (1024 for DDP, DSK and partition 0)
        private int offset = 1024;

        /// <summary>
        /// Volume size in blocks.
        /// </summary>
        public uint TotalBlocks => BitConverter.ToUInt32(Directory.Header.VOL_SIZE, 0);

        /// <summary>
        /// Create a blank image holding BOOT, DIRECTORY and BLOCKS LEFT.
        /// </summary>
        public FloppyDisk(uint length, uint dirsize) : base(length)
        {
            this.dirsize = dirsize;
            Directory = new DirectoryBlock(new byte[dirsize * 1024], 39 * dirsize);
            Directory.Header = new DirectoryHeader("", (int)(length / 1024));
            Directory.Entries[1] = new DirectoryEntry("BOOT", DirectoryAttributes.SystemFile | DirectoryAttributes.PermanentlyProtected, 0, 1, 1, 1024);
            Directory.Entries[2] = new DirectoryEntry("DIRECTORY", DirectoryAttributes.SystemFile | DirectoryAttributes.PermanentlyProtected, 1, (ushort)dirsize, (ushort)dirsize, 1024);
            Directory.Entries[3] = new DirectoryEntry("BLOCKS LEFT", DirectoryAttributes.NotAFile, 1 + dirsize, (ushort)(length / 1024 - 1 - dirsize), 0, 0);
        }

        // DSK image
        public new void LoadFile(Stream file)
        {
            base.LoadFile(file);
            Directory = new DirectoryBlock(ReadBlocks(1, (int)dirsize, 2, offset), 39 * dirsize);
        }

        // DDP image, or partition 0 of an IDE image
        public void LoadDDPFile(Stream file)
        {
            base.LoadFile(file);
            Directory = new DirectoryBlock(ReadBlocks(1, (int)dirsize, 1, offset), 39 * dirsize);
        }

        // Partition of an IDE image whose directory header is at offset
        public void LoadIMGFile(Stream file, int offset)
        {
            LoadAgain(file, offset);
            this.offset = offset;
            Directory = new DirectoryBlock(ReadBlocks(1, (int)dirsize, 3, offset), 39 * dirsize);
        }

        public void SaveFile(Stream file, uint dirsize, int type, int[] partitiontable, int partition)
        {
            WriteBlocks(Directory.ToArray(dirsize), 1, type, type == 3 ? partitiontable[partition] : offset);
            file.Write(data, 0, data.Length);
            file.Flush();
        }

        // PC to ADAM
        public void AddFile(Stream source, string name, DirectoryAttributes attributes, int type)
        {
            MemoryStream bytes = new MemoryStream();
            using (source)
            {
                source.CopyTo(bytes);
            }
            AddNewFile(bytes.ToArray(), name, attributes, type, offset);
        }

        /// <summary>
        /// Write the bytes from BLOCKS LEFT's start block and put the file's entry in its place.
        /// </summary>
        public void AddNewFile(byte[] bytes, string name, DirectoryAttributes attributes, int type, int offset)
        {
            int index = Array.FindIndex(Directory.Entries, x => x != null && x.Name == "BLOCKS LEFT");
            DirectoryEntry left = Directory.Entries[index];
            uint start = BitConverter.ToUInt32(left.DIR_START_BLOCK, 0);
            ushort blocks = (ushort)((bytes.Length + 1023) / 1024);
            ushort lastcount = (ushort)(bytes.Length - Math.Max(blocks - 1, 0) * 1024);

            WriteBlocks(bytes, (int)start, type, offset);
            Directory.Entries[index] = new DirectoryEntry(name, attributes, start, blocks, blocks, lastcount, DateTime.Today);

            // BLOCKS LEFT moves to the next entry
            Array.ConstrainedCopy(BitConverter.GetBytes(start + blocks), 0, left.DIR_START_BLOCK, 0, 4);
            Array.ConstrainedCopy(BitConverter.GetBytes((ushort)(BitConverter.ToUInt16(left.DIR_MAX_LENGTH, 0) - blocks)), 0, left.DIR_MAX_LENGTH, 0, 2);
            Directory.Entries[index + 1] = left;
        }

        // ADAM to ADAM: used blocks, the last cut to DIR_LAST_COUNT
        public byte[] GetAdamFile(string name)
        {
            return ReadFile(Directory.Find(name), 1, offset, true);
        }

        public byte[] GetAdamIMGFile(string name, int offset)
        {
            return ReadFile(Directory.Find(name), 3, offset, true);
        }

        public byte[] GetAdamDskFile(string name)
        {
            return ReadFile(Directory.Find(name), 2, offset, true);
        }

        // ADAM to PC
        public void GetFile(string name, Stream file, bool copyk)
        {
            byte[] bytes = ReadFile(Directory.Find(name), 1, offset, !copyk);
            file.Write(bytes, 0, bytes.Length);
        }

        public DirectoryEntry GetDskFile(string name, Stream file, bool copyk)
        {
            DirectoryEntry entry = Directory.Find(name);
            byte[] bytes = ReadFile(entry, 2, offset, !copyk);
            file.Write(bytes, 0, bytes.Length);
            return entry;
        }

        public void GetIMGPCFile(string name, Stream file, int offset)
        {
            byte[] bytes = ReadFile(Directory.Find(name), 3, offset, false);
            file.Write(bytes, 0, bytes.Length);
        }

        public void DeleteFile(Stream file, DirectoryEntry entry, uint dirsize, int type, int[] partitiontable, int partition)
        {
            entry.DIR_ATTRIBUTES |= DirectoryAttributes.FileDeleted;
            SaveFile(file, dirsize, type, partitiontable, partition);
        }

        /// <summary>
        /// Remove the deleted files: later entries move up, later files move down into the freed blocks.
        /// </summary>
        public FloppyDisk Crunch(string filename, int type, int offset)
        {
            int target = 3;
            uint freed = 0;
            for (int i = 3; i < Directory.Entries.Length; i++)
            {
                DirectoryEntry entry = Directory.Entries[i];
                uint start = BitConverter.ToUInt32(entry.DIR_START_BLOCK, 0);
                ushort length = BitConverter.ToUInt16(entry.DIR_MAX_LENGTH, 0);
                bool closing = (entry.DIR_ATTRIBUTES & DirectoryAttributes.NotAFile) == DirectoryAttributes.NotAFile;

                // Cleared here, a kept entry is put back at target
                Directory.Entries[i] = new DirectoryEntry(new byte[26]);
                if (!closing && (entry.DIR_ATTRIBUTES & DirectoryAttributes.FileDeleted) == DirectoryAttributes.FileDeleted)
                {
                    freed += length;
                    continue;
                }
                if (freed > 0)
                {
                    if (closing)
                    {
                        Array.ConstrainedCopy(BitConverter.GetBytes((ushort)(length + freed)), 0, entry.DIR_MAX_LENGTH, 0, 2);
                    }
                    else
                    {
                        WriteBlocks(ReadBlocks((int)start, length, type, offset), (int)(start - freed), type, offset);
                    }
                    Array.ConstrainedCopy(BitConverter.GetBytes(start - freed), 0, entry.DIR_START_BLOCK, 0, 4);
                }
                Directory.Entries[target++] = entry;
                if (closing)
                {
                    break;
                }
            }
            return this;
        }

        // Put the edited entry in place of the entry of its name
        public void ChangeAttributes(DirectoryEntry entry)
        {
            Directory.Entries[Array.FindIndex(Directory.Entries, x => x != null && x.Name == entry.Name)] = entry;
        }

        /// <summary>
        /// Blocks from start as plain 1024-byte blocks, also written to file when it is not null.
        /// </summary>
        public byte[] BlockCopy(Stream file, int sourcetype, int targettype, int start, int number, int targetstart, int offset)
        {
            byte[] bytes = ReadBlocks(start, number, sourcetype, offset);
            if (file != null)
            {
                file.Write(bytes, 0, bytes.Length);
            }
            return bytes;
        }

        // Address of a DSK block's half: 1 first, 2 second
        public int GetBlockAddr(int block, int hilo)
        {
            return CPM.GetBlockAddr(block, hilo);
        }

        // Address of a block's half (0 or 1) in the type's layout
        private int Address(int block, int half, int type, int offset)
        {
            if (type == 2)
            {
                return GetBlockAddr(block, half + 1);
            }
            if (type == 3)
            {
                return offset - 1024 + block * 1024 + half * 512;
            }
            return block * 1024 + half * 512;
        }

        private byte[] ReadBlocks(int start, int number, int type, int offset)
        {
            byte[] buffer = new byte[number * 1024];
            for (int i = 0; i < number * 2; i++)
            {
                Array.ConstrainedCopy(data, Address(start + i / 2, i % 2, type, offset), buffer, i * 512, 512);
            }
            return buffer;
        }

        private void WriteBlocks(byte[] bytes, int start, int type, int offset)
        {
            for (int i = 0; i * 512 < bytes.Length; i++)
            {
                Array.ConstrainedCopy(bytes, i * 512, data, Address(start + i / 2, i % 2, type, offset), Math.Min(512, bytes.Length - i * 512));
            }
        }

        // The file's used blocks, the last cut to DIR_LAST_COUNT when strip is set (0 keeps it whole)
        private byte[] ReadFile(DirectoryEntry entry, int type, int offset, bool strip)
        {
            int used = BitConverter.ToUInt16(entry.DIR_USED_LENGTH, 0);
            int lastcount = BitConverter.ToUInt16(entry.DIR_LAST_COUNT, 0);
            byte[] bytes = ReadBlocks((int)BitConverter.ToUInt32(entry.DIR_START_BLOCK, 0), used, type, offset);
            if (strip && used > 0 && lastcount > 0 && lastcount < 1024)
            {
                Array.Resize(ref bytes, (used - 1) * 1024 + lastcount);
            }
            return bytes;
        }
    }
}
