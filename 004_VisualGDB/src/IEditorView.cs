/*
 * Disposable editor view contract: it exposes a control object and a close-request event, and
 * handles completion keys, typed characters, caret moves and refiltering.
 */
using System;

public interface IEditorView : IDisposable
{
    object Control { get; }

    event Action CloseRequested;

    bool OnCompletionKeyIntercepted(LogLevel level);
    CharacterInterceptResult OnCharacterIntercepted(char character);
    void OnCaretMoved(ZalmeZa.Editor.Coordinates.SourceCoordinates position);

    void RefilterCollection();
}
