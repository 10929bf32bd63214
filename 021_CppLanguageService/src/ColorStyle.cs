/*
 * Maps token categories to color style numbers, and several names share one value, so Unknown and
 * None, Identifier and Keyword, and Number and Literal cannot be told apart at run time.
 */
using ZalmeZa.Editor.Bufferization.Stateless;
using System;

public enum ColorStyle
{
    Unknown = 0,
    None = 0,
    Identifier = 1,
    Keyword = 1,
    Number = 2,
    Literal = 2,
    String = 3,
    Character = 4,
    Operator = 5,
    Comma = 6,
    Semicolon = 7,
    OpenParen = 8,
    CloseParen = 9,
    OpenBrace = 10,
    CloseBrace = 11,
    OpenBracket = 12,
    CloseBracket = 13,
    Comment = 14,
    Preprocessor = 15,
    Whitespace = 16,
    Directive = 17,
    /// <summary>
    /// Newline shares 17 with Directive, so a switch cannot give them separate cases.
    /// </summary>
    Newline = 17,
    Dot = 18,
    Arrow = 19,
    Colon = 20,
    Question = 21,
    Assign = 22,
    Tilde = 23,
    Pointer = 24,
    Ampersand = 25,
    Pipe = 26
}
