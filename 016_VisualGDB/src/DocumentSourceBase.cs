using System.Collections.Generic;

/// <summary>
/// The documents open in the IDE (the package's DocumentTracker, its DocumentManager).
/// </summary>
public interface DocumentSourceBase
{
    IEnumerable<DocumentBase> Documents { get; }
}
