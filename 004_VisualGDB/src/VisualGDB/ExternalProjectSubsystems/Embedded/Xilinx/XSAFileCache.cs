/*
 * Keeps a list of entries, each recording an XSA file path with a timestamp and the peripherals,
 * supported OSes and app templates stored for it, next to a Vitis location.
 */
using System.Collections.Generic;

namespace VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx
{
    public class XSAFileCache
    {
        public struct Entry
        {
            public string XSAFile;
            public long Timestamp;
            public Peripheral[] Peripherals;
            public SupportedOS[] SupportedOSes;
            public SupportedApp[] AppTemplates;
        }

        public List<Entry> Entries = new List<Entry>();
        public string VitisLocation;
    }
}
