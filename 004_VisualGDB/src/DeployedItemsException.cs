using System;

public class DeployedItemsException : Exception {
    internal readonly DeployedItemSummary[] DeployedItems;
    /// <summary>
    /// Reuses the inner error's message; a null innerException throws NullReferenceException.
    /// </summary>
    internal DeployedItemsException(Exception innerException, DeployedItemSummary[] deployedItems) : base(innerException.Message, innerException) {
        this.DeployedItems = deployedItems;
    }
}
