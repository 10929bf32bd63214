/*
 * Holds the timeline's user preferences: the comment popup's width and height.
 */
namespace GardaTec.Debugging.Tracing.ToolWindows
{
    [ClassLabelAttribute("Debugger\\Timeline")]
    public class GlobalTimelinePreferences
    {
        public int CommentPopupWidth = 600;
        public int CommentPopupHeight = 400;
    };
}
