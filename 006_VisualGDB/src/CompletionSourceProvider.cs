/*
 * Creates the code-completion objects that the editor's asynchronous completion pipeline uses for
 * "C/C++ (VisualGDB)" buffers. Three MEF-exported providers supply the three roles: completion
 * source, item manager and commit manager. Each derives from CompletionProviderBase and passes
 * typeof(CodeCompletionSource) to its constructor. Each overrides one factory method that receives
 * the view, the buffer and a CodeSource client. Every override builds a CodeCompletionSource from
 * the client, the buffer and m_VsEditorAdaptersFactoryService, which comes from the base class.
 */
using System.Diagnostics.CodeAnalysis;
using System.ComponentModel.Composition;
using System.Windows.Controls;

using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Utilities;
using Microsoft.VisualStudio.Imaging;
using Microsoft.VisualStudio.Language.Intellisense.AsyncCompletion;
using Microsoft.VisualStudio.Language.Intellisense.AsyncCompletion.Data;
using Microsoft.VisualStudio.Language.StandardClassification;
using Microsoft.VisualStudio.Editor;
using Microsoft.VisualStudio.Text.Tagging;

using ZalmeZa;

[Export(typeof(IAsyncCompletionSourceProvider))]
[Name("VisualGDB IAsyncCompletionSource Provider")]
[ContentType("C/C++ (VisualGDB)")]
internal class CompletionSourceProvider : CompletionProviderBase<IAsyncCompletionSource>, IAsyncCompletionSourceProvider
{
    /// <summary>
    /// The base constructor receives the type of the object that the override below builds.
    /// </summary>
    public CompletionSourceProvider() : base(typeof(CodeCompletionSource))
    {
    }

    protected override IAsyncCompletionSource CreateSource(ITextView textView, Microsoft.VisualStudio.Text.ITextBuffer textBuffer, CodeSource client)
    {
        // Each call builds a new instance, so the object serving as completion source is distinct
        // from the ones built by the item-manager and commit-manager providers.
        return new CodeCompletionSource(client, textBuffer, m_VsEditorAdaptersFactoryService);
    }
}

[Export(typeof(IAsyncCompletionItemManagerProvider))]
[Name("VisualGDB IAsyncCompletionItemManager Provider")]
[ContentType("C/C++ (VisualGDB)")]
internal class CompletionItemManagerProvider : CompletionProviderBase<IAsyncCompletionItemManager>, IAsyncCompletionItemManagerProvider
{
    public CompletionItemManagerProvider() : base(typeof(CodeCompletionSource))
    {
    }

    protected override IAsyncCompletionItemManager CreateItemManager(ITextView textView, Microsoft.VisualStudio.Text.ITextBuffer textBuffer, CodeSource client)
    {
        // The same class serves as item manager, built from the same three arguments as the
        // completion source.
        return new CodeCompletionSource(client, textBuffer, m_VsEditorAdaptersFactoryService);
    }
}

[Export(typeof(IAsyncCompletionCommitManagerProvider))]
[Name("VisualGDB IAsyncCompletionCommitManager Provider")]
[ContentType("C/C++ (VisualGDB)")]
internal class CompletionCommitManagerProvider : CompletionProviderBase<IAsyncCompletionCommitManager>, IAsyncCompletionCommitManagerProvider
{
    public CompletionCommitManagerProvider() : base(typeof(CodeCompletionSource))
    {
    }

    protected override IAsyncCompletionCommitManager CreateCommitManager(ITextView textView, Microsoft.VisualStudio.Text.ITextBuffer textBuffer, CodeSource client)
    {
        // The same class also serves as commit manager, so all three roles run the same
        // CodeCompletionSource code on separate instances.
        return new CodeCompletionSource(client, textBuffer, m_VsEditorAdaptersFactoryService);
    }
}
