/*
 * Holds the configuration of a QEMU virtual machine and turns parts of it into QEMU command-line
 * options. Disks each render one "-drive" option. The primary network device adds a "-device"
 * option and asks its backend for the matching "-netdev" option; the two are tied together by the
 * interface name. The user-mode backend appends port-forwarding fragments and can work out the
 * host's address as seen from the guest network. Classes use public fields and an XmlInclude so
 * the whole object graph can be stored with XmlSerializer.
 */
using System;
using System.Net;
using System.Text;
using System.Xml.Serialization;
using System.Collections.Generic;
using MeldeTia.Tools;
using BSPEngine;
using System.Linq;
using System.Windows.Threading;

namespace VisualGDB.Backend.Qemu
    {
    public class QemuVMSettings
        {
        /// <summary>
        /// Serializes as just Key when Value is empty, otherwise as "Key=Value"; Parse splits a
        /// string at '=' using KeyValueSplitter.
        /// </summary>
        public struct KeyValue
            {
            public string Key;
            public string Value;
            public override string ToString()
                {
                if(string.IsNullOrEmpty(Value))
                    return Key;
                return Key + '=' + Value;
                }

            public static KeyValue Parse(string str)
                {
                var kv = KeyValueSplitter.SplitAtNearestSeparator(str, '=', str, null);
                return new KeyValue {Key = kv.Key, Value = kv.Value};
                }
            }

        public int CPUCount;
        public string RAMSize;
        public string Acceleration;
        public VirtualDisk[] Disks;
        public NetworkDevice PrimaryNetworkDevice;
        public string[] ExtraOptions;
        public int PreferredMonitorPort, PreferredGDBPort, PreferredSSHPort;
        public bool EnableUSB;
        public string VideoDriver;
        public class VirtualDisk
            {
            public string ImageFile;
            public bool ReadOnly;
            public bool SupportTrim;
            public string Interface = "virtio";
            public VirtualDiskFlags Flags;
            public KeyValue[] ExtraOptions;
            /// <summary>
            /// Example: ImageFile "C:\vm\os.iso", ReadOnly true, Interface "virtio" gives "-drive
            /// file=" plus the quoted path "C:/vm/os.iso", then
            /// ",readonly=on,format=raw,if=virtio". format=raw is added for .iso images only when
            /// no extra option already sets "format"; an empty Interface or "none" omits "if=".
            /// </summary>
            public string ComputeCommandLineOption()
                {  
                var sb = new StringBuilder(@"-drive file=" + KeyValueSplitter.Quote(ImageFile.Replace('\\', '/')));
                if(ReadOnly)
                    sb.Append(",readonly=on");
                if(SupportTrim)
                    sb.Append(",discard=unmap");
                if(ImageFile?.EndsWith(".iso", StringComparison.InvariantCultureIgnoreCase) == true && ExtraOptions?.Any(o => o.Key == "format") != true)
                    sb.Append(",format=raw");
                if(!string.IsNullOrEmpty(Interface) && Interface != "none")
                    sb.Append(",if=" + Interface);
                // Options with an empty key are skipped; the rest are appended in array order,
                // after the built-in options.
                foreach(var o in ExtraOptions.EnsureNotNull())
                    if(!string.IsNullOrEmpty(o.Key))
                        sb.Append("," + o);
                return sb.ToString();
                }
            /// <summary>
            /// MemberwiseClone copies the fields, and the ExtraOptions array is copied as well, so
            /// editing the clone's options leaves the original unchanged.
            /// </summary>
            public VirtualDisk Clone()
                {
                var rs   = (VirtualDisk)MemberwiseClone();
                rs.ExtraOptions = rs.ExtraOptions?.ToArray();
                return rs;
                }
            }

        public class NetworkDevice
            {
            public string InterfaceName;
            public string Driver;
            public NetworkBackend Backend;

            /// <summary>
            /// Emits nothing unless the interface name, driver and backend are all set. The -netdev
            /// id equals InterfaceName, so QEMU links it to the device's netdev= reference.
            /// </summary>
            public void ComputeCommandLine(List<string> options, ITCPPortAllocator portAllocator)
                {
                if(string.IsNullOrEmpty(InterfaceName) || string.IsNullOrEmpty(Driver) || Backend == null)
                    return;
                options.Add("-device " + Driver + ",netdev=" + InterfaceName);
                Backend.ComputeCommandLine(options, InterfaceName, portAllocator);
                }
            }

        public struct PortForwardingRule
            {
            public int GuestPort;
            public string HostPort;
            public string Protocol;
            public bool IsEnabled;
            /// <summary>
            /// A non-numeric HostPort is handed to the allocator to get a free port; with no
            /// allocator the port becomes 0. Example: GuestPort 22, HostPort "2222", Protocol "tcp"
            /// gives "hostfwd=tcp::2222-:22".
            /// </summary>
            public string BuildCommandLineFragment(ITCPPortAllocator portAllocator)
                {
                if(!int.TryParse(HostPort, out var hostPort))
                    hostPort = portAllocator?.AllocateUnusedTCPPort(HostPort) ?? 0;

                return $"hostfwd={Protocol}::{hostPort}-:{GuestPort}";
                }
            }

        public const string DefaultInterfaceName = "net0";

        /// <summary>
        /// Lets XmlSerializer store a UserMode instance in a field typed as the abstract
        /// NetworkBackend.
        /// </summary>
        [XmlInclude(typeof(UserMode))]
        public abstract class NetworkBackend
            {
            public KeyValue[] ExtraOptions;

            public class UserMode : NetworkBackend
                {
                public PortForwardingRule[] PortForwardingRules;
                protected override string BackendName
                    {
                    get { return "user"; }
                    }

                public override string GetHostIPReference()
                    {
                    var network = ExtraOptions?.FirstOrDefault(o => o.Key?.ToLower() == "net").Value ?? "10.0.2.0";

                    IPAddress address;
                    if(!IPAddress.TryParse(KeyValueSplitter.GetPrefix(network, '/', network), out address))
                        address = IPAddress.Parse("10.0.2.0");

                    // Address bytes are in network order; this conversion yields the address as a
                    // host-order integer so masks apply as written.
                    uint ip = (uint)IPAddress.NetworkToHostOrder(BitConverter.ToInt32(address.GetAddressBytes(), 0));
                    uint mask;
                    if(int.TryParse(KeyValueSplitter.AfterLast(network, '/', null)?.TrimStart('/'), out var prefixLength))
                        mask = uint.MaxValue << 32 - prefixLength;
                    else if((ip & 0x80000000u) == 0)
                        mask = 0xFF000000u;
                    else if((ip & 0xFFF00000u) == 0xAC100000u)
                        mask = 0xFFF00000u;
                    else if((ip & 0xC0000000u) == 0x80000000u)
                        mask = 0xFFFF0000u;
                    else if((ip & 0xFFFF0000u) == 0xC0A80000u)
                        mask = 0xFFFF0000u;
                    else if((ip & 0xFFFF0000u) == 0xC6120000u)
                        mask = 0xFFFE0000u;
                    else if((ip & 0xE0000000u) == 0xE0000000u)
                        mask = 0xFFFFFF00u;
                    else
                        mask = 0xFFFFFFF0u;

                    return new IPAddress(BitConverter.GetBytes(IPAddress.NetworkToHostOrder((int)ip | (0x202 & ~(int)mask)))).ToString();
                    }


                /// <summary>
                /// Disabled rules are skipped; each enabled rule adds ",hostfwd=..." in array
                /// order.
                /// </summary>
                protected override void DoComputeCommandLine(StringBuilder sb, ITCPPortAllocator portAllocator)
                    {
                    foreach(var rule in PortForwardingRules.EnsureNotNull())
                        {
                        if(!rule.IsEnabled)
                            continue;
                        sb.Append(',' + rule.BuildCommandLineFragment(portAllocator));
                        }
                    }
                }
            protected abstract string BackendName { get; }

            protected abstract void DoComputeCommandLine(StringBuilder sb, ITCPPortAllocator portAllocator);
            public abstract string GetHostIPReference();
            /// <summary>
            /// Produces a single "-netdev" option: backend name and id first, then subclass
            /// fragments, then extra options. Example: "-netdev
            /// user,id=net0,hostfwd=tcp::2222-:22".
            /// </summary>
            public void ComputeCommandLine(List<string> options, string interfaceName, ITCPPortAllocator portAllocator)
                {
                var sb = new StringBuilder();
                sb.Append("-netdev " + BackendName + ",id=" + interfaceName);
                DoComputeCommandLine(sb, portAllocator);
                foreach(var kv in ExtraOptions.EnsureNotNull())
                    sb.Append("," + kv);
                options.Add(sb.ToString());
                }
            }

        /// <summary>
        /// Values combine bitwise; None is zero, meaning neither role is set.
        /// </summary>
        [System.Flags]
        public enum VirtualDiskFlags
            {
            None,
            IsOSInstallationMedia = 0x1,
            IsPrimaryDisk         = 0x2,
            }
        }
    }
