/*
 * Splits a template string into tokens and turns them into a flat list of rule nodes, treating
 * common punctuation as identifier characters. An opening brace starts a nested group, and every
 * other token becomes a leaf. Parse drives the loop and GetNextRule dispatches on the current
 * token. GetGroup calls back into GetNextRule until the matching closing brace. All three share
 * one token cursor that only moves forward and stops at the token count, so reading past the end
 * yields an empty token rather than an exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;

public class TemplateParser
{
    private string _Text;
    private Lexer2.Token[] _Tokens;
    private int _CurrentTokenIndex;

    bool IsTokenIndexOutOfRange { get { return _CurrentTokenIndex >= _Tokens.Length; } }
    bool MoveToNextToken()
    {
        if (IsTokenIndexOutOfRange)
            return false;
        _CurrentTokenIndex++;
        return true;
    }

    /// <summary>
    /// Past the end this returns a default token, which lets GetNextRule and GetGroup inspect the
    /// current token without checking bounds first.
    /// </summary>
    Lexer2.Token CurrentToken { get { return IsTokenIndexOutOfRange ? new Lexer2.Token() : _Tokens[_CurrentTokenIndex]; } }
    class SymbolTokenizer : Lexer
    {
        public SymbolTokenizer()
            : base(null, false)
        {
            // Each of these characters is classified as an identifier character, so symbols come
            // out as Identifier tokens and GetNextRule turns them into Type leaves.
            string list = "!@#$%^&*,./\\~+-=:;|?-";
            for (int i = 0; i < list.Length; i++)
                this._TypeOfTokenChars[list[i]] = Lexer2.TokenType.Identifier;
        }
    }

    TemplateParser(string text, Lexer2.Token[] tokens)
    {
        _Text = text;
        _Tokens = tokens;
    }

    SyntaxNode2 GetNextRule()
    {
        Lexer2.Token token = CurrentToken;
        if (token.Type == Lexer2.TokenType.Bracket && token.GetText(_Text) == "{")
            return GetGroup();
        // This is checked after the brace test because CurrentToken never throws. Returning null
        // here ends both Parse's loop and a group that was never closed.
        if (IsTokenIndexOutOfRange)
            return null;
        SyntaxNode2.LeafNode pattern = new SyntaxNode2.LeafNode();
        {//SyntaxNode2 initializer start
            pattern.Location = token.Start;
        }//SyntaxNode2 initializer end
        pattern.Pattern = token.GetText(_Text);
        // Keyword is the fallback kind, and the token type checked below may change it to String
        // or Type. The cursor advances before that check, so the next call sees the following
        // token.
        pattern.Kind = NodeKind.Keyword;
        SyntaxNode2 result = pattern;
        MoveToNextToken();
        if(token.Type == Lexer2.TokenType.CharacterLiteral || token.Type == Lexer2.TokenType.StringLiteral)
            pattern.Kind = NodeKind.String;
        else if(token.Type == Lexer2.TokenType.Identifier)
            pattern.Kind = NodeKind.Type;

        return result;
    }

    SyntaxNode2.GroupNode GetGroup()
    {
        int startIndex = CurrentToken.Start;

        //Skip opening {
        if (!MoveToNextToken())
            return null;

        List<SyntaxNode2> elements = new List<SyntaxNode2>();
        int insertTextIndex = -1;
        int insertTextAfterElement = -1;
        while (true)
        {
            Lexer2.Token token = CurrentToken;
            if (insertTextIndex < 0)
                insertTextIndex = token.Start;
            if (token.Type == Lexer2.TokenType.Bracket && token.GetText(_Text) == "}")
            {
                // Records where the last element ends: for "{a b}" this is the end of the b token,
                // and for "{}" it is the end of the opening brace itself.
                if (insertTextIndex > 0 && _CurrentTokenIndex > 0)
                    insertTextAfterElement = _Tokens[_CurrentTokenIndex - 1].End;
                MoveToNextToken();
                break;
            }
            SyntaxNode2 e = GetNextRule();
            if (e == null)
                break;
            elements.Add(e);
        }

        SyntaxNode2.GroupNode result = new SyntaxNode2.GroupNode(elements.ToArray(), insertTextIndex, insertTextAfterElement);
        {//SyntaxNode2 initializer start
            result.Location = startIndex;
        }//SyntaxNode2 initializer end
        return result;
    }

    public static SyntaxNode2[] Parse(string text)
    {
        SymbolTokenizer tokenizer = new SymbolTokenizer();
        Lexer2.TokenType firstChar = Lexer2.TokenType.Whitespace;
        var tokens = tokenizer.Tokenize(text, ref firstChar, false);
        TemplateParser parser = new TemplateParser(text, tokens);
        List<SyntaxNode2> rules = new List<SyntaxNode2>();
        while (true)
        {
            var rule = parser.GetNextRule();
            if (rule == null)
                break;
            rules.Add(rule);
        }
        return rules.ToArray();
    }
}
