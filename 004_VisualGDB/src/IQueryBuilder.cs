/*
 * Adds work at a file location to the document services: building its text, compiling an editor
 * state, appending it, and filtering analysis results.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using MeldeTia;

public interface IQueryBuilder : IDocumentServices
{
    string BuildText(FileLocation location);
    void Filter(Func<AnalysisResult, bool> predicate);
    /// <summary>
    /// force defaults to false when omitted.
    /// </summary>
    void Append(FileLocation location, bool force = default(bool));
    string Label { get; }
    IEditorState Compile(FileLocation location);
}
