using System;
using System.Collections.Generic;
using System.Linq;

public class StatCommands
{
    /// <summary>
    /// Variant of the remote command-line tools. Selects the commands used to list and inspect files.
    /// </summary>
    public enum ShellFlavor
    {
        /// <summary> Neither stat -c nor stat -f was confirmed. </summary>
        Unknown,
        /// <summary> stat -c with xargs -d support. </summary>
        GnuNewlineDelimited,
        /// <summary> stat -f (BSD, OSX). </summary>
        BsdStat,
        /// <summary> stat -c with xargs -0 support. </summary>
        GnuNullDelimited,
        /// <summary> stat -c without xargs -d or xargs -0 support. </summary>
        PrintFind,
    }

    /// <summary>
    /// The kind of a listed entry, from the type bits of its mode; other kinds (sockets, devices) stay Unknown.
    /// </summary>
    public enum FileType
    {
        Unknown,
        File,
        Directory,
        SymbolicLink,
    }

    public delegate IEnumerable<string> CommandRunner(string command);

    private readonly ShellFlavor m_Flavor;
    private readonly EnvironmentVariables m_Environment;

    /// <summary>
    /// Initializes an instance of StatCommands.
    /// </summary>
    /// <param name="flavor">Which variant of the commands to use. Detected using DetectFlavor().</param>
    /// <param name="environment">Environment used to build the prefix of the listing command</param>
    public StatCommands(ShellFlavor flavor, EnvironmentVariables environment)
    {
        m_Flavor = flavor;
        m_Environment = environment;
    }

    /// <summary>
    /// Determines the command for obtaining files on a remote machine.
    /// </summary>
    /// <param name="runCommand">A delegate to run a command.</param>
    /// <param name="pathToCheck">Path for the remote folder for testing purposes.</param>
    /// <returns>Detected command variant</returns>
    static public ShellFlavor DetectFlavor(CommandRunner runCommand, string pathToCheck = ".")
    {
        //Check whether stat -c is supported
        IEnumerable<string> lines = runCommand("stat -c \"path=%N\" \"" + EscapeForDoubleQuotes(pathToCheck) + "\"");
        // Only a line starting with "path=" confirms support. A null result or an error message
        // falls through to the BSD check.
        if (lines?.FirstOrDefault(l => l.StartsWith(@"path=")) != null)
        {
            // A non-null result counts as success here. The output itself is not inspected.
            if (runCommand("echo | xargs -d \"\\n\" echo") != null)
                return ShellFlavor.GnuNewlineDelimited;
            else if (runCommand("echo | xargs -0 echo") != null)
                return ShellFlavor.GnuNullDelimited;
            else
                return ShellFlavor.PrintFind;
        }

        lines = runCommand("stat -f \"path=%N\" \"" + EscapeForDoubleQuotes(pathToCheck) + "\"");
        if (lines?.FirstOrDefault(l => l.StartsWith(@"path=")) != null)
            return ShellFlavor.BsdStat;

        return ShellFlavor.Unknown;
    }

    public ShellFlavor Flavor { get { return m_Flavor; } }

    /// <summary>
    /// Returns the command for listing the contents of a specific remote folder.
    /// </summary>
    /// <param name="folder">Folder to list</param>
    /// <param name="followSymLinks">If true, will also call stat -L for symbolic links</param>
    /// <returns>Command string that can be run on the remote shell</returns>
    public string BuildListCommand(string folder, bool followSymLinks = false)
    {
        string L = followSymLinks ? "L" : "";
        string LArg = followSymLinks ? "-L " : "";
        string prefix = FileSystemProvider.AttachEnvironmentVariables(m_Environment);
        string escapedFolder = EscapeForDoubleQuotes(folder);

        switch (m_Flavor)
        {
            case ShellFlavor.BsdStat:
                // The trailing "." adds the folder itself to the entries. ls -1A prints one name
                // per line and skips "." and "..".
                return prefix + "cd \"" + escapedFolder + "\" && ls -1A" + L + " | tr \"\\n\" \"\\0\" | xargs -0 stat -" + L + "f \"StatEntryB:|%N|%Dm|%d|%z|%Xp|%Y\" .";
            case ShellFlavor.GnuNullDelimited:
                // With -print0 and -0, names containing newlines or spaces reach stat intact.
                return prefix + "cd \"" + escapedFolder + "\" && find " + LArg + ". -maxdepth 1 -print0 | xargs -0 stat -" + L + "c \"StatEntryL:|%N|%Y|%d|%s|%f|%a\"";
            case ShellFlavor.PrintFind:
                // Plain xargs splits on any whitespace and treats quotes specially, so names with
                // those characters may be lost or split.
                return prefix + "cd \"" + escapedFolder + "\" && find " + LArg + ". -maxdepth 1 -print | xargs stat -" + L + "c \"StatEntryL:|%N|%Y|%d|%s|%f|%a\"";
            default:
                // Unknown also uses this GNU form.
                return prefix + "cd \"" + escapedFolder + "\" && ls -1A" + L + " | xargs -d \"\\n\" stat -" + L + "c \"StatEntryL:|%N|%Y|%d|%s|%f|%a\" .";

        }
    }


    /// <summary>
    /// Returns the command for obtaining information about a single file.
    /// </summary>
    /// <param name="path">File or directory to check</param>
    /// <param name="followSymLinks">If true, will also call stat -L</param>
    /// <returns>Command string that can be run on the remote shell</returns>
    public string BuildStatCommand(string path, bool followSymLinks)
    {
        string LArg = followSymLinks ? " -L" : "";

        switch (m_Flavor)
        {
            case ShellFlavor.BsdStat:
                return "stat" + LArg + " -f \"StatEntryB:|%N|%Dm|%d|%z|%Xp|%Y\" \"" + EscapeForDoubleQuotes(path) + "\"";
            default:
                return "stat" + LArg + " -c \"StatEntryL:|%N|%Y|%d|%s|%f|%a\" \"" + EscapeForDoubleQuotes(path) + "\"";
        }
    }

    /// <summary>
    /// Extracts the data from the output of the command obtained using BuildListCommand() or BuildStatCommand().
    /// </summary>
    /// <param name="line">Log line returned by the shell</param>
    /// <returns>Data extracted</returns>
    public FileSystemSnapshotData ParseStatLine(string line)
    {
        FileSystemSnapshotData ret = new FileSystemSnapshotData();

        //Minimum line length. Avoids errors due to a missing file
        if (line.Length < 6)
            return new FileSystemSnapshotData();

        // Fields are split on every '|', so a name containing '|' shifts the later fields and the
        // line fails the numeric parses below.
        string[] parts = line.Split('|');
        if (parts.Length < 6)
            return new FileSystemSnapshotData();

        // Field 2 is the modification time in whole seconds, which %Y prints in GNU mode. Field 3
        // is the device number and field 4 the size.
        long Time;
        if (!long.TryParse(parts[2], out Time))
            return new FileSystemSnapshotData();
        ret.WriteTime = Time;

        int device;
        if (!int.TryParse(parts[3], out device))
            return new FileSystemSnapshotData();
        ret.DeviceNumber = device;

        if (!long.TryParse(parts[4], out Time))
            return new FileSystemSnapshotData();
        ret.FileSize = Time;

        int mode;
        // GNU %f prints the raw mode in hex, for example 41ed, and BSD %Xp prints the permission
        // bits in hex as well.
        if (!int.TryParse(parts[5], System.Globalization.NumberStyles.HexNumber, null, out mode))
            return new FileSystemSnapshotData();

        // The top four bits of the mode give the file type. For 0x41ed, shifting right by 12
        // leaves 4, a directory, and 0xa1ff gives 10, a symbolic link.
        mode >>= 12;
        mode &= 0xf;
        // Any other type, such as a socket or a device, leaves Type at its default value.
        switch (mode)
        {
            case 8: //Regular file
                ret.Type = FileType.File;
                break;
            case 4: //Directory
                ret.Type = FileType.Directory;
                break;
            case 10: //Symbolic link
                ret.Type = FileType.SymbolicLink;
                break;
        }

        if (line.StartsWith(@"StatEntryL:|"))
        {
            //Line format: StatEntryL:|++path++|++modification time++|++device++|++file size++|++mode++|++access rights (octal)++

            if (parts.Length < 6) //Must have this number of parts, otherwise throw away that entry
                return new FileSystemSnapshotData();

            // GNU %N quotes the name and prints a symbolic link as 'name' -> 'target'. The quotes
            // and spaces are trimmed off below.
            int symLinkSt = parts[1].IndexOf("->"); //Symbolic links show up as name -> link
            if (symLinkSt == -1)
                ret.Path = parts[1].Trim(' ', '\'');
            else
            {
                ret.Path = parts[1].Substring(0, symLinkSt).Trim(' ', '\'');
                ret.SymbolicLinkTarget = parts[1].Substring(symLinkSt + 2).Trim(' ', '\'');
            }

            // Field 6 holds octal permissions, for example 755, which becomes 493. If the field is
            // missing or malformed, UnixPermissions keeps its default.
            try
            {
                ret.UnixPermissions = Convert.ToInt32(parts[6], 8);
            }
            catch { }
        }
        else if (line.StartsWith(@"StatEntryB:|"))
        {
            //Line format: StatEntryB:|++path++|++modification time++|++device++|++file size++|++mode++|++symbolic link target++

            if (parts.Length != 7) //Must have this number of parts, otherwise throw away that entry
                return new FileSystemSnapshotData();

            ret.Path = parts[1];
            ret.SymbolicLinkTarget = parts[6];
        }

        // find prints names as "./name", so that prefix is dropped to match the plain names ls
        // produces.
        if (ret.Path?.StartsWith(@"./")??false)
            ret.Path = ret.Path.Substring(2);

        return ret;
    }

    private static string EscapeForDoubleQuotes(string text)
    {
        // Backslash must be escaped first, otherwise the backslashes added for quotes, dollar
        // signs and backticks would be doubled.
        return text?.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("$", "\\$").Replace("`", "\\`");
    }
}
