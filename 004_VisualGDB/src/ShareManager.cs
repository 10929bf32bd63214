/*
 * Lists, creates and deletes network shares on the local machine, combining Netapi32 calls with
 * the net share command run through CommandRunner. ListShares reads level 502 records into
 * ShareInfoStruct and copies them into ShareInfo objects, optionally converting each native
 * descriptor through SecurityDescriptorHelper. DeleteShare tries the API first and falls back to
 * the command. CreateShare runs the command and then confirms the share with NetShareGetInfo.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Security.AccessControl;
using System.Runtime.InteropServices;
using System.DirectoryServices;
using System.Management;
using System.Management.Instrumentation;
using System.Security.Principal;
using System.IO;

class ShareManager
{
    // P/Invoke declarations for utils functions
    [DllImport("Netapi32.dll", CharSet = CharSet.Unicode)]
    private extern static int NetShareEnum(string serverName, int level, ref IntPtr ptrInfoStruct, uint maxlen, ref int entriesRead, ref int entriesTotal, ref int resumeHandle);

    [DllImport("Netapi32.dll")]
    private extern static int NetShareAdd([MarshalAs(UnmanagedType.LPWStr)] string serverName, int level, ref ShareInfoStruct shareinf, out int parm_err);

    [DllImport("Netapi32.dll", CharSet = CharSet.Unicode)]
    private extern static int NetShareGetInfo(string serverName, string netName, int level, ref IntPtr bufPtr);

    [DllImport("Netapi32.dll", CharSet = CharSet.Unicode)]
    static extern int NetApiBufferFree(IntPtr Buffer);

    [DllImport("Netapi32.dll", CharSet = CharSet.Unicode)]
    static extern int NetShareDel(string serverName, string netName, int d);

    private const uint MAX_PREFERRED_LENGTH = 0xFFFFFFFF;

    private const int NERR_Success = 0;

    // Prepare list of shares
    public static List<ShareInfo> ListShares(bool loadSecurity = false)
    {
        List<ShareInfo> shareInfos = new List<ShareInfo>();
        int entriesRead = 0, totalEntries = 0, resumeHandle = 0, nStructSize = Marshal.SizeOf(typeof(ShareInfoStruct)), level = 502;
        IntPtr bufPtr = IntPtr.Zero;

        // A failed call returns an empty list, so callers cannot tell an error apart from having
        // no shares.
        if (NetShareEnum(null, level, ref bufPtr, MAX_PREFERRED_LENGTH, ref entriesRead, ref totalEntries, ref resumeHandle) != NERR_Success)
            return new List<ShareInfo>();
        try
        {
            int count = 0;
            for (count = 0; count < entriesRead; count++)
            {
                // Entries sit back to back, so entry 2 starts at bufPtr + 2 * nStructSize.
                IntPtr currentPtr = (IntPtr)(bufPtr.ToInt64() + (nStructSize * count));
                ShareInfoStruct shareStruct = (ShareInfoStruct)Marshal.PtrToStructure(currentPtr, typeof(ShareInfoStruct));

                var shareInfo = new ShareInfo() { Name = shareStruct.NetName, Path = shareStruct.Path, Permissions = shareStruct.Type };

                if (loadSecurity)
                {
                    // A descriptor that fails to convert is ignored; SecurityDescriptor stays null
                    // and the share is still listed.
                    try
                    {
                        if (shareStruct.SecurityDescriptorPointer != IntPtr.Zero)
                            shareInfo.SecurityDescriptor = SecurityDescriptorHelper.FileSecurityFromDescriptor(shareStruct.SecurityDescriptorPointer);
                    }
                    catch {}
                }
                shareInfos.Add(shareInfo);
            }
        }
        finally
        {
            NetApiBufferFree(bufPtr);
        }
        return shareInfos;
    }

    public static void DeleteShare(string shareName)
    {
        // NetShareDel returns 0 on success. Any other result falls back to net share /delete,
        // where /y answers the confirmation prompt.
        if (NetShareDel(null, shareName, 0) == 0)
            return;
        CommandRunner.Run("net", "share " + QuoteArgument(shareName) + " /delete /y", true);
    }

    // Functions to manage the shares
    public static void CreateShare(string path, string shareName)
    {
        // CommandRunner swallows failures, so the NetShareGetInfo lookup that follows is what
        // detects a missing share and throws Win32Exception with its code.
        CommandRunner.Run("net", "share " + QuoteArgument(shareName) + "=" + QuoteArgument(path) + " /GRANT:Everyone,FULL", true);
        IntPtr bufPtr = IntPtr.Zero;
        int result = NetShareGetInfo(null, shareName, 502, ref bufPtr);
        if (result != NERR_Success)
            throw new Win32Exception(result);
        NetApiBufferFree(bufPtr);
    }

    private static string QuoteArgument(string value)
    {
        // Embedded quotes are removed, not escaped, before wrapping: my"share becomes "myshare",
        // and null becomes empty quotes.
        return "\"" + (value ?? "").Replace("\"", "") + "\"";
    }

    // Defines the data structures for use in the this class
    #region Data Structures
    public class ShareInfo
    {
        public string Name;
        public string Path;
        public FileSecurity SecurityDescriptor;
        /// <summary>
        /// Holds the struct's Type field, not its Permissions field.
        /// </summary>
        public ShareType Permissions;

        public override string ToString()
        {
            return string.Format("{1} [{0}]", Path, Name);
        }
    }

    /// <summary>
    /// PtrToStructure maps fields by position, so the field order and types follow the
    /// SHARE_INFO_502 layout that level 502 returns.
    /// </summary>
    public struct ShareInfoStruct
    {
        [MarshalAs(UnmanagedType.LPWStr)]
        public string NetName;
        public ShareType Type;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string Remark;
        public Int32 Permissions;
        public Int32 MaxUses;
        public Int32 CurrentUses;

        [MarshalAs(UnmanagedType.LPWStr)]
        public string Path;
        public IntPtr Password;
        public Int32 Reserved;
        public IntPtr SecurityDescriptorPointer;
    }

    public enum ShareType : uint
    {
        Disk = 0x00000000,
        PrintQueue = 0x00000001,
        Device = 0x00000002,
        Ipc = 0x00000003,
        /// <summary>
        /// Temporary and Special are high bits combined with a base type, so a special IPC share
        /// reads 0x80000003, which matches no single member.
        /// </summary>
        Temporary = 0x40000000,
        Special = 0x80000000
    }

    #endregion
}
