/*
 * Pairs a value of any type with its label, as one option of a project repair prompt.
 */
using VisualGDB.Backend.ProjectLoadChecks;

internal class OptionItem<T> : ProjectRepairPrompt.IOption
{
    public readonly T Value;
    public readonly string Label;

    public OptionItem(T value, string label)
    {
        Value = value;
        Label = label;
    }

    /// <summary>
    /// The option's text is its label alone; the value is not shown in it.
    /// </summary>
    public override string ToString()
    {
        return Label;
    }
}
