/*
 * Disposable action provider whose Execute returns a status plus output and a handled flag.
 */
using System;

public interface IBuildRunner : IEditAwareAction, IActionProvider, IDisposable
{
	ActionStatus Execute(ISourceDocument document, ChangeInfo change, out ActionOutput output, out bool handled);
}
