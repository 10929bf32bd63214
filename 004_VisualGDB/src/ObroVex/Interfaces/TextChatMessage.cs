using ZalmeZa.FileFormats;
using System.Xml.Serialization;

namespace ObroVex.Interfaces
{
    /// <summary>
    /// A text message; ParsedMetadata holds the extra JSON fields of a reply (reasoning details,
    /// tool calls) that are sent back with the message on the next request.
    /// </summary>
    public class TextChatMessage : ChatMessageBase
    {
        public string Text;

        [XmlIgnore]
        public JSONObject.Dictionary ParsedMetadata;
    }
}
