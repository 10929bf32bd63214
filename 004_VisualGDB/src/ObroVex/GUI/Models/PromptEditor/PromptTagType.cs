
/*
 * Four prompt tag types; None is 0, so an unset field holds it.
 */
namespace ObroVex.GUI.Models.PromptEditor
{
    public enum PromptTagType
    {
        None,
        Technique,
        File,
        Symbol,
    }
}
