/// <summary>
/// Delegate that takes an integer index together with a CompletionRequest and returns nothing.
/// </summary>
public delegate void IndexedHandler(int index, CompletionRequest request);
