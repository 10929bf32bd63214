/*
 * Disposable item index that checks command options, describes itself as a parse context, tells
 * whether a source range provider can be applied or removed, and opens a batch scope.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using MeldeTia;

public interface IValidator : IItemIndex, IDisposable
{
    bool IsValid(CommandOptions options);
    ParseContext2 Describe();
    bool CanApply(ISourceRangeProvider provider);
    bool CanRemove(ISourceRangeProvider provider);
    IDisposable BeginBatch();
}
