/*
 * Tests two parts of the portable editor. CommandKeyHandler maps a key with its modifiers onto a
 * document's selection, editing and view commands and reports whether it took the key. Here the
 * document is a recorder that logs each command by name. LoggerExtensions resolves named services
 * under a document host, and a language service built on such a node logs errors through Trace,
 * prefixed with the node's path.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Dravidor.GUI.Portable.AdvancedEditor;
using Dravidor.ObjectSystem.Keyboard;
using Xunit;
using ZalmeZa.Editor;
using ZalmeZa.Editor.TextDocumentCommands;

public class AdvancedEditorTests
{
    /// <summary>
    /// Returns this from Selection, Editing and View, so every command, whatever its interface,
    /// lands in one ordered list.
    /// </summary>
    class RecordingDocument : IEditableDocument, ISelectionCommands, IEditingCommands, IDocumentViewCommands
    {
        public readonly List<string> Commands = new List<string>();

        public ISelectionCommands Selection => this;
        public IEditingCommands Editing => this;
        public IDocumentViewCommands View => this;
        public bool IsOverwriteMode => false;

        public void GoToVisualPosition(ILogWriter context, CharPosition position, ThreadPriority viewMode, bool extendSelection, bool enableCaretsAtInvisibleCharacters) => Commands.Add("GoTo");
        public void SelectCurrentWordEx(ILogWriter context, CharPosition position, bool enableCaretsAtInvisibleCharacters) => Commands.Add("SelectWord");
        /// <summary>
        /// Shift appears as +select after the direction name, which is how extending moves are told
        /// apart from plain ones.
        /// </summary>
        public void GoToRelativePosition(ILogWriter context, RelativePositionType direction, bool extendSelection) => Commands.Add(direction + (extendSelection ? "+select" : ""));
        public void ProcessTypedText(ILogWriter context, string text) => Commands.Add("Type " + text);
        public void DeleteText(ILogWriter context, bool backwards) => Commands.Add(backwards ? "Backspace" : "Delete");
        public void CopyToClipboard(ILogWriter context, bool cut) => Commands.Add(cut ? "Cut" : "Copy");
        public void PasteFromClipboard(ILogWriter context) => Commands.Add("Paste");
        public void SelectAll(ILogWriter context) => Commands.Add("SelectAll");
        public void ToggleOverwriteMode(ILogWriter context) => Commands.Add("Overwrite");
        public void HandleTab(ILogWriter context, bool shift) => Commands.Add(shift ? "Unindent" : "Indent");
        public void ChangeLineClass(ILogWriter context, ContentKind kind) => Commands.Add(kind.ToString());
        public void ScrollLines(ILogWriter context, int delta) => Commands.Add("Scroll " + delta);
    }

    static bool Press(RecordingDocument document, PortableKeyCode key, PortableKeyModifiers modifiers = PortableKeyModifiers.None)
        => CommandKeyHandler.TryProcessAsCanonicalCommands(new KeyHandledEventArgs.KeyDownEventArgs(key, modifiers), document);

    [Fact]
    public void EditorKeysRunTheDocumentsCommands()
    {
        var document = new RecordingDocument();

        Assert.True(Press(document, PortableKeyCode.Right, PortableKeyModifiers.Shift));
        Assert.True(Press(document, PortableKeyCode.Home));
        Assert.True(Press(document, PortableKeyCode.End, PortableKeyModifiers.Control | PortableKeyModifiers.Shift));
        Assert.True(Press(document, PortableKeyCode.Back));
        Assert.True(Press(document, PortableKeyCode.Delete, PortableKeyModifiers.Shift));
        Assert.True(Press(document, PortableKeyCode.V, PortableKeyModifiers.Control));
        Assert.True(Press(document, PortableKeyCode.Tab, PortableKeyModifiers.Shift));
        Assert.True(Press(document, PortableKeyCode.Down, PortableKeyModifiers.Control));
        // Shift+Right extends right, Home goes to LineStart, and Ctrl+Shift+End extends to
        // DocumentEnd. Shift+Delete cuts, Ctrl+V pastes, Shift+Tab unindents, and Ctrl+Down
        // scrolls by one line.
        Assert.Equal(new[] { "Right+select", "LineStart", "DocumentEnd+select", "Backspace", "Cut", "Paste", "Unindent", "Scroll 1" }, document.Commands);

        // Keys that are no editing command stay with the editor's other handlers.
        document.Commands.Clear();
        Assert.False(Press(document, PortableKeyCode.Left, PortableKeyModifiers.Control));
        Assert.False(Press(document, PortableKeyCode.Right, PortableKeyModifiers.Alt));
        Assert.False(Press(document, PortableKeyCode.Escape));
        Assert.Empty(document.Commands);
    }

    class EditorDocument : LanguageServiceBase
    {
        public EditorDocument(ServiceContainer node) : base(node)
        {
        }
    }

    /// <summary>
    /// WriteLine collects lines under a lock, because Trace may call listeners from more than one
    /// thread.
    /// </summary>
    class CapturingListener : TraceListener
    {
        public readonly List<string> Lines = new List<string>();
        public override void Write(string message) { }
        public override void WriteLine(string message) { lock (Lines) Lines.Add(message); }
    }

    [Fact]
    public void EditorErrorsAreLoggedUnderTheDocumentsNode()
    {
        var root = new DocumentHost(new ObjectTree(), null, "Editors");
        var node = LoggerExtensions.ResolveVariable(root, "Build log");
        // A service is made once per name under its node.
        Assert.Same(node, LoggerExtensions.ResolveVariable(root, "Build log"));

        var listener = new CapturingListener();
        // Trace.Listeners is shared by the whole process, so the listener is removed in finally.
        Trace.Listeners.Add(listener);
        try
        {
            var document = new EditorDocument(node);
            document.LogError(new InvalidOperationException("no layout"), "failed to process mouse down");
            Assert.NotNull(document.ToContext());
        }
        finally
        {
            Trace.Listeners.Remove(listener);
        }

        // The line names the node by its path, host name then service name, and is followed by the
        // message and the exception's message.
        Assert.Contains(listener.Lines, l => l.Contains("error: [Editors/Build log] failed to process mouse down: no layout"));
    }
}
