using System;
using System.ComponentModel.Composition;
using Microsoft.VisualStudio.Editor;
using Microsoft.VisualStudio.Text.Editor;

/// <summary>
/// The common part of the completion source, item manager and commit manager providers: each text
/// view of a buffer that the language service handles (its CodeSource is stored in the buffer's
/// properties) gets one object of the implementation type, created by the first provider that the
/// editor asks and kept in the view's properties, so the same object serves all three roles.
/// </summary>
internal abstract class CompletionProviderBase<T> where T : class
{
    [Import]
    protected IVsEditorAdaptersFactoryService m_VsEditorAdaptersFactoryService = null;

    readonly Type _ImplementationType;

    protected CompletionProviderBase(Type implementationType)
    {
        _ImplementationType = implementationType;
    }

    // A provider overrides the one of these that matches its role. The buffer is the editor's
    // (Microsoft.VisualStudio.Text), named in full because part 005 declares another ITextBuffer
    // in the global namespace.
    protected virtual T CreateSource(ITextView textView, Microsoft.VisualStudio.Text.ITextBuffer textBuffer, CodeSource client) => null;
    protected virtual T CreateItemManager(ITextView textView, Microsoft.VisualStudio.Text.ITextBuffer textBuffer, CodeSource client) => null;
    protected virtual T CreateCommitManager(ITextView textView, Microsoft.VisualStudio.Text.ITextBuffer textBuffer, CodeSource client) => null;

    /// <summary>
    /// Null for a view whose buffer has no CodeSource (a file that the language service does not
    /// handle), so the editor uses its other providers.
    /// </summary>
    public T GetOrCreate(ITextView textView)
    {
        var buffer = textView.TextBuffer;
        if (!buffer.Properties.TryGetProperty(typeof(CodeSource), out CodeSource client) || client == null)
            return null;

        if (textView.Properties.TryGetProperty(_ImplementationType, out object existing) && existing is T shared)
            return shared;

        var created = CreateSource(textView, buffer, client) ?? CreateItemManager(textView, buffer, client) ?? CreateCommitManager(textView, buffer, client);
        if (created != null)
            textView.Properties[_ImplementationType] = created;
        return created;
    }
}
