using System.Xml.Serialization;
using VisualGDBExtensibility.LiveWatch;

namespace RTXThreadPlugin.LiveWatch
{
    /// <summary>
    /// The live watch page for the RTX kernel: its state, its objects by type and its heap. The
    /// core creates it by the class name that the plug-in's plugin.xml gives.
    /// </summary>
    public class RTXLiveWatchPlugin : ILiveWatchPlugin
    {
        public string UniqueID => "com.rtx.livewatch";
        public string Name => "RTX";
        public LiveWatchNodeIcon Icon => LiveWatchNodeIcon.Thread;

        public ILiveWatchNodeSource CreateNodeSource(ILiveWatchEngine engine)
        {
            return new NodeSource(engine, new XmlSerializer(typeof(RTXObjectSchema)));
        }
    }
}
