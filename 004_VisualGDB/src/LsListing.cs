/*
 * Builds ls commands with the long, all-entries, classify and full-time options for a remote path,
 * and parses each output line into an entry with name, size, modification time and type flags.
 * BuildCommand produces the command text. ParseLine then reads one listing line at a time and
 * relies on the long-format column layout and the -F type suffixes that the command requests.
 */
using System;
using System.Text.RegularExpressions;
using System.IO;
using MeldeTia.Tools;

public static class LsListing
{
    public struct LsEntry
    {
        public string Name;
        public long Size;
        public DateTime Modified;
        public EntryFlags Flags;

        /// <summary>
        /// Each check masks only its own bit of Flags, so it still holds when other bits are also
        /// set.
        /// </summary>
        public bool IsDirectory { get { return (Flags & EntryFlags.Directory) == EntryFlags.Directory; } }
        public bool IsExecutable { get { return (Flags & EntryFlags.Executable) == EntryFlags.Executable; } }
    }

    public static class LsCommands
    {
        /// <summary>
        /// Returns default(LsEntry), with a null Name and zero Size, when the line does not match
        /// the listing layout, so callers need to check Name before using the entry.
        /// </summary>
        public static LsEntry ParseLine(string value)
        {
            var m = Parser.Match(value);
            if (!m.Success)
                return default(LsEntry);

            string name = m.Groups[9].Value;

            bool hasTypeSuffix = true;
            bool isExecutable = false;
            EntryFlags flags = EntryFlags.None;
            // Group 9 needs at least one non-space character, so the last index is valid. The -F
            // suffix is read from that character: '/' marks a directory, '*' an executable, and
            // '=', '@' or '|' a special entry.
            switch (name[name.Length - 1])
            {
                case '/':
                    flags = EntryFlags.Directory;
                    break;
                case '*':
                    isExecutable = true;
                    break;
                case '=':
                case '@':
                case '|':
                    flags = EntryFlags.Special;
                    break;
                default:
                    hasTypeSuffix = false;
                    break;
            }

            // Only a recognized suffix is removed; a name ending in any other character is kept
            // whole.
            if (hasTypeSuffix)
                name = name.Substring(0, name.Length - 1);

            if (isExecutable)
                flags |= EntryFlags.Executable;

            var timestamp = new DateTime(
                int.Parse(m.Groups[2].Value),
                int.Parse(m.Groups[3].Value),
                int.Parse(m.Groups[4].Value),
                int.Parse(m.Groups[5].Value),
                int.Parse(m.Groups[6].Value),
                int.Parse(m.Groups[7].Value));

            // The link target is cut after the suffix has been stripped, so for 'lib -> dir/' the
            // '/' sets Directory and the name becomes 'lib'.
            int nsOffset = name.IndexOf(" -> ");
            if (nsOffset != -1)
                name = name.Substring(0, nsOffset);

            return new LsEntry { Name = name, Size = long.Parse(m.Groups[1].Value), Flags = flags, Modified = timestamp };
        }

        public static string BuildCommand(string remotePath, bool dereferenceLinks, bool recursive, bool useMacPorts = false)
        {
            // Each single quote becomes '\'' (close quote, escaped quote, reopen), so it's is
            // emitted as 'it'\''s'. A null path formats as an empty quoted argument.
            string quotedPath = remotePath?.Replace("'", "'\\''");

            // Uses the same options, but runs gls from /opt/local/bin instead of ls.
            if (useMacPorts)
                return string.Format("/opt/local/bin/gls -a{0}Fl{1} --full-time '{2}'", dereferenceLinks ? "L" : "", recursive ? "R" : "", quotedPath);

            return string.Format("ls -a{0}Fl{1} --full-time '{2}'", dereferenceLinks ? "L" : "", recursive ? "R" : "", quotedPath);
        }

        /// <summary>
        /// Skips four space-separated fields, then captures the size (1), the date (2-4), and the
        /// time (5-7) before the fractional seconds. It also captures the offset (8) and the rest
        /// of the line as the name (9), which may contain spaces.
        /// </summary>
        static readonly Regex Parser = new Regex("^[^ ]+ +[^ ]+ +[^ ]+ +[^ ]+ +([0-9]+) +([0-9]{4})-([0-9]{2})-([0-9]{2}) +([0-9]{2}):([0-9]{2}):([0-9]{2})\\.[0-9]+ +([0-9+\\-]+) +([^ ].*)$");
    }

    public enum EntryFlags
    {
        None = 0,
        /// <summary>
        /// Values are powers of two so they can be combined with |.
        /// </summary>
        Directory = 1,
        Special = 2,
        Executable = 4,
    }
}
