using System;
using System.IO;

namespace ADAMIM
{
    /// <summary>
    /// Wraps a whole disk image of a fixed byte length.
    /// </summary>
    class FloppyHeader
    {
        public byte[] data;
        protected readonly uint length;
        
        private DirectoryHeader Header;
        
        public FloppyHeader(uint length)
        {
            data = new byte[length];
            this.length = length;
        }

        /// <summary>
        /// Load a disk image from a stream and read its directory header.
        /// </summary>
        /// <param name="file">Stream of the disk image.</param>
        /// <returns>Directory header of the image</returns>
        public DirectoryHeader LoadFile(Stream file)
        {
            // The stream length must match exactly. Reading starts at the stream's current
            // position, so it should be at 0.
            if(file.Length == length) {
                file.Read(data, 0, (int)length);
            }
            else {
                throw new Exception("File stream and disk image are not the same size.");
            }
            
            // Build the directory header
            byte[] blockData = new byte[26];
            // The directory header sits at byte 1024, the start of the second 1024-byte block.
            Array.ConstrainedCopy(data, 1024, blockData, 0, 26);
            return new DirectoryHeader(blockData);
        }
        
        public DirectoryHeader LoadAgain(Stream file, int index)
        {
            if(file.Length == length) {
                file.Read(data, 0, (int)length);
            }
            else {
                throw new Exception("File stream and disk image are not the same size.");
            }
            
            // Build the directory header
            byte[] blockData = new byte[26];
            // index is a byte offset into the image. index + 26 must not exceed length, or
            // ConstrainedCopy throws.
            Array.ConstrainedCopy(data, index, blockData, 0, 26);
            return new DirectoryHeader(blockData);
        }
    }
}
