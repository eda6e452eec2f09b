/*
 * Holds the 26-byte volume header of an ADAM directory: a space-padded volume name, directory
 * size, a four-byte check pattern, the volume size in blocks, two reserved bytes and a packed
 * date. It is built either from a name and block count for a new volume or from raw bytes of an
 * image, and ToArray writes the same layout back.
 */
using System;
using System.Linq;

namespace ADAMIM
{
    public class DirectoryHeader
    {
        public byte[] VOL_NAME { get; set; } = new byte[12];
        /// <summary>
        /// Stays 1 for headers built from a name; the byte-array constructor overwrites it.
        /// </summary>
        public byte DIR_SIZE { get; set; } = 1;
        public byte[] DIR_CHECK { get; } = new byte[4];
        public byte[] VOL_SIZE { get; } = new byte[4];
        public byte[] RESERVED { get; } = new byte[2];
        public byte[] CREATION_DATE { get; set; } = new byte[3];

        /// <summary>
        /// New headers get the fixed check bytes 55 AA 00 FF, a zero date and the block count in
        /// BitConverter's host byte order.
        /// </summary>
        public DirectoryHeader(string name, int blocks)
        {
            Rename(name);
            VOL_SIZE[0] = BitConverter.GetBytes(blocks)[0];
            VOL_SIZE[1] = BitConverter.GetBytes(blocks)[1];
            VOL_SIZE[2] = BitConverter.GetBytes(blocks)[2];
            VOL_SIZE[3] = BitConverter.GetBytes(blocks)[3];
            
            DIR_CHECK[0] = 0x55;
            DIR_CHECK[1] = 0xAA;
            DIR_CHECK[2] = 0x00;
            DIR_CHECK[3] = 0xFF;
            
            CREATION_DATE[0] = 0x00;
            CREATION_DATE[1] = 0x00;
            CREATION_DATE[2] = 0x00;
        }
        
        public DirectoryHeader(byte[] bytes)
        {
            // Fields are 12 name, 1 size, 4 check, 4 volume size, 2 reserved and 3 date bytes, 26
            // in all.
            if(bytes.Length != 26) throw new ArgumentException("Invalid directory header data block.");

            int i = 0;
            for(int count = 0; count < 12; count++) {
                VOL_NAME[count] = bytes[i++];
            }
            DIR_SIZE = bytes[i++];
            for(int count = 0; count < 4; count++) {
                DIR_CHECK[count] = bytes[i++];
            }
            for(int count = 0; count < 4; count++) {
                VOL_SIZE[count] = bytes[i++];
            }
            for(int count = 0; count < 2; count++) {
                RESERVED[count] = bytes[i++];
            }
            for(int count = 0; count < 3; count++) {
                CREATION_DATE[count] = bytes[i++];
            }
        }
        
        /// <summary>
        /// Unlike DirectoryEntry.Rename, adds no 0x03 marker and throws on names over 12 characters
        /// instead of shortening them; each char is narrowed to its low byte over the space
        /// padding.
        /// </summary>
        public DirectoryHeader Rename(string newName)
        {
            // Throw an exception
            if(newName.Length > 12) {
                throw new ArgumentException("Name must be twelve characters or less.");
            }
            
            Array.Fill(VOL_NAME, (byte)0x20); // Spaces
            int i = 0;
            foreach(byte b in newName.ToCharArray().Select(x => (byte)x)) {
                VOL_NAME[i++] = b;
            }
            
            return this;
        }

        /// <summary>
        /// Trims spaces and cuts the name at 0x03.
        /// </summary>
        public string Name
        {
            get
            {
                // Same decoding as DirectoryEntry.Name: trim padding, then cut at the first 0x03.
                string name = new string(VOL_NAME.Select(x => (char)x).ToArray()).Trim();
                
                // ADAM writes 0x03 followed by 94 93 2C but the 0x03 is at the end
                for(int i = 0; i < name.Length; i++) {
                    if(name.ToCharArray()[i] == 0x03) {
                        name = name.Substring(0, i);
                        break;
                    }
                }
                
                return name;
            }
        }

        /// <summary>
        /// Returns directory file as a byte array.
        /// </summary>
        public byte[] ToArray()
        {
            // Mirrors the byte-array constructor's field order, so a header read and written back
            // keeps its bytes.
            byte[] array = new byte[26];
            int i = 0;
            for(int count = 0; count < 12; count++) {
                array[i++] = VOL_NAME[count];
            }
            array[i++] = DIR_SIZE;
            for(int count = 0; count < 4; count++) {
                array[i++] = DIR_CHECK[count];
            }
            for(int count = 0; count < 4; count++) {
                array[i++] = VOL_SIZE[count];
            }
            for(int count = 0; count < 2; count++) {
                array[i++] = RESERVED[count];
            }
            for(int count = 0; count < 3; count++) {
                array[i++] = CREATION_DATE[count];
            }
            return array;
        }
    }
}
