/*
 * Shared definitions: flag bits for directory entry attributes and two static counters held in
 * Global.
 */
using System.Windows;

namespace ADAMIM
{
    /// <summary>
    /// Each attribute is one bit, so values combine with OR.
    /// </summary>
    [System.Flags]
    public enum DirectoryAttributes : byte
    {
        NotAFile = 0x01,
        ExecuteProtect = 0x02,
        FileDeleted = 0x04,
        SystemFile = 0x08,
        UserFile = 0x10,
        ReadProtected = 0x20,
        WriteProtected = 0x40,
        PermanentlyProtected = 0x80,
    };

    static class Global
    {
        public static int globalUsed;
        public static int globalLast;
    }
}
