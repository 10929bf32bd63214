/*
 * Decides whether the callable symbol under the cursor is a bare declaration that should get a
 * create-implementation action, and records where that declaration lies. TryCreate measures the
 * declaration text and scans forward from its end for a ';' with no brace before it. It then
 * parses the signature to find the name and picks an ImplementationStyle from the symbol kind and
 * the signature shape. UpdateForEdit later moves the recorded positions, and ContainsCoordinates
 * and ImplementMethod read them.
 */
using System;
using System.Windows.Controls;
using System.Windows.Media.TextFormatting;
using ZalmeZa.Editor.Coordinates;
using CppProjectEngine.Interfaces;
using CppEngine;

public partial class CreateImplementationAction : CodeActionBase, IEditAwareAction, IActionProvider, IDisposable
{
    /// <summary>
    /// Chosen once in TryCreate. Kind q gives InitializerList, or Destructor when the name has a
    /// tilde. Other kinds give ArgumentsPerLine when HasMultipleBracketArgs is set, and Default
    /// otherwise.
    /// </summary>
    enum ImplementationStyle
    {
        Default,
        ArgumentsPerLine,
        InitializerList,
        Destructor
    }

    /// <summary>
    /// Ends just past the entity's last token; the ';' found by the scan lies at or after that end.
    /// </summary>
    SourceRange in_range;
    SourceCoordinates implementation_start, name_location; //End of the declaration, location of the name
    Document2.EntityEntry entity;
    readonly ISourceDocument document;
    EditorContext context;
    string m_name;
    ImplementationStyle mode;

    CreateImplementationAction(SourceRange range, SourceCoordinates implementationStart, SourceCoordinates nameLocation, Document2.EntityEntry entity, ISourceDocument document, EditorContext context, string name, ImplementationStyle style)
    {
        in_range = range;
        implementation_start = implementationStart;
        this.entity = entity;
        this.document = document;
        this.context = context;
        m_name = name;
        name_location = nameLocation;
        mode = style;
    }

    public static CodeActionBase TryCreate(EditorContext context, ResolveContext resolve, ISourceDocument document, SourceCoordinates position, out ActionError error)
    {
        error = default(ActionError);
        try
        {
            if (!SymbolKindExtensions.IsCallable(resolve.Kind))
                return null;

            // The reported end is moved to one past the end of the token that starts right after
            // it. A span whose Start exceeds End means there is no such token, and then no action
            // is offered.
            SourceCoordinates stmt_end = resolve.ToCoordinates(resolve.Range.EndOffset);
            if (!stmt_end.Valid)
                return null;

            TokenSpan ident_stop = document.GetTokenInfo(stmt_end.WithCharOffset(stmt_end.CharOffset + 1));
            if (ident_stop.Start > ident_stop.End)
                return null;

            stmt_end.CharOffset = ident_stop.End + 1;

            SourceRange whole = new SourceRange(resolve.ToCoordinates(resolve.Range.StartOffset), stmt_end);
            // No action is offered if another action already occupies the span or if the entity is
            // already recorded as implemented.
            if (!context.Actions.IsFree(whole))
                return null;

            if (context.Actions.HasImplementation(resolve.Entity.k))
                return null;

            string decl_text = document.TextInRange(whole, true);
            SourceCoordinates decl_end = SourceCoordinates.Invalid;

            // Scans forward from the end of the declaration. A '{' or '}' reached before any ';'
            // means no action, and the first ';' sets decl_end. If the scan ends with neither,
            // decl_end stays Invalid and the check below returns null.
            using (SyntaxSessions.ScanCursor cursor = context.CreateScanCursor(stmt_end.Line, stmt_end.CharOffset, (TextDocument2)document, null))
                foreach (SyntaxSessions.ScanToken token in cursor.Scan(true, stmt_end.CharOffset, -1, false))
                {
                    string token_text = cursor.GetText(token);
                    if (token_text == "{" || token_text == "}")
                        return null;
                    else if (token_text == ";")
                    {
                        decl_end = token.Start;
                        break;
                    }
                }

            if (!decl_end.Valid)
                return null;

            string sym_name = resolve.Entity.ShortName;
            bool is_destructor = false;
            if (sym_name.StartsWith("~"))
            {
                is_destructor = true;
                sym_name = sym_name.Substring(1);
            }

            TokenSignature signature = TokenSignature.Parse(decl_text, whole.InclusiveStart, sym_name, true, true);
            if (signature == null || signature.Parts == null)
                return null;

            // The name part's location starts the error range, and UpdateForEdit remaps it after
            // each edit.
            TokenSignature.NamePart name_part = ArrayComparer.FirstOrDefaultWhere<TokenSignature.SignaturePart>(signature.Parts, part => part is TokenSignature.NamePart, null) as TokenSignature.NamePart;
            if (name_part == null || !name_part.Location.Valid)
                return null;

            ImplementationStyle style;
            if (resolve.Kind == SymbolKind.q)
                style = is_destructor ? ImplementationStyle.Destructor : ImplementationStyle.InitializerList;
            else
                style = signature.HasMultipleBracketArgs ? ImplementationStyle.ArgumentsPerLine : ImplementationStyle.Default;

            // This is the same range, from the name to the ';', that UpdateForEdit rebuilds after
            // each edit.
            error = new ActionError { Range = new SourceRange(name_part.Location, decl_end) };

            return new CreateImplementationAction(whole, decl_end, name_part.Location, resolve.Entity, document, context, name_part.Text, style);
        }
        catch
        {
            // Any exception yields no action and a default error instead of propagating to the
            // caller.
            error = default(ActionError);
            return null;
        }
    }

    public bool ContainsCoordinates(SourceCoordinates position)
    {
        // Both ends are inclusive, so a position on the ';' itself counts as inside.
        return position >= in_range.InclusiveStart && position <= implementation_start;
    }
}
