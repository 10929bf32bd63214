/*
 * A chat message that carries a tool call's identifier and its text.
 */
namespace ObroVex.Interfaces
{
    public class ToolChatMessage : ChatMessageBase
    {
        public string CallID;
        public string Text;
    }
}
