using System.Collections.Generic;

/// <summary>
/// What a document anchor shows inline in place of the text after it (up to the next anchor): its
/// elements, drawn once their style is ready.
/// </summary>
public interface IInlineReplacement : ITrackedObject
{
	IEnumerable<TokenMark> GetElements();

	IReadinessState Readiness { get; }
}
