using System;
using System.Windows;

namespace GardaTec.Graphs
{
    /// <summary>
    /// Carries the point and document for a request to create a point-info presenter; the handler
    /// fills CreatedPresenter, which stays null if no handler sets it.
    /// </summary>
    public class CreateGraphPointInfoPresenterEventArgs : EventArgs
    {
        public readonly Point Position;
        public readonly PlacedGraphDocument Document;
        public CreateGraphPointInfoPresenterEventArgs(Point position, PlacedGraphDocument document)
        {
            Position = position;
            Document = document;
        }
        /// <summary>
        /// The event handler for CreateGraphPointTooltipPresenter must create the right tooltip action
        /// handler and return it in this property.
        /// </summary>
        public IGraphPointInfoPresenter CreatedPresenter {get; set;}
    }

    /// <summary>
    /// Values are explicit and not declared in numeric order, so code or stored data relying on the
    /// numbers keeps working if members are reordered.
    /// </summary>
    public enum GraphTipAction
    {
        Close = 2,
        Reuse = 0, 
        Move = 1,
    }
}
