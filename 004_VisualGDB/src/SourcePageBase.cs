using System;
using System.Windows.Forms;

/// <summary>
/// A page of the Android new-project wizard (NewProjectDialog): the dialog shows one page at a
/// time, asks it for a validation error before moving on and lets each page check its choices
/// once more before the project is created. Text is the page's title.
/// </summary>
internal class SourcePageBase : UserControl
{
    /// <summary>
    /// How the page is entered: a = going forward from the previous page, b = coming back from
    /// the next one.
    /// </summary>
    public enum EnterMode
    {
        a,
        b,
    }

    /// <summary>
    /// The stage of creation: a (the default) = the dialog's Finish, before the dialog closes and
    /// the project is created.
    /// </summary>
    public enum CreationStage
    {
        a,
    }

    /// <summary>
    /// Raised when the page's choices change, so the dialog updates its buttons.
    /// </summary>
    public event EventHandler ControlsChanged;

    public virtual void OnEnter(EnterMode mode)
    {
    }

    /// <summary>
    /// Null when the page's choices are complete; else the message shown to the user.
    /// </summary>
    public virtual string GetValidationError()
    {
        return null;
    }

    /// <summary>
    /// Throws OperationCanceledException to keep the dialog open without creating the project.
    /// </summary>
    public virtual void OnBeforeCreate(CreationStage stage)
    {
    }

    protected void UpdateControls()
    {
        ControlsChanged?.Invoke(this, EventArgs.Empty);
    }
}
