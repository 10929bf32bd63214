using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BSPEngine;

namespace ZalmeZa.Commands
{
    /// <summary>
    /// The host aliases that the user has set up (a host of transport Alias names one of them):
    /// each alias points at a real host, so projects can name the alias and follow it when the
    /// target changes. Kept in one XML file; Save writes it back.
    /// </summary>
    public class AliasDatabase
    {
        public class AliasRecord
        {
            public string AliasName;
            public RemoteHostSettings Target;
            /// <summary>
            /// The alias is also stored in the team's shared settings.
            /// </summary>
            public bool IsShared;
        }

        public class AliasList
        {
            public List<AliasRecord> Aliases = new List<AliasRecord>();
        }

        readonly string _FileName;
        readonly AliasList _List;
        DateTime _Timestamp = DateTime.UtcNow;

        public AliasDatabase(string fileName)
        {
            _FileName = fileName;
            try
            {
                if (File.Exists(fileName))
                    _List = XmlTools.LoadObject<AliasList>(fileName);
            }
            catch (Exception ex)
            {
                Diagnostics2.Log.Error(ex, "cannot read " + fileName);
            }

            if (_List == null)
                _List = new AliasList();
        }

        public IEnumerable<AliasRecord> GetAllAliases() => _List.Aliases.ToArray();

        /// <summary>
        /// When the aliases last changed (or were read): what was built against the aliases
        /// before this time follows an old target.
        /// </summary>
        public DateTime GetTimestamp() => _Timestamp;

        /// <summary>
        /// Replaces the alias of the same name (case does not matter); one with a new name is
        /// added only when addIfMissing is set.
        /// </summary>
        public void UpdateAlias(AliasRecord alias, bool addIfMissing)
        {
            int index = _List.Aliases.FindIndex(a => string.Equals(a.AliasName, alias.AliasName, StringComparison.InvariantCultureIgnoreCase));
            if (index != -1)
                _List.Aliases[index] = alias;
            else if (addIfMissing)
                _List.Aliases.Add(alias);
            _Timestamp = DateTime.UtcNow;
        }

        /// <summary>
        /// A copy of the host settings that can be changed freely (null for none); with
        /// resolveAlias, a host named by its alias is replaced by the alias's target.
        /// </summary>
        public RemoteHostSettings MakeCopy(RemoteHostSettings host, bool resolveAlias)
        {
            if (host == null)
                return null;
            if (resolveAlias && host.Transport == TransportType.Alias)
            {
                var alias = _List.Aliases.FirstOrDefault(a => string.Equals(a.AliasName, host.HostName, StringComparison.InvariantCultureIgnoreCase));
                if (alias?.Target == null)
                    throw new Exception("Unknown host alias: " + host.HostName);
                host = alias.Target;
            }
            return new RemoteHostSettings { HostName = host.HostName, UserName = host.UserName, Transport = host.Transport };
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_FileName));
            XmlTools.SaveObject(_List, _FileName);
        }
    }
}
