/// <summary>
/// Chooses a resolution handler for each reference request by testing its runtime type in a fixed
/// order, and hands anything unmatched to the base router.
/// </summary>
internal class RequestRouter : RequestRouterBase
{
    public override ReferenceResolution CreateHandler(BuildContext context, ReferenceRequest request)
    {
        // Throws InvalidCastException unless the context is a CompilationHost.
        CompilationHost host = (CompilationHost)context;

        LibraryDescriptor library = request as LibraryDescriptor;
        if (library != null)
        {
            // Only a target type of exactly "STATIC_LIBRARY" gets a LibraryHandler; other
            // libraries fall back to the base router.
            if (library.Target.type == "STATIC_LIBRARY")
                return new LibraryHandler(host, library, false);
            return base.CreateHandler(context, request);
        }

        FileItem file = request as FileItem;
        if (file != null)
            return new FileHandler(host, file);

        FolderItem folder = request as FolderItem;
        if (folder != null)
            return new FolderHandler(host, folder);

        ReferenceItem reference = request as ReferenceItem;
        if (reference != null)
            return host.CreateReferenceHandler(reference);

        SymbolReference symbol = request as SymbolReference;
        if (symbol != null)
        {
            SymbolInfo info;
            // A SymbolHandler is used only when the qualified name is found in the host's symbol
            // table. A null name, a missing table or an absent entry falls through to TypeHandler.
            if (symbol.Descriptor.QualifiedName != null && host.SymbolTable != null && host.SymbolTable.Entries.TryGetValue(symbol.Descriptor.QualifiedName, out info))
                return new SymbolHandler(host, symbol);
            return new TypeHandler(host, symbol, false);
        }

        return base.CreateHandler(context, request);
    }
}
