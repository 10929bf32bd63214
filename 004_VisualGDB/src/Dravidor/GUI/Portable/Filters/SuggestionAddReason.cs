/*
 * Why a suggestion was added: a time threshold or Return pressed.
 */
namespace Dravidor.GUI.Portable.Filters
{
    public enum SuggestionAddReason
    {
        TimeThreshold,
        ReturnPressed,
    }
}
