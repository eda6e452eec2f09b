/*
 * Holds one 26-byte ADAM directory record as separate byte fields and converts it both ways. The
 * value constructors pack typed arguments into the fields, the byte-array constructor splits a raw
 * record, and ToArray writes the same layout back. Rename stores a space-padded name with a 0x03
 * marker, while Name, FullName, Date and ToString decode the stored bytes for display. The
 * creation date is kept as three packed two-digit decimal bytes: year since 2000, month and day.
 */
using System;
using System.Linq;

namespace ADAMIM
{

    /// <summary>
    /// ADAM Disk directory entry.
    /// </summary>
    public class DirectoryEntry
    {
        /// <summary>
        /// After Rename these 12 bytes always contain at least one 0x03, which Name cuts at.
        /// </summary>
        public byte[] DIR_NAME { get; } = new byte[12];
        public DirectoryAttributes DIR_ATTRIBUTES { get; set; } = DirectoryAttributes.NotAFile;
        /// <summary>
        /// Multi-byte numbers keep BitConverter's host byte order, low byte first on little-endian
        /// machines, and ToString reads them back with BitConverter the same way.
        /// </summary>
        public byte[] DIR_START_BLOCK { get; } = new byte[4];
        public byte[] DIR_MAX_LENGTH { get; } = new byte[2];
        public byte[] DIR_USED_LENGTH { get; } = new byte[2];
        public byte[] DIR_LAST_COUNT { get; } = new byte[2];
        /// <summary>
        /// Each byte holds a tens digit in its high nibble and a units digit in its low nibble.
        /// </summary>
        public byte[] CREATION_DATE { get; } = new byte[3];

        public DirectoryEntry(string name, DirectoryAttributes attributes, uint startBlock, ushort maxLength, ushort usedLength, ushort lastCount, DateTime creationDate)
        {
            Rename(name);

            DIR_ATTRIBUTES = attributes;

            DIR_START_BLOCK[0] = BitConverter.GetBytes(startBlock)[0];
            DIR_START_BLOCK[1] = BitConverter.GetBytes(startBlock)[1];
            DIR_START_BLOCK[2] = BitConverter.GetBytes(startBlock)[2];
            DIR_START_BLOCK[3] = BitConverter.GetBytes(startBlock)[3];

            DIR_MAX_LENGTH[0] = BitConverter.GetBytes(maxLength)[0];
            DIR_MAX_LENGTH[1] = BitConverter.GetBytes(maxLength)[1];

            DIR_USED_LENGTH[0] = BitConverter.GetBytes(usedLength)[0];
            DIR_USED_LENGTH[1] = BitConverter.GetBytes(usedLength)[1];

            DIR_LAST_COUNT[0] = BitConverter.GetBytes(lastCount)[0];
            DIR_LAST_COUNT[1] = BitConverter.GetBytes(lastCount)[1];

            // For 2023-07-04 the year gives (23/10)<<4 = 0x20 OR 3 = 0x23, then month 0x07 and day
            // 0x04.
            int year = (creationDate.Year - 2000) / 10 << 4;
            int remainder = (creationDate.Year - 2000) % 10;
            byte yr = (byte)(year | remainder);

            int month = creationDate.Month / 10 << 4;
            remainder = creationDate.Month % 10;
            byte mo = (byte)(month | remainder);

            int day = creationDate.Day / 10 << 4;
            remainder = creationDate.Day % 10;
            byte da = (byte)(day | remainder);

            CREATION_DATE[0] = yr;
            CREATION_DATE[1] = mo;
            CREATION_DATE[2] = da;
        }

        /// <summary>
        /// Leaves the date as three zero bytes, which Date reports as DateTime.MinValue because
        /// month 0 is rejected.
        /// </summary>
        public DirectoryEntry(string name, DirectoryAttributes attributes, uint startBlock, ushort maxLength, ushort usedLength, ushort lastCount)
        {
            Rename(name);

            DIR_ATTRIBUTES = attributes;

            DIR_START_BLOCK[0] = BitConverter.GetBytes(startBlock)[0];
            DIR_START_BLOCK[1] = BitConverter.GetBytes(startBlock)[1];
            DIR_START_BLOCK[2] = BitConverter.GetBytes(startBlock)[2];
            DIR_START_BLOCK[3] = BitConverter.GetBytes(startBlock)[3];

            DIR_MAX_LENGTH[0] = BitConverter.GetBytes(maxLength)[0];
            DIR_MAX_LENGTH[1] = BitConverter.GetBytes(maxLength)[1];

            DIR_USED_LENGTH[0] = BitConverter.GetBytes(usedLength)[0];
            DIR_USED_LENGTH[1] = BitConverter.GetBytes(usedLength)[1];

            DIR_LAST_COUNT[0] = BitConverter.GetBytes(lastCount)[0];
            DIR_LAST_COUNT[1] = BitConverter.GetBytes(lastCount)[1];

            CREATION_DATE[0] = 0;
            CREATION_DATE[1] = 0;
            CREATION_DATE[2] = 0;
        }

        /// <summary>
        /// Load the DirectoryEntry from <paramref name="bytes"/>.
        /// </summary>
        public DirectoryEntry(byte[] bytes)
        {
            // Fields are read as 12 name, 1 attribute, 4 start block, 2 max length, 2 used length,
            // 2 last count and 3 date bytes, exactly 26, so any other length is refused.
            if(bytes.Length != 26) throw new ArgumentException("Invalid directory entry data block.");

            int i = 0;
            for(int count = 0; count < 12; count++) {
                DIR_NAME[count] = bytes[i++];
            }
            DIR_ATTRIBUTES = (DirectoryAttributes)bytes[i++];
            for(int count = 0; count < 4; count++) {
                DIR_START_BLOCK[count] = bytes[i++];
            }
            for(int count = 0; count < 2; count++) {
                DIR_MAX_LENGTH[count] = bytes[i++];
            }
            for(int count = 0; count < 2; count++) {
                DIR_USED_LENGTH[count] = bytes[i++];
            }
            for(int count = 0; count < 2; count++) {
                DIR_LAST_COUNT[count] = bytes[i++];
            }
            for(int count = 0; count < 3; count++) {
                CREATION_DATE[count] = bytes[i++];
            }
        }

        public DirectoryEntry Rename(string newName){
            // Names longer than 11 characters, ignoring trailing 0x03, keep their first 10
            // characters plus their last, so "ABCDEFGHIJKL" becomes "ABCDEFGHIJL"; if the long
            // name already ends in 0x03, that marker is the kept last character.
            if (newName.TrimEnd('\x03').Length > 11)
            {
                // Save the @ sign
                newName = newName.Substring(0,10) + newName.Substring(newName.Length -1);
            }
            // An 11-character name plus this marker fills all 12 bytes.
            if (!newName.EndsWith('\x03'))
            {   
                newName = newName + "\x03";
            }

            // Clearing to spaces first removes any longer previous name.
            for (int i = 0; i < 12; i++){
                DIR_NAME[i] = 0x20; // Spaces
            }

            int index = 0;
            // Each char is narrowed to its low byte, and characters past the twelfth are dropped.
            foreach (byte b in newName.ToCharArray().Select((x) => (byte)x))
            {
                if (index < 12) DIR_NAME[index++] = b;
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
                // Trim strips the space padding, then everything from the first 0x03 on is
                // dropped, so "HELLO\x03" plus six spaces yields "HELLO".
                string name = new string(DIR_NAME.Select(x => (char)x).ToArray()).Trim();
                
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
        
        public string FullName
        {
            get
            {
                // Unlike Name, keeps the 0x03 marker and anything after it.
                return new string(DIR_NAME.Select(x => (char)x).ToArray()).Trim();
            }
        }

        /// <summary>
        /// Returns directory entry data as a byte array.
        /// </summary>
        public byte[] ToArray()
        {
            // Uses the same order and sizes as the byte-array constructor, so a record read and
            // written back keeps its bytes.
            int i = 0;
            byte[] array = new byte[26];
            for(int count = 0; count < 12; count++) {
                array[i++] = DIR_NAME[count];
            }
            array[i++] = (byte)DIR_ATTRIBUTES;
            for(int count = 0; count < 4; count++) {
                array[i++] = DIR_START_BLOCK[count];
            }
            for(int count = 0; count < 2; count++) {
                array[i++] = DIR_MAX_LENGTH[count];
            }
            for(int count = 0; count < 2; count++) {
                array[i++] = DIR_USED_LENGTH[count];
            }
            for(int count = 0; count < 2; count++) {
                array[i++] = DIR_LAST_COUNT[count];
            }
            for(int count = 0; count < 3; count++) {
                array[i++] = CREATION_DATE[count];
            }
            return array;
        }

        public DateTime Date
        {
            get
            {
                try {
                    // Decodes each nibble pair and adds 2000 to the year; 0x23, 0x07, 0x04 gives
                    // 2023-07-04.
                    return new DateTime(2000 + (CREATION_DATE[0] >> 4) * 10 + (CREATION_DATE[0] & 0xF), (CREATION_DATE[1] >> 4) * 10 + (CREATION_DATE[1] & 0xF), (CREATION_DATE[2] >> 4) * 10 + (CREATION_DATE[2] & 0xF));
                }
                catch(Exception) {

                }
                // Reached when the digits do not form a valid date, such as the all-zero date,
                // since the DateTime constructor throws on them.
                return DateTime.MinValue;

            }
        }

        public override string ToString()
        {
            // Decodes the same digits as Date but keeps the two-digit year, so 0x23 prints as 23.
            int year_ten = CREATION_DATE[0] >> 4;
            int year_one = CREATION_DATE[0] & 0xF;
            byte yearValue = (byte)((year_ten * 10) + (year_one));
            int month_ten = CREATION_DATE[1] >> 4;
            int month_one = CREATION_DATE[1] & 0xF;
            byte monthValue = (byte)((month_ten * 10) + (month_one));
            int day_ten = CREATION_DATE[2] >> 4;
            int day_one = CREATION_DATE[2] & 0xF;
            byte dayValue = (byte)((day_ten * 10) + (day_one));

            // Unprotected entries with an empty Name print <UNNAMED> in place of the name columns;
            // in every layout the FileDeleted flag adds "!".
            if((DIR_ATTRIBUTES & DirectoryAttributes.PermanentlyProtected) != DirectoryAttributes.PermanentlyProtected) {
                if(!string.IsNullOrEmpty(Name)) {
                    // Start block 5, used length 2 and Name "HELLOA" print "00005 00002 A HELLO",
                    // padded to 11, then the deletion mark and yy/mm/dd.
                    return string.Format("{0:00000} {1:00000} {2} {3,-11} {4}  {5:00}/{6:00}/{7:00}", BitConverter.ToInt32(DIR_START_BLOCK, 0), BitConverter.ToUInt16(DIR_USED_LENGTH, 0), Name.Substring(Name.Length - 1), Name.Substring(0, Name.Length - 1), (DIR_ATTRIBUTES & DirectoryAttributes.FileDeleted) == DirectoryAttributes.FileDeleted ? "!" : " ", yearValue, monthValue, dayValue);
                }
                return string.Format("{0:00000} {1:00000}   <UNNAMED>    {2}  {3:00}/{4:00}/{5:00}", BitConverter.ToInt32(DIR_START_BLOCK, 0), BitConverter.ToUInt16(DIR_USED_LENGTH, 0), (DIR_ATTRIBUTES & DirectoryAttributes.FileDeleted) == DirectoryAttributes.FileDeleted ? "!" : " ", yearValue, monthValue, dayValue);
            }
            return string.Format("{0:00000} {1:00000} {2} {3,-11} {4}  {5:00}/{6:00}/{7:00}", BitConverter.ToInt32(DIR_START_BLOCK, 0), BitConverter.ToUInt16(DIR_USED_LENGTH, 0), Name.Substring(Name.Length - 1), Name.Substring(0, Name.Length - 1), (DIR_ATTRIBUTES & DirectoryAttributes.FileDeleted) == DirectoryAttributes.FileDeleted ? "!" : " ", yearValue, monthValue, dayValue);
        }
    }
}
