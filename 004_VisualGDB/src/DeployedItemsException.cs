/*
 * Wraps another exception, reusing its message, and carries summaries of deployed items alongside
 * it.
 */
using System;

public class DeployedItemsException : Exception {
    internal readonly DeploymentModel.DeployedItemSummary[] DeployedItems;
    /// <summary>
    /// innerException must not be null, because its Message is read before the base constructor
    /// runs.
    /// </summary>
    internal DeployedItemsException(Exception innerException, DeploymentModel.DeployedItemSummary[] deployedItems) : base(innerException.Message, innerException) {
        this.DeployedItems = deployedItems;
    }
}
