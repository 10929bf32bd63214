/*
 * Builds the live-watch tree for RTX kernel objects. The constructor looks up the osRtxInfo
 * variable and the thread struct layout to set heap parameters, loads the object-type schema from
 * an XML file next to the assembly, and creates one list node per schema type. Each background
 * update rescans the heap and publishes the new block array under the lock that the IsActive
 * setter also takes. It then hands each block to the list node whose type ID equals the first byte
 * of the block's header. Name lookup reads a pointer out of an object header and then the string
 * it points to.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Serialization;
using VisualGDBExtensibility.LiveWatch;

namespace RTXThreadPlugin.LiveWatch
{
    class NodeSource : ILiveWatchNodeSource2
    {
        //Provide access to ILiveWatchEngine for other classes
        public readonly ILiveWatchEngine Engine;
        /// <summary>
        /// Null when the symbol is absent; the common pool is then null and the kernel node is
        /// still built, receiving null.
        /// </summary>
        IPinnedVariable _osRtxInfo;

        RootHeapNode _HeapNode;
        public readonly HeapParameters HeapParams;
        public readonly RTXObjectSchema Schema;

        bool _IsActive;
        public bool IsActive
        {
            get
            {
                return _IsActive;
            }
            // Unchanged values return early; otherwise every block from the last rescan is
            // suspended or resumed under the shared lock, so an update running at the same moment
            // cannot publish blocks with a stale suspension state.
            set
            {
                if (_IsActive == value)
                    return;
                lock (_SuspendStateLock)
                {
                    // The array is null until the first rescan, so an empty array stands in.
                    foreach (var c in _LastKnownHeapObjects ?? new ObservedHeapBlock[0])
                        c.IsSuspended = !value;
                }
                _IsActive = value;
            }
        }

        List<ObjectListNode> _ObjectLists = new List<ObjectListNode>();
        /// <summary>
        /// Indexes list nodes by their byte ID; if two schema types share an ID, the later one wins
        /// here while both stay in _ObjectLists.
        /// </summary>
        Dictionary<byte, ObjectListNode> _ObjectListsByID = new Dictionary<byte, ObjectListNode>();
        ObservedHeapBlock[] _LastKnownHeapObjects;
        KernelNode _KernelNode;
        /// <summary>
        /// Guards _LastKnownHeapObjects and the IsSuspended flags between the IsActive setter and
        /// the background update.
        /// </summary>
        object _SuspendStateLock = new object();
        Dictionary<ulong, string> _ObjectNames = new Dictionary<ulong, string>();

        public NodeSource(ILiveWatchEngine engine, XmlSerializer serializer)
        {
            Engine = engine;
            _osRtxInfo = Engine.Symbols.LookupVariable("osRtxInfo");
            var heapInfo = new HeapParameters()
            {
                CommonPool = _osRtxInfo?.LookupChildRecursively("mem.common"),
                HeadType = Engine.Symbols.LookupType("mem_head_t"),
                BlockType = Engine.Symbols.LookupType("mem_block_s"),
            };

            var threadInfo = Engine.Symbols.LookupType("osRtxThread_t") as IPinnedVariableStructType;
            if (threadInfo != null)
            {
                var nameMember = threadInfo.LookupMember("name");
                if (nameMember != null && nameMember.Size != 0)
                {
                    heapInfo.ObjectNameOffset = (int)nameMember.Offset;
                    heapInfo.ObjectNameSize = nameMember.Size;
                    // The header is read up to the end of the name pointer, e.g. name at offset 4
                    // with size 4 gives an 8-byte header.
                    heapInfo.ObjectHeaderSize = (int)(nameMember.Offset + nameMember.Size);
                    // State, flags and attr offsets fall back to 0 when the struct lacks that
                    // member.
                    heapInfo.ObjectStateOffset = (int?)threadInfo.LookupMember("state")?.Offset ?? 0;
                    heapInfo.ObjectFlagsOffset = (int?)threadInfo.LookupMember("flags")?.Offset ?? 0;
                    heapInfo.ObjectAttrOffset = (int?)threadInfo.LookupMember("attr")?.Offset ?? 0;
                }
            }
            if (heapInfo.IsValid)
                _HeapNode = new RootHeapNode(this, heapInfo);

            _KernelNode = new KernelNode(this, _osRtxInfo);

            var schemaPath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), "RTXObjectTypes.xml");
            // A missing schema file aborts construction with the path as the message.
            if (!System.IO.File.Exists(schemaPath))
                throw new System.IO.FileNotFoundException(schemaPath);
            using (var xmlFile = new System.IO.FileStream(schemaPath, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read))
                Schema = (RTXObjectSchema)serializer.Deserialize(xmlFile);

            foreach (var c in Schema.ObjectTypes)
                _ObjectLists.Add(new ObjectListNode(this, c));
            foreach (var c in _ObjectLists)
                _ObjectListsByID[c.Definition.IDValue] = c;
            // Assigned only after the schema loads, so a failed load leaves no half-built source.
            HeapParams = heapInfo;
        }

        public void Dispose()
        {
            //Could be useful if we end up permanently pinning single instance of NodeSource one day
        }

        public ILiveWatchNode[] PerformPeriodicUpdatesFromBackgroundThread()
        {
            List<ILiveWatchNode> result = new List<ILiveWatchNode>();
            if (_KernelNode != null)
                result.Add(_KernelNode);
            if (_HeapNode != null)
            {
                // The new blocks get their suspension state under the lock before they are routed
                // to lists.
                var newObjects = _HeapNode.RescanHeap();
                lock (_SuspendStateLock)
                {
                    _LastKnownHeapObjects = newObjects;
                    foreach (var c in newObjects)
                        c.IsSuspended = !_IsActive;
                }
                foreach (var c in newObjects)
                {
                    ObjectListNode list;
                    // A null or empty header maps to ID 0, which matches only if the schema
                    // defines type 0x00.
                    if (_ObjectListsByID.TryGetValue(c.LastKnownHeaderValue?.FirstOrDefault() ?? 0, out list))
                        list.AttachObject(c);
                }

                foreach (var c in _ObjectLists)
                    if (!c.IsEmpty)
                        result.Add(c);

                result.Add(_HeapNode);
            }
            return result.ToArray();
        }

        public string ReadObjectNameViaCache(byte[] objectHeader)
        {
            // The header must cover the whole name field, e.g. offset 4 and size 4 need at least 8
            // bytes; any other pointer width yields null.
            if (objectHeader == null || objectHeader.Length < HeapParams.ObjectNameOffset + HeapParams.ObjectNameSize)
                return null;

            ulong addr;
            if (HeapParams.ObjectNameSize == 4)
                addr = BitConverter.ToUInt32(objectHeader, HeapParams.ObjectNameOffset);
            else if (HeapParams.ObjectNameSize == 8)
                addr = BitConverter.ToUInt64(objectHeader, HeapParams.ObjectNameOffset);
            else
                return null;
            // Rejects null and all-ones pointers in both their 32-bit and 64-bit forms.
            if (addr == 0 || addr == ~0UL || addr == ~0U)
                return null;
            string s;
            if (!_ObjectNames.TryGetValue(addr, out s))
            {
                // Reads up to MaxObjectNameSize bytes and decodes them up to the first zero byte,
                // or the whole buffer if there is none.
                byte[] bytes = Engine.Memory.ReadMemory(addr, Schema.MaxObjectNameSize).Value;
                int ofs;
                for (ofs = 0; ofs < bytes.Length; ofs++)
                    if (bytes[ofs] == 0)
                        break;
                s = Encoding.UTF8.GetString(bytes, 0, ofs);
            }

            return s;
        }
    }
}
