using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

public class ShellFileOperation
{
    public enum FileOpFunc : uint
    {
        Move = 0x0001,
        Copy = 0x0002,
        Delete2 = 0x0003,
        Rename = 0x0004
    }

    [Flags]
    public enum FileOpFlags : ushort
    {
        Silent = 0x0004,  // don't create progress/report
        NoConfirmation = 0x0010,  // Don't prompt the user.
        AllowUndo = 0x0040,
        SimpleProgress = 0x0100,  // means don't show names of files
        NoErrorUi = 0x0400,  // don't put up error UI
        WantNukeWarning = 0x4000,  // during delete operation, 
        // warn if nuking instead of recycling (partially overrides NoConfirmation)
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    struct ShellOperationInfo
    {
        public IntPtr OwnerWindow;

        [MarshalAs(UnmanagedType.U4)]
        public FileOpFunc Operation;

        public string SourcePaths;

        public string TargetPaths;

        public FileOpFlags Flags;

        [MarshalAs(UnmanagedType.Bool)]
        public bool Aborted;

        public IntPtr NameMappings;

        public string ProgressTitle;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Auto)]
    static extern int SHFileOperation(ref ShellOperationInfo transferInfo);

    private static bool doDelete(string target, FileOpFlags flags)
    {
        try
        {
            ShellOperationInfo fileOp = new ShellOperationInfo();
            fileOp.Operation = FileOpFunc.Delete2;
            // The path list must end with two null characters, so a single path gets a double-null
            // terminator.
            fileOp.SourcePaths = target + "\0\0";
            // AllowUndo is always added, so deletions go to the recycle bin where possible.
            fileOp.Flags = FileOpFlags.AllowUndo | flags;

            // True only when the shell call reports success with a zero status code.
            return SHFileOperation(ref fileOp) == 0;
        }
        catch (Exception)
        {
            return false;
        }
    }

    public static bool SendToRecycleBin(string path)
    {
        // Runs with no progress, confirmation or error dialogs.
        return doDelete(path, FileOpFlags.Silent |
            FileOpFlags.NoConfirmation | FileOpFlags.NoErrorUi);
    }
}
