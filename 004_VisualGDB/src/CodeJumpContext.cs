/*
 * Bundles a search starter, an untyped owner object and a documentation summary into one holder
 * whose read-only fields are set once in the constructor.
 */
using CppProjectEngine.CodeJumps;
using CppProjectEngine.Interfaces;

public class CodeJumpContext
{
    public readonly ICodeJumpsSearchStarter SearchStarter;
    public readonly object Owner;
    public readonly DocumentationSummary DocumentationSummary;

    public CodeJumpContext(ICodeJumpsSearchStarter searchStarter, object owner, DocumentationSummary documentationSummary)
    {
        this.SearchStarter = searchStarter;
        this.Owner = owner;
        this.DocumentationSummary = documentationSummary;
    }
}
