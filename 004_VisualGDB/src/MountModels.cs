using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// The Windows shares that a Linux machine has mounted (the cifs lines of its 'mount' output) and
/// the translation of a path there into the share's path on Windows.
/// </summary>
public static class MountModels
{
    /// <summary>
    /// //server/share mounted at directory.
    /// </summary>
    public class MountedShare
    {
        public string server;
        public string share;
        public string directory;
    }

    public class MountTable
    {
        readonly MountedShare[] _Shares;

        public MountTable(IEnumerable<MountedShare> shares)
        {
            // The deepest mount point is tried first, so a share mounted inside another one wins.
            _Shares = shares.Where(s => s.directory != null).OrderByDescending(s => s.directory.TrimEnd('/').Length).ToArray();
        }

        /// <summary>
        /// "/mnt/src/a/b.c" under //pc/src mounted at /mnt/src gives \\pc\src\a\b.c; null for a
        /// path under no mounted share.
        /// </summary>
        public string TranslatePath(string path)
        {
            if (path == null)
                return null;

            foreach (var share in _Shares)
            {
                string root = share.directory.TrimEnd('/');
                if (path != root && !path.StartsWith(root + "/", StringComparison.Ordinal))
                    continue;

                string rest = path.Substring(root.Length).TrimStart('/').Replace('/', '\\');
                string uncRoot = "\\\\" + share.server + "\\" + share.share;
                return rest == "" ? uncRoot : uncRoot + "\\" + rest;
            }
            return null;
        }
    }
}
