using System.Xml.Serialization;

namespace ObroVex.Interfaces
{
    /// <summary>
    /// One message of a chat with the AI model; the kinds are text and tool-call results.
    /// </summary>
    [XmlInclude(typeof(TextChatMessage)), XmlInclude(typeof(ToolChatMessage))]
    public abstract class ChatMessageBase
    {
        public ChatMessageOrigin Origin;
        /// <summary>
        /// The tokens that the message took, when the service told (0: not known).
        /// </summary>
        public int TokenCountIfKnown;
    }
}
