/*
 * Lets a control start an AI edit, returning the popup it should present.
 */
namespace CppProjectEngine.GUI.WPF
{
    public interface IAIEditInitiator
    {
        PoratablePresentablePopup InitiateAIEdit();
    }
}
