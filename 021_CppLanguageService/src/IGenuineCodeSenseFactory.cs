/*
 * Defines the core language service contract, which is disposable and extends
 * ILanguageServiceExtensions. It supplies the parser, tokenizer, commenter, colorable items, image
 * list, code map backend and adaptive reparse settings. A host wrapper is attached through
 * OnWrapperAttached. Per-file ISourceFile extensions are created from IFileExtensionSource
 * clients, and ShouldCancelParse decides per parse reason whether to abandon a parse.
 */
using System;
using System.Collections.Generic;
using CppProjectEngine.Interfaces;
using ZalmeZa.Editor.Bufferization.Stateless;

public interface BaseLanguageService : IDisposable, ILanguageServiceExtensions
{
    IParser Parser { get; }
    CommentSettings Commenter { get; }
    ColorableItem[] ColorableItems { get; }
    ITokenizer GetTokenizer();
    string Name { get; }
    string FormatFilterList { get; }
    ISourceFile CreateSourceFileExtension(IFileExtensionSource client);
    ActivityLog DebugLogger { get; }
    bool SupportsExtendedCompletionInterfaces { get; }
    void OnWrapperAttached(IServiceWrapper wrapper);
    IEnumerable<IImageItem> ExtraImagesForImageList { get; }
    bool SupportAutoBracesAroundSelection { get; }
    IImageListProvider ImageListProvider { get; }
    ICodeMapBackend CodeMapBackend { get; }
    bool SupportsSecondaryParsingThread { get; }
    ReparseSettings AdaptiveReparseSettings { get; }
    bool ShouldCancelParse(Dravidor.LanguageServices.Interfaces.ParseReasonWrapper reason);
    IDisposable SuppressTopLevelBarChanges();
}
