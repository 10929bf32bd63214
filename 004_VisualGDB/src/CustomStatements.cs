/*
 * A recursive-descent parser for C and C++ declaration-level statements (brace blocks,
 * class/struct/union, typedef, template, enum and namespace), plus the pass that lays out their
 * braces and indentation in an EditBuffer. Each static parse method expects the reader to stand on
 * its keyword or opening brace and consumes tokens with Advance. It returns null when the tokens
 * run out or a nested parse fails, and it throws SyntaxException on a token it cannot accept. Most
 * Format overrides first call base.Format and then format their body, sometimes one indent level
 * deeper. StatementBlock.FormatBlockBraces holds the brace-placement rules used through
 * FormatBody.
 */
using System.Collections.Generic;
using CppEngine.Statements;
using ZalmeZa.Editor.Coordinates;
using TokenInfo = LexerExtensions.TokenInfo;
using NewLineMode = CppEngine.Statements.StatementFormattingSettings.NewLineMode;

/// <summary>
/// A block of statements enclosed in braces. May end without a closing brace.
/// </summary>
public class StatementBlock : SyntaxNode
{
	/// <summary>
	/// Filled by ParseBlock in source order and created empty by the constructor. FormatBody
	/// formats each entry at the inner indent.
	/// </summary>
	public List<SyntaxNode> Statements;
	/// <summary>
	/// When set, brace placement uses IndentCaseBraces instead of IndentBraces.
	/// </summary>
	public bool IsCaseBlock;

	private TokenInfo openingBrace;
	private TokenInfo closingBrace;
	/// <summary>
	/// Set only when a compact reader fails to parse a statement before the closing brace. The
	/// block is then returned, and closingBrace holds whatever token the reader stood on.
	/// </summary>
	private bool reachedEnd;

	public override bool IsUnterminated
	{
		get
		{
			return reachedEnd;
		}
	}

	/// <summary>
	/// The reader must stand on the opening brace, which is recorded without checking its value.
	/// Statements are parsed until a "}" token. A failed statement aborts with null, unless
	/// reader.isCompact is set, in which case the partial block is kept and marked unterminated.
	/// The closing token is then recorded and consumed. The result of that last Advance is ignored,
	/// so a block that ends the input is still returned.
	/// </summary>
	internal static StatementBlock ParseBlock(StatementReader reader)
	{
		StatementBlock ret = new StatementBlock();
		ret.openingBrace = reader.CurrentToken;
		// With no token after the opening brace there is no block to return.
		if (!reader.Advance())
			return null;

		while (true)
		{
			if (reader.CurrentToken.Value == "}")
				break;

			SyntaxNode statement = reader.ParseStatement();
			if (statement == null)
			{
				if (reader.isCompact)
				{
					ret.reachedEnd = true;
					break;
				}
				return null;
			}

			ret.Statements.Add(statement);
		}

		ret.closingBrace = reader.CurrentToken;
		reader.Advance();
		return ret;
	}

	public override TokenInfo FirstToken
	{
		get
		{
			return openingBrace;
		}
	}

	public override TokenInfo LastToken
	{
		get
		{
			return closingBrace;
		}
	}

	public override IEnumerable<SyntaxNode> EnumerateChildren()
	{
		return Statements;
	}

	public static void FormatBlockBraces(StatementFormattingSettings settings, int indent, EditBuffer buffer, bool isEmpty, TokenInfo opening, TokenInfo closing, NewLineMode newLineMode, bool isCaseBlock)
	{
		bool indentBraces = isCaseBlock ? settings.Indentation.IndentCaseBraces : settings.Indentation.IndentBraces;
		bool done = false;

		// Braces on one line are left as they are when the dialect is not NewCode or the mode is
		// Keep. Only an empty block is touched: its inside gets one space or none (per
		// BetweenEmptyBraces), and its opening brace gets one space before it, or is indented if
		// it starts the line.
		if (ReferenceEquals(opening.Line, closing.Line))
		{
			if (buffer.Dialect != Dialect.NewCode || newLineMode == NewLineMode.Keep)
			{
				if (isEmpty)
				{
					buffer.MoveToWhitespace(closing, settings.Spacing.BetweenEmptyBraces ? " " : "");
					if (!opening.IsFirstToken)
						buffer.MoveToWhitespace(opening, " ");
					else
						buffer.MoveToLineStart(opening, indent);
				}
				done = true;
			}
		}

		// The opening brace follows newLineMode. Remove joins it to the previous token with a
		// space, and Add puts it on a new line. Keep leaves it on its own line if it already
		// starts one, and otherwise puts a single space before it. The closing brace always goes
		// on a new line at the same level. For example, indent 1 with brace indentation on places
		// both braces at level 2.
		if (!done)
		{
			if (newLineMode == NewLineMode.Remove)
				buffer.MoveToWhitespace(opening, " ");
			else if (newLineMode == NewLineMode.Add)
				buffer.MoveToNewLine(opening, indent + (indentBraces ? 1 : 0));
			else if (opening.IsFirstToken)
				buffer.MoveToLineStart(opening, indent + (indentBraces ? 1 : 0));
			else
				buffer.MoveToWhitespace(opening, " ");

			buffer.MoveToNewLine(closing, indent + (indentBraces ? 1 : 0));
		}
	}

	public void FormatBody(StatementFormattingSettings settings, int indent, EditBuffer buffer, NewLineMode newLineMode, int contentIndent)
	{
		// A block counts as empty when its list is null or has no statements.
		FormatBlockBraces(settings, indent, buffer, Statements == null || Statements.Count == 0, openingBrace, closingBrace, newLineMode, IsCaseBlock);
		if (Statements != null)
		{
			// contentIndent is passed in by the caller as 0 or 1 from a settings flag. For
			// example, indent 2 with contentIndent 1 formats the statements at level 3.
			int innerIndent = indent + contentIndent;
			// The first statement is moved off the brace's line only when the setting is on and
			// the block already spans more than one line. Single-line blocks keep their shape.
			if (settings.NewLines.AfterOpeningBrace && Statements.Count != 0 && ReferenceEquals(Statements[0].FirstToken.Line, openingBrace.Line) && !ReferenceEquals(openingBrace.Line, closingBrace.Line))
				buffer.MoveToNewLine(Statements[0].FirstToken, innerIndent);

			foreach (SyntaxNode statement in Statements)
				statement.Format(settings, innerIndent, buffer);
		}
	}

	public override void Format(StatementFormattingSettings settings, int indent, EditBuffer buffer)
	{
		base.Format(settings, indent, buffer);
		// Plain blocks always pass Keep, so the line breaks around their braces are never added or
		// removed here.
		FormatBody(settings, indent, buffer, NewLineMode.Keep, settings.Indentation.IndentBlockContents ? 1 : 0);
	}

	public StatementBlock()
	{
		Statements = new List<SyntaxNode>();
	}
}

/// <summary>
/// A class or struct or union declaration.
/// </summary>
public class ClassDeclaration : TypeDeclaration
{
	/// <summary>
	/// Null for a declaration ended by ';' without a body, such as a forward declaration.
	/// </summary>
	public StatementBlock Body;
	public Expression BaseClasses;
	/// <summary>
	/// Left at its default value when there is no base-class list.
	/// </summary>
	public TokenInfo ColonToken;

	public ClassDeclaration(TokenInfo keyword, Expression name, StatementBlock body, Expression declarators, TokenInfo terminator, Expression baseClasses, TokenInfo colonToken)
		: base(keyword, name, declarators, terminator)
	{
		Body = body;
		BaseClasses = baseClasses;
		ColonToken = colonToken;
	}

	public override SourceCoordinates BodyStart
	{
		get
		{
			StatementBlock body = Body;
			if (body == null)
				return SourceCoordinates.Invalid;
			// Both body positions are the start of a brace token. They are Invalid when there is
			// no body.
			return body.FirstToken.Start;
		}
	}

	public override SourceCoordinates BodyEnd
	{
		get
		{
			StatementBlock body = Body;
			if (body == null)
				return SourceCoordinates.Invalid;
			return body.LastToken.Start;
		}
	}

	/// <summary>
	/// The reader must stand on class, struct or union. The parse reads a name (qualified names and
	/// final allowed), then an optional ':' base list, then either ';' or a braced body with
	/// optional declarators and a terminator. For example, "struct S : B { int x; } s;" gives name
	/// S, bases B, a body with one statement, declarators s and terminator ';'.
	/// </summary>
	internal static ClassDeclaration ParseClassOrStruct(StatementReader reader)
	{
		TokenInfo keyword = reader.CurrentToken;
		TokenInfo colon = default(TokenInfo);
		Expression baseClasses = null;

		if (!reader.Advance())
			return null;

		Expression name = Expression.Parse(reader, Expression.ExpressionFlags.StopAtBrace | Expression.ExpressionFlags.AllowQualified | Expression.ExpressionFlags.AllowFinal);
		if (name == null)
			return null;

		if (reader.CurrentToken.Value == ":")
		{
			colon = reader.CurrentToken;
			if (!reader.Advance())
				return null;

			baseClasses = Expression.Parse(reader, Expression.ExpressionFlags.StopAtBrace | Expression.ExpressionFlags.AllowQualified);
			if (baseClasses == null)
				return null;
		}

		TokenInfo terminator;
		if (reader.CurrentToken.Value == ";")
		{
			terminator = reader.CurrentToken;
			reader.Advance();
			return new ClassDeclaration(keyword, name, null, null, terminator, baseClasses, colon);
		}

		// Any other token here is a hard error rather than a null result.
		if (reader.CurrentToken.Value != "{")
			throw new SyntaxException(reader.CurrentToken, "Invalid " + keyword.Value + " statement: expected '{' or ';'");

		StatementBlock body = StatementBlock.ParseBlock(reader);
		if (body == null)
			return null;

		Expression declarators = null;
		// Declarators are parsed only when the current token is not ';' and input remains. The
		// terminator is then whatever token is current; it is not checked to be ';'.
		if (reader.CurrentToken.Value != ";" && !reader.IsEnd)
		{
			declarators = Expression.Parse(reader, Expression.ExpressionFlags.StopAtBrace);
			if (declarators == null)
				return null;
		}

		terminator = reader.CurrentToken;
		reader.Advance();
		return new ClassDeclaration(keyword, name, body, declarators, terminator, baseClasses, colon);
	}

	public override IEnumerable<SyntaxNode> EnumerateChildren()
	{
		// Only the body is visited. Name, bases and declarators are not children.
		if (Body != null)
			yield return Body;
	}
}

/// <summary>
/// A typedef followed by a class/struct/union, an enum or a plain declaration.
/// </summary>
public class TypedefDeclaration : SyntaxNode
{
	private TokenInfo keyword;
	private SyntaxNode target;

	public TypedefDeclaration(TokenInfo keyword, SyntaxNode target)
	{
		this.keyword = keyword;
		this.target = target;
	}

	/// <summary>
	/// The token after typedef picks the parser: class, struct and union use the class parser, enum
	/// uses the enum parser, and anything else, such as "typedef int T;", is parsed as an ordinary
	/// statement. A null from the inner parser is passed on.
	/// </summary>
	internal static TypedefDeclaration ParseTypedef(StatementReader reader)
	{
		if (reader.CurrentToken.Value != "typedef")
			throw new SyntaxException(reader.CurrentToken, "Expected a 'typedef' keyword");

		TokenInfo opKeyword = reader.CurrentToken;

		if (!reader.Advance())
			return null;

		SyntaxNode statement;

		switch (reader.CurrentToken.Value)
		{
			case "class":
			case "struct":
			case "union":
				statement = ClassDeclaration.ParseClassOrStruct(reader);
				break;
			case "enum":
				statement = EnumDeclaration.ParseEnum(reader);
				break;
			default:
				statement = ExpressionStatement.ParseStatement(reader);
				break;
		}

		if (statement == null)
			return null;

		return new TypedefDeclaration(opKeyword, statement);
	}

	public override TokenInfo FirstToken
	{
		get
		{
			return keyword;
		}
	}

	public override TokenInfo LastToken
	{
		get
		{
			return target.LastToken;
		}
	}

	public override IEnumerable<SyntaxNode> EnumerateChildren()
	{
		yield return target;
	}

	public override void Format(StatementFormattingSettings settings, int indent, EditBuffer buffer)
	{
		base.Format(settings, indent, buffer);
		if (target != null)
		{
			// A target that starts on a later line than the typedef keyword gets one extra indent
			// level.
			if (!ReferenceEquals(target.FirstToken.Line, keyword.Line))
				indent++;

			target.Format(settings, indent, buffer);
		}
	}
}

/// <summary>
/// A template. Begins with <code>template</code>, has an optional parameter list and a declaration.
/// </summary>
public class TemplateDeclaration : SyntaxNode
{
	private TokenInfo keyword;
	private ExpressionNode parameters;
	private SyntaxNode statement;

	public TemplateDeclaration(TokenInfo keyword, ExpressionNode parameters, SyntaxNode statement)
	{
		this.keyword = keyword;
		this.parameters = parameters;
		this.statement = statement;
	}

	internal static SyntaxNode ParseTemplate(StatementReader reader)
	{
		// With the reader's isEnabled flag off, the template keyword gets no special handling and
		// the whole construct is parsed as an ordinary statement.
		if (!reader.isEnabled)
			return ExpressionStatement.ParseStatement(reader);

		if (reader.CurrentToken.Value != "template")
			throw new SyntaxException(reader.CurrentToken, "Expected a 'template' keyword");

		TokenInfo opKeyword = reader.CurrentToken;

		if (!reader.Advance())
			return null;

		ExpressionNode declaration = null;

		// The parameter list is optional and is parsed only when '<' follows the keyword, so
		// "template class X<int>;" goes straight to the inner statement.
		if (reader.CurrentToken.Value == "<")
		{
			declaration = ExpressionNode.Parse(reader, TemplateParseFlags.AlwaysEnclose);
			if (declaration == null)
				return null;
		}

		// The declaration is parsed with reader.ParseStatement, so any statement the reader
		// accepts may follow.
		SyntaxNode inner = reader.ParseStatement();
		if (inner == null)
			return null;

		return new TemplateDeclaration(opKeyword, declaration, inner);
	}

	public override TokenInfo FirstToken
	{
		get
		{
			return keyword;
		}
	}

	public override TokenInfo LastToken
	{
		get
		{
			return statement.LastToken;
		}
	}

	public override IEnumerable<SyntaxNode> EnumerateChildren()
	{
		yield return statement;
	}

	public override void Format(StatementFormattingSettings settings, int indent, EditBuffer buffer)
	{
		base.Format(settings, indent, buffer);
		if (statement != null)
		{
			// The bumped indent is also the one passed to parameters.ApplySpacing below, so the
			// parameters are spaced at the same level as the inner statement.
			if (!ReferenceEquals(statement.FirstToken.Line, keyword.Line) && !settings.Indentation.DoNotIndentTemplateContents)
				indent++;

			statement.Format(settings, indent, buffer);
		}

		if (parameters != null)
			parameters.ApplySpacing(this, null, settings, indent, buffer);
	}
}

/// <summary>
/// An enum declaration, optionally an 'enum class'.
/// </summary>
public class EnumDeclaration : TypeDeclaration
{
	public BraceBlock Body;

	public EnumDeclaration(TokenInfo keyword, Expression name, BraceBlock body, Expression declarators, TokenInfo terminator)
		: base(keyword, name, declarators, terminator)
	{
		Body = body;
	}

	public override IEnumerable<SyntaxNode> EnumerateChildren()
	{
		// Enumerators are not exposed as children; the body is a BraceBlock, not a StatementBlock.
		yield break;
	}

	internal static EnumDeclaration ParseEnum(StatementReader reader)
	{
		TokenInfo keyword = reader.CurrentToken;
		if (!reader.Advance())
			return null;

		// 'class' after 'enum' is skipped only in C++. In plain C, 'class' is left in place and
		// becomes part of the name expression.
		if (reader.CurrentToken.Value == "class" && reader.isEnabled)
		{
			if (!reader.Advance())
				return null;
		}

		Expression name = Expression.Parse(reader, Expression.ExpressionFlags.StopAtBrace | Expression.ExpressionFlags.AllowQualified);
		if (name == null)
			return null;

		BraceBlock body = null;
		if (reader.CurrentToken.Value == "{")
		{
			body = BraceBlock.Parse(default(TokenInfo), reader);
			if (body == null)
				return null;
		}

		Expression declarators = null;
		// Unlike the class parser, there is no end-of-input check here. Declarators are parsed
		// whenever the current token is not ';'.
		if (reader.CurrentToken.Value != ";")
		{
			declarators = Expression.Parse(reader, Expression.ExpressionFlags.StopAtBrace);
			if (declarators == null)
				return null;
		}

		TokenInfo terminator = reader.CurrentToken;
		reader.Advance();
		return new EnumDeclaration(keyword, name, body, declarators, terminator);
	}

	public override SourceCoordinates NameStart
	{
		get
		{
			Expression name = TypeName;
			if (name == null)
				return SourceCoordinates.Invalid;
			// This reports the end of the name's last token, not its start. It is Invalid when
			// there is no name.
			return name.LastToken.End;
		}
	}

	public override SourceCoordinates BodyStart
	{
		get
		{
			BraceBlock body = Body;
			if (body == null)
				return SourceCoordinates.Invalid;
			return body.OpeningBrace.Start;
		}
	}

	public override SourceCoordinates BodyEnd
	{
		get
		{
			BraceBlock body = Body;
			if (body == null)
				return SourceCoordinates.Invalid;
			return body.ClosingBrace.Start;
		}
	}

	public override void Format(StatementFormattingSettings settings, int indent, EditBuffer buffer)
	{
		base.Format(settings, indent, buffer);
		if (Body != null)
		{
			// NewCode buffers use the NewTypes setting; all other dialects use Types.
			NewLineMode newLine = buffer.Dialect == Dialect.NewCode ? settings.NewLines.NewTypes : settings.NewLines.Types;
			Body.Format(this, settings, null, indent, buffer, settings.Spacing.EnumValueAlignment, newLine);
		}

		if (Declarators != null)
			Declarators.ApplySpacing(this, null, settings, indent, buffer);
	}
}

/// <summary>
/// A namespace with an optional name and a body.
/// </summary>
public class NamespaceDeclaration : SyntaxNode
{
	private TokenInfo keyword;
	private Expression name;
	private StatementBlock body;

	public NamespaceDeclaration(TokenInfo keyword, Expression name, StatementBlock body)
	{
		this.keyword = keyword;
		this.name = name;
		this.body = body;
	}

	internal static NamespaceDeclaration ParseNamespace(StatementReader reader)
	{
		if (reader.CurrentToken.Value != "namespace")
			throw new SyntaxException(reader.CurrentToken, "Expected a 'namespace' keyword");

		TokenInfo opKeyword = reader.CurrentToken;

		if (!reader.Advance())
			return null;

		Expression namespaceName = null;

		// A '{' straight after the keyword makes a namespace with no name, and name stays null.
		if (reader.CurrentToken.Value != "{")
		{
			namespaceName = Expression.Parse(reader, Expression.ExpressionFlags.AllowQualified);
			if (namespaceName == null)
				return null;
		}

		StatementBlock namespaceScope = StatementBlock.ParseBlock(reader);
		if (namespaceScope == null)
			return null;

		return new NamespaceDeclaration(opKeyword, namespaceName, namespaceScope);
	}

	public override TokenInfo FirstToken
	{
		get
		{
			return keyword;
		}
	}

	public override TokenInfo LastToken
	{
		get
		{
			return body.LastToken;
		}
	}

	public override IEnumerable<SyntaxNode> EnumerateChildren()
	{
		yield return body;
	}

	public override void Format(StatementFormattingSettings settings, int indent, EditBuffer buffer)
	{
		base.Format(settings, indent, buffer);
		if (body != null)
		{
			bool newCode = buffer.Dialect == Dialect.NewCode;
			// Namespaces use their own brace line setting (NewNamespaces for NewCode, Namespaces
			// otherwise) and their own content-indent flag.
			body.FormatBody(settings, indent, buffer, newCode ? settings.NewLines.NewNamespaces : settings.NewLines.Namespaces, settings.Indentation.IndentNamespaceContents ? 1 : 0);
		}
	}
}
