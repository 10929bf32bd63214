/*
 * Reads VirtualBox XML settings to list registered machines and find the TCP port of each
 * machine's gdb stub. GetMachines loads the global file at ConfigPath, follows each MachineEntry
 * src attribute to its per-machine file, and pairs the machine name with the value matched by
 * PortQuery. ReadGdbPort reads one machine file and returns a port only when the stub is set up
 * with a TCP provider and the gdb stub type. Both use CreateNamespaceManager so that the vbox
 * prefix in every XPath maps to the VirtualBox namespace.
 */
using System;
using System.Collections.Generic;
using System.Xml;

public class VirtualBoxConfig
{
    /// <summary>
    /// XPath to the gdb port attribute, shared by GetMachines and ReadGdbPort.
    /// </summary>
    const string PortQuery = "vbox:VirtualBox/vbox:Machine/vbox:ExtraData/vbox:ExtraDataItem[@name='VBoxInternal/DBGC/gdb/Port']/@value";

    public static string ConfigPath
    {
        get
        {
            string home = Environment.GetEnvironmentVariable("VBOX_USER_HOME");
            // VBOX_USER_HOME overrides the default location; when it is unset or empty, the path
            // becomes %USERPROFILE%\.VirtualBox\VirtualBox.xml.
            if (string.IsNullOrEmpty(home))
                home = Environment.GetEnvironmentVariable("USERPROFILE") + "\\.VirtualBox";
            return home + "\\VirtualBox.xml";
        }
    }

    static XmlNamespaceManager CreateNamespaceManager(XmlDocument doc)
    {
        XmlNamespaceManager mgr = new XmlNamespaceManager(doc.NameTable);
        mgr.AddNamespace("vbox", "http://www.virtualbox.org/");
        return mgr;
    }

    public static MachineEntry[] GetMachines()
    {
        try
        {
            List<MachineEntry> result = new List<MachineEntry>();
            // A null XmlResolver stops Load from fetching external DTDs or entities.
            XmlDocument globalConfig = new XmlDocument { XmlResolver = null };
            globalConfig.Load(ConfigPath);
            XmlNamespaceManager mgr = CreateNamespaceManager(globalConfig);

            foreach (object obj in globalConfig.SelectNodes("vbox:VirtualBox/vbox:Global/vbox:MachineRegistry/vbox:MachineEntry", mgr))
            {
                XmlNode node = obj as XmlNode;
                if (node == null)
                    continue;

                // Errors in one machine file are swallowed, so a bad entry only drops that machine
                // from the result.
                try
                {
                    XmlAttribute src = node.Attributes["src"];
                    if (src == null)
                        continue;

                    XmlDocument machineConfig = new XmlDocument { XmlResolver = null };
                    machineConfig.Load(src.Value);
                    string name = machineConfig.SelectSingleNode("vbox:VirtualBox/vbox:Machine/@name", mgr)?.Value;
                    if (string.IsNullOrEmpty(name))
                        continue;

                    int port;
                    // A missing or non-numeric port leaves port at 0, and the machine is still
                    // listed.
                    int.TryParse(machineConfig.SelectSingleNode(PortQuery, mgr)?.Value, out port);
                    result.Add(new MachineEntry(name, src.Value, port));
                }
                catch
                {
                }
            }

            return result.ToArray();
        }
        catch
        {
            // Any failure with the global file returns null rather than an empty array, so callers
            // must check for null.
            return null;
        }
    }

    public static int ReadGdbPort(string machineConfigPath)
    {
        XmlDocument doc = new XmlDocument { XmlResolver = null };
        // Unlike GetMachines, load and XPath errors here reach the caller.
        doc.Load(machineConfigPath);
        XmlNamespaceManager mgr = CreateNamespaceManager(doc);

        string provider = doc.SelectSingleNode("vbox:VirtualBox/vbox:Machine/vbox:ExtraData/vbox:ExtraDataItem[@name='VBoxInternal/DBGC/gdb/Provider']/@value", mgr)?.Value;
        string stubType = doc.SelectSingleNode("vbox:VirtualBox/vbox:Machine/vbox:ExtraData/vbox:ExtraDataItem[@name='VBoxInternal/DBGC/gdb/StubType']/@value", mgr)?.Value;
        // The comparison ignores case, so "tcp" and "GDB" pass; a missing item is null, compares
        // unequal, and gives 0.
        if (StringComparer.InvariantCultureIgnoreCase.Compare(provider, "TCP") != 0 || StringComparer.InvariantCultureIgnoreCase.Compare(stubType, "gdb") != 0)
            return 0;

        int port;
        int.TryParse(doc.SelectSingleNode(PortQuery, mgr)?.Value, out port);
        return port;
    }

    public struct MachineEntry
    {
        public string Name;
        public string Path;
        public int Port;

        public MachineEntry(string name, string path, int port)
        {
            Name = name;
            Path = path;
            Port = port;
        }
    }
}
