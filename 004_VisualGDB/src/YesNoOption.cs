/*
 * Gives a project repair prompt two choices, each a bool paired with the caption the caller
 * supplies for that action.
 */
using VisualGDB.Backend.ProjectLoadChecks;

internal class YesNoOption : OptionItem<bool>
{
    public YesNoOption(bool b, string title) :
        base(b, title)
    {
    }

    public static ProjectRepairPrompt.IOption[] CreateOptions(string YesAction, string NoAction)
    {
        // The true option comes first, followed by the false option.
        return new ProjectRepairPrompt.IOption[]
        {
            new YesNoOption(true, YesAction),
            new YesNoOption(false, NoAction)
        };
    }
}
