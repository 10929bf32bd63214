/*
 * Seven chat message states; None is 0 and the default for unset fields.
 */
namespace ObroVex.Engine
{
    public enum ObservableChatMessageState
    {
        None,
        Running,
        Completed,
        Failed,
        IsPrompt,
        IsToolCall,
        IsToolList
    }
}
