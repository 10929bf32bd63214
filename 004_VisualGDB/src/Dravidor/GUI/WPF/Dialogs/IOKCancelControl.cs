/*
 * Pairs a WPF control with a typed controller that produces its result.
 */
namespace Dravidor.GUI.WPF.Dialogs
{
    public interface IOKCancelControl<ResultType>
    {
        System.Windows.Controls.Control WPFControl { get; }
        ITypedOKCancelController<ResultType> GetController();
    }

    public interface ITypedOKCancelController<ResultType>
    {
        string WindowTitle { get; }
        /// <summary>
        /// Produces the typed result.
        /// </summary>
        ResultType Finalize();
    }
}
