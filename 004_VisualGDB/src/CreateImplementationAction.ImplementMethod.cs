/*
 * Keeps a pending create-implementation action in step with edits. When one of its menu entries is
 * chosen, it writes an empty function definition into the counterpart file. UpdateForEdit moves
 * the stored declaration coordinates through each change and decides whether the action survives.
 * Actions turns the style chosen at creation into one or two ImplementationCodeAction entries, and
 * each entry calls ImplementMethod with fixed flags. ImplementMethod finds the declaration again
 * in fresh code data, re-parses it, formats a definition with widened type names and an optional
 * member initializer list, inserts it, and then retires the action.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Media.TextFormatting;
using ZalmeZa.Editor.Coordinates;
using CppProjectEngine.Interfaces;
using CppEngine;
using CppEngine.Statements;

public partial class CreateImplementationAction
{
    /// <summary>
    /// Checks the edit against the span from the declaration start to its terminating ';'. An edit
    /// after that span leaves everything as it is, and an edit before it only moves the stored
    /// coordinates. An overlapping edit keeps the action only if the declaration still parses. The
    /// error range handed back runs from the function name to the ';'.
    /// </summary>
    public ActionStatus UpdateForEdit(ISourceDocument doc, ChangeInfo change, out ActionOutput result)
    {
        switch (SourceRangeHelpers.Classify(new SourceRange(in_range.InclusiveStart, implementation_start), change))
        {
            case SourceRangeHelpers.RangeRelation.After:
                result = default(ActionOutput);
                return ActionStatus.e;
            // The edit lies earlier in the file, so every stored coordinate is shifted by the same
            // mapping and keeps pointing at the same text.
            case SourceRangeHelpers.RangeRelation.Before:
                {
                    in_range = new SourceRange(SourceRangeHelpers.MapCoordinates(in_range.InclusiveStart, change), SourceRangeHelpers.MapCoordinates(in_range.ExclusiveEnd, change));
                    implementation_start = SourceRangeHelpers.MapCoordinates(implementation_start, change);
                    name_location = SourceRangeHelpers.MapCoordinates(name_location, change);
                    ActionOutput args = new ActionOutput();
                    args.a = new ActionError { Range = new SourceRange(name_location, implementation_start) };
                    result = args;
                    return ActionStatus.c;
                }
            case SourceRangeHelpers.RangeRelation.Overlapping:
                // An edit that touches the first character of the declaration, its last character,
                // or the character just before the ';' falls through to the final return. An edit
                // strictly inside the declaration, such as renaming a parameter, is remapped and
                // checked.
                if (!change.ReplacedRange.Contains(in_range.InclusiveStart) && !change.ReplacedRange.Contains(in_range.ExclusiveEnd + new CoordinateDelta(0, -1)) && !change.ReplacedRange.Contains(implementation_start + new CoordinateDelta(0, -1)))
                {
                    in_range = new SourceRange(SourceRangeHelpers.MapCoordinates(in_range.InclusiveStart, change), SourceRangeHelpers.MapCoordinates(in_range.ExclusiveEnd, change));
                    implementation_start = SourceRangeHelpers.MapCoordinates(implementation_start, change);
                    name_location = SourceRangeHelpers.MapCoordinates(name_location, change);

                    // The remapped span is read again and parsed with the stored name. If the text
                    // is missing or does not parse, the code falls through as it does for a
                    // boundary edit.
                    string current_text = document.TextInRange(new SourceRange(in_range.InclusiveStart, implementation_start), false);
                    if (current_text != null)
                    {
                        TokenSignature changed_content = TokenSignature.Parse(current_text, in_range.InclusiveStart, m_name, true, true);
                        if (changed_content != null && changed_content.Parts != null)
                        {
                            ActionOutput args = new ActionOutput();
                            args.a = new ActionError { Range = new SourceRange(name_location, implementation_start) };

                            result = args;
                            return ActionStatus.c;
                        }
                    }
                }

                break;
        }

        // Reached only by an overlapping edit that either hits a boundary or leaves text that no
        // longer parses.
        result = default(ActionOutput);
        return ActionStatus.a;
    }

    public bool IsSilent
    {
        get { return false; }
    }

    public IEnumerable<ICodeAction> Actions
    {
        get
        {
            // ArgumentsPerLine offers both layouts. InitializerList offers a plain definition and
            // one with member initializers, both with one argument per line. Default and
            // Destructor get a single entry with all arguments on one line.
            switch (mode)
            {
                case ImplementationStyle.ArgumentsPerLine:
                    return new ICodeAction[]
                        {
                            new ImplementationCodeAction(this, true){Caption = "Create implementation for '" + m_name + "' (one argument per line)"},
                            new ImplementationCodeAction(this, false){Caption = "Create implementation for '" + m_name + "' (all arguments on one line)"},
                        };
                case ImplementationStyle.InitializerList:
                    return new ICodeAction[]
                        {
                            new ImplementationCodeAction(this, true){Caption = "Create implementation for '" + m_name + "'"},
                            new ImplementationCodeAction(this, true, true){Caption = "Create implementation and initialization list for '" + m_name + "'"},
                        };
                default:
                    return new ICodeAction[]
                        {
                            new ImplementationCodeAction(this, false){Caption = "Create implementation for '" + m_name + "'"},
                        };
            }
        }
    }

    public void Dispose()
    {
    }

    internal void ImplementMethod(bool argumentsPerLine, bool initializerList)
    {
        // Every failure below is thrown as an Exception and ends in the host's ReportException.
        // Nothing is inserted unless all lookups succeed.
        try
        {
            // Code data is fetched at invocation time instead of reusing the stored entity, so the
            // declaration is looked up in its current state.
            Document2 source_context = context.CodeSense.GetExtendedRdbData(context.Handle, context.FilePath, DependencyFlags.h | DependencyFlags.o | DependencyFlags.q, true);
            if (source_context == null || source_context.t == null || source_context.d1 == null)
                throw new Exception("Cannot fetch entity range information block");

            SourceText sync_ctx = context.CodeSense.ReadSourceText(context.FilePath);
            if (sync_ctx == null)
                throw new Exception("Cannot fetch file contents for " + context.FilePath);

            // The stored start is turned into a character position and then into a byte offset,
            // because FindRange is given byte offsets. The range it returns is converted back with
            // ToCharOffset.
            int declaration_start = document.GetPositionOf(in_range.InclusiveStart);
            declaration_start = sync_ctx.ToByteOffset(declaration_start);
            Document2.EntityIndex.EntityRange range = source_context.FindRange(declaration_start);
            // An empty range is how this method detects that the declaration is gone since the
            // action was offered.
            if (range.EndOffset == range.StartOffset)
                throw new Exception("The specified entity no longer exists in the source file");
            Document2.EntityDeclaration declaration = source_context.x(range.Address);
            if (!SymbolKindExtensions.IsCallable(declaration.b))
                throw new Exception("The specified entity is not a function/method");
            Document2.EntityEntry entry;
            if (!source_context.a.TryGetValue(range.Address, out entry))
                throw new Exception("Cannot determine entity name");

            int start_offset = sync_ctx.ToCharOffset(range.StartOffset);
            int end_offset = sync_ctx.ToCharOffset(range.EndOffset);

            SourceCoordinates stmt_start = document.GetCoordinates(start_offset);
            SourceCoordinates stmt_stop = document.GetCoordinates(end_offset);
            // As in TryCreate, the entity's end is extended to the end of the token that starts
            // one character past it, so the text read includes that whole last token.
            TokenSpan ident_stop = document.GetTokenInfo(stmt_stop.WithCharOffset(stmt_stop.CharOffset + 1));
            if (ident_stop.Start > ident_stop.End)
                throw new Exception("Cannot extract the size of last expression token");
            stmt_stop = stmt_stop.WithCharOffset(ident_stop.End + 1);

            string stmt = document.TextInRange(new SourceRange(stmt_start, stmt_stop), true);
            string sym_name = entry.ShortName;
            // The tilde is dropped so that a destructor's short name matches the name the parser
            // looks for, as TryCreate also does.
            if (sym_name.StartsWith("~"))
                sym_name = sym_name.Substring(1);

            TokenSignature signature = TokenSignature.Parse(stmt, stmt_start, sym_name, true, true);
            if (signature == null || signature.Parts == null)
                throw new Exception("Cannot parse entity declaration");

            string write_ctx = context.FindCounterpartFile(true);

            // The short name used for parsing is replaced by what entry.b returns for these flags,
            // so the written definition carries that name instead.
            signature.SetName(entry.b(MemberFlags.d | MemberFlags.i | MemberFlags.b));

            try
            {
                // Type names in the signature are widened to their declared form. For a token Node
                // whose single declaration is named List::Node, the part after the last '::'
                // matches, so the token becomes List::Node. Tokens with zero or several
                // declarations, or with a different tail, stay as written.
                foreach (TokenSignature.SignaturePart part in signature.Parts)
                {
                    TokenSignature.TokenPart token = part as TokenSignature.TokenPart;
                    if (token != null && token.IsIdentifier)
                    {
                        SourceCoordinates token_location = token.Location;
                        if (SymbolKindExtensions.IsTypeLike(context.GetSymbolAt(token_location).Kind))
                        {
                            EntityReferences[] references = context.FindReferences(token_location, Lexer2.TokenType.Identifier, null, true, ReferenceFilter.b, FindOptions.Declarations, true, EditorContext.ReferenceMode.Default);
                            if (references != null && references.Length == 1 && references[0].Entity.Name != null && SymbolKindExtensions.IsTypeLike(references[0].Entity.Kind))
                            {
                                string final = references[0].UserFriendlyName;
                                int separator = final.LastIndexOf("::");
                                if (separator != -1 && final.Substring(separator + 2) == token.Text)
                                    token.Text = final;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure here is only logged, and the definition is still written with the
                // names as they stand.
                context.Logger.LogException(ex, "while trying to resolve nested type names", ProbeOptions.None);
            }

            TokenSignature.SignatureWriter writer = signature.Format(context.CodeSense.Host, argumentsPerLine, context.Indentation, TokenSignature.OutputMode.Brief, "");

            // The initializer list is built only for the entry that asked for it, only for kind q,
            // and only when declaration.i is not uint.MaxValue, since that field is then used as
            // the lookup key.
            if (initializerList && declaration.b == SymbolKind.q && declaration.i != uint.MaxValue)
            {
                bool first = true;
                // The layout setting decides where the separators go. With trailing commas and
                // members a and b, the lines end as ') :', ' a(),', ' b()'. Otherwise each member
                // opens its own line, as ': a()' and then ', b()'.
                bool trailing_commas = context.CodeSense.Host.Settings.Formatting.NewLines.MemberInitializers == StatementFormattingSettings.MemberInitializerLayout.EndLinesWithCommas;

                // Indent and Unindent bracket the member lines so that they sit one level deeper
                // than the signature.
                writer.Indent();
                Document2.EntityDetails.MemberDetails details;
                if (source_context.d1.b.TryGetValue(declaration.i, out details) && details.c != null)
                    foreach (Document2.EntityDetails.MemberDetails.MemberRelation relation in details.c)
                        if (relation.lcj == SymbolKind.m || relation.lcj == SymbolKind.n)
                        {
                            Document2.EntityEntry member_entry;
                            if (source_context.a.TryGetValue(relation.e, out member_entry))
                            {
                                string member_name = member_entry.ShortName;

                                if (!trailing_commas)
                                    writer.NewLine();

                                if (first)
                                    writer.Append(trailing_commas ? "" : " ", ":");
                                else
                                    writer.Append(trailing_commas ? "" : " ", ",");

                                // Only the first written member gets ':'. A related entry missing
                                // from the name table writes no line and does not use up the
                                // colon.
                                first = false;

                                if (trailing_commas)
                                    writer.NewLine();
                                writer.Append(" ", member_name + "()");
                            }
                        }
                writer.Unindent();
            }

            // The '{' goes on its own line unless the function setting removes new lines. The body
            // is left empty, with '}' on the next line.
            if (context.CodeSense.Host.Settings.Formatting.NewLines.Functions != StatementFormattingSettings.NewLineMode.Remove)
                writer.NewLine();

            writer.Append(" ", "{");
            writer.NewLine();
            writer.Append(null, "}");

            context.InsertLines(write_ctx, -1, writer.GetLines());

            // The entity is remembered as implemented, so TryCreate offers no new action for it, and
            // this action is taken away.
            context.Actions.MarkImplemented(entry);
            context.Actions.Remove(this);
        }
        catch (Exception ex)
        {
            // Any failure in lookup, parsing or insertion is shown through the host. The action
            // then stays in the list, because Remove is never reached.
            context.CodeSense.Host.ReportException(ex);
        }
    }

    /// <summary>
    /// One menu entry. Its two flags are fixed when Actions builds it and are passed unchanged to
    /// ImplementMethod, so choosing an entry does no work of its own.
    /// </summary>
    class ImplementationCodeAction : ICodeAction
    {
        CreateImplementationAction owner;
        bool arguments_per_line, initializer_list;

        public ImplementationCodeAction(CreateImplementationAction owner, bool argumentsPerLine, bool initializerList = false)
        {
            this.owner = owner;
            this.arguments_per_line = argumentsPerLine;
            this.initializer_list = initializerList;
        }

        public ICodeAction[] SubActions
        {
            get { return null; }
        }

        public void Invoke()
        {
            owner.ImplementMethod(arguments_per_line, initializer_list);
        }

        public string Caption { get; internal set; }

        public bool IsEnabled
        {
            get { return true; }
        }
    }
}
