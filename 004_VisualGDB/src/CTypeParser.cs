/*
 * Turns C type name text, as a debugger reports it, into a TypeDescriptor that gives the kind,
 * size and signedness. Parse tokenizes the text with a Tokenizer configured by CTokenSettings,
 * then hands the whole token range to MatchRange. MatchRange tries its cases in a fixed order: a
 * parenthesized group, a trailing array bracket, a reference, a pointer, and then a run of plain
 * words. Every size comes from the PrimitiveTypeSizes argument, except for intN_t names, which
 * carry their own size. A null name, missing tokens or any exception gives UnknownType.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

public class CTypeParser
{
    /// <summary>
    /// The tokenizer pairs brackets by position in these strings, so each open bracket must sit at
    /// the same index as its closing partner. Digits count as word characters, so an array length
    /// such as 16 becomes a Word token.
    /// </summary>
    private class CTokenSettings : Tokenizer.ITokenizerSettings
    {
        public string WordChars
        {
            get { return "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789_"; }
        }

        public string OpenBrackets
        {
            get { return "<[{("; }
        }

        public string CloseBrackets
        {
            get { return ">]})"; }
        }
    }

	/// <summary>
	/// Maps one token to a coarse kind: float and double also map to Int. An unrecognized name
	/// leaves kind as the caller set it.
	/// </summary>
	private void GuessKind(ref TypeDescriptor.PrimitiveKind kind, string typeName)
	{
		if (typeName == "char")
			kind = TypeDescriptor.PrimitiveKind.Char;
		else if (typeName == "wchar_t")
			kind = TypeDescriptor.PrimitiveKind.WideChar;
		else if (typeName == "int" || typeName == "unsigned" || typeName == "double" || typeName == "float" || IsSizedIntegerName(typeName))
			kind = TypeDescriptor.PrimitiveKind.Int;
	}

	/// <summary>
	/// Worked example: "uint16_t" loses its leading 'u' to become "int16_t", index 3 is the digit
	/// '1', and the name ends in "_t", so the result is true. For "int_t", index 3 is '_', so the
	/// result is false.
	/// </summary>
	private bool IsSizedIntegerName(string name)
	{
		int start = 0;
		if (name.StartsWith("u")) start++;
		string newName = name.Substring(start); //Remove 'unsigned' specifier

		if (newName.StartsWith("int") && newName.Length > 3 && char.IsDigit(newName[3]) && newName.EndsWith("_t"))	//Check for int16_t or uint16_t
			return true;
		return false;
	}
	
	/// <summary>
	/// Group 1 holds the prefix and group 2 the bit count. MatchRange divides the bit count by 8,
	/// so "uint64_t" becomes unsigned with size 8.
	/// </summary>
	static readonly Regex IntNumberParser = new Regex("^(int|uint)([0-9]+)_t$");

	/// <summary>
	/// index and last are inclusive token indexes. Example: "int (*)[4]" gives the tokens int ( * )
	/// [ 4 ]. The first top-level '(' is at 1 and its pair is at 3, so the recursion looks only at
	/// token 2, a '*', and returns a pointer whose Target is None.
	/// </summary>
	private TypeDescriptor MatchRange(Tokenizer.Token[] tokens, int index, int last, GdbSession2.PrimitiveTypeSizes li) {
		int c = Tokenizer.FindNext(tokens, index, last, delegate(Tokenizer.Token t) { return t.IsBracketChar('('); });
		if (c != -1)
		{
			return MatchRange(tokens, c + 1, tokens[c].PairIndex - 1, li);
		}

		TypeDescriptor.ArrayType ret;

		// Example: "char [16]" has ']' last, so the token before it gives Length 16 and the token
		// before '[' gives the Char element kind.
		if (tokens[last].IsBracketChar(']')) {
			ret = new TypeDescriptor.ArrayType {
				ElementKind = TypeDescriptor.PrimitiveKind.None
			};
			// With "int[]" the token before ']' is '[', so TryParse fails and Length stays 0.
			if (last - 1 >= index)
				int.TryParse(tokens[last - 1].Text, out ret.Length);

			c = tokens[last].PairIndex - 1;
			if (c >= index)
				GuessKind(ref ret.ElementKind, tokens[c].Text);

			return ret;
		}

		// Symbol runs form single tokens, such as "*&", so the test is Contains rather than
		// equality. Because this test runs before the pointer test, "int *&" gives a reference.
		c = Tokenizer.FindNext(tokens, index, last, delegate(Tokenizer.Token t) { return t.Text.Contains("&"); });
		if (c != -1) {
			return new TypeDescriptor.ReferenceType {
				Qualifiers = li.PointerSize
			};
		}

		// The target kind is guessed from the token just before the first star token. For example,
		// "const char *" gives Char.
		c = Tokenizer.FindNext(tokens, index, last, delegate(Tokenizer.Token t) { return t.Text.Contains("*"); });
		if (c != -1) {

			TypeDescriptor.PrimitiveKind targetKind = TypeDescriptor.PrimitiveKind.None;
			if (c > index)
				GuessKind(ref targetKind, tokens[c - 1].Text);

			return new TypeDescriptor.PointerType {
				Qualifiers = li.PointerSize,
				Target = targetKind
			};
		}


		// Only a run of plain words reaches the scalar cases. Any bracket or symbol, as in
		// "vector<int>", makes the type a UdtType.
		List<string> typeNames = new List<string>();
		string name = null;
		int shortCount = 0, longCount = 0;

		for (int i = index; i <= last; i++)
		{
			if (tokens[i].Kind != Tokenizer.TokenKind.Word)
			{
				return new TypeDescriptor.UdtType();
			}
			typeNames.Add(tokens[i].Text);
			// name ends up as the last word. For example, "unsigned long long int" gives name
			// "int" with longCount 2, which selects LongLongSize.
			name = tokens[i].Text;
			if (name == "short")
				shortCount++;
			if (name == "long")
				longCount++;
		}
		
		if (name == null)
			return new TypeDescriptor.UnknownType();

		// The type is signed unless the word "unsigned" appears somewhere. "unsigned" on its own
		// matches no case below and gives UnknownType.
		bool signed = !typeNames.Contains("unsigned");
		if (name == "char")
			return new TypeDescriptor.CharType {
				IsSigned = signed,
				Size = li.CharSize
			};

		if (name == "wchar_t")
			return new TypeDescriptor.CharType {
				IsSigned = signed,
				Size = li.WCharSize
			};
		
		// "short int" gives ShortSize. "short long int", or three or more longs, falls through to
		// UnknownType.
		if (name == "int") {
			if (shortCount != 0) {
				if (longCount == 0)
					return new TypeDescriptor.IntegerType {
						IsSigned = signed,
						Size = li.ShortSize
					};
			} else
				if (longCount == 0)
					return new TypeDescriptor.IntegerType {
						IsSigned = signed,
						Size = li.IntSize
					};
				else if (longCount == 1)
					return new TypeDescriptor.IntegerType {
						IsSigned = signed,
						Size = li.LongSize
					};
				else if (longCount == 2)
					return new TypeDescriptor.IntegerType {
						IsSigned = signed,
						Size = li.LongLongSize
					};
		}
		else if (name == "short")
			return new TypeDescriptor.IntegerType {
				IsSigned = signed,
				Size = li.ShortSize
			};
		else if (name == "long") {
			if (longCount == 1)
				return new TypeDescriptor.IntegerType {
					IsSigned = signed,
					Size = li.LongSize
				};
			else if (longCount == 2)
				return new TypeDescriptor.IntegerType {
					IsSigned = signed,
					Size = li.LongLongSize
				};
		}
		else if (name == "float") {
			return new TypeDescriptor.FloatType {
				Size = li.FloatSize
			};
		}
		else if (name == "double") {
			// "long double" ends in "double" with longCount 1, so it uses LongDoubleSize.
			if (longCount != 0)
				return new TypeDescriptor.FloatType {
					Size = li.LongDoubleSize
				};
			else return new TypeDescriptor.FloatType {
				Size = li.DoubleSize
			};
		}
		else {
			// This case is for names such as int8_t. Here the size comes from the bit count in the
			// name, for example "int8_t" gives 1, and not from li.
			Match m = IntNumberParser.Match(name);
			if (m.Success) {
				return new TypeDescriptor.IntegerType {
					IsSigned = !m.Groups[1].Value.StartsWith("u"),
					Size = int.Parse(m.Groups[2].Value) / 8
				};
			}
		}
		return new TypeDescriptor.UnknownType();
	}

    public CTypeParser()
    {
    }

    public TypeDescriptor Parse(string typeName, GdbSession2.PrimitiveTypeSizes li)
    {
		if (typeName == null)
            return new TypeDescriptor.UnknownType();
		
		try
		{
			bool bError = false;
			// Quoted text is not attached as a separate token, and backslash escapes are decoded.
			Tokenizer.Token[] tokens = toker.TokenizeString(typeName, ref bError, false, true);
			if (tokens == null)
				return new TypeDescriptor.UnknownType();
			
			return MatchRange(tokens, 0, tokens.Length - 1, li);
		}
		catch (System.Exception)
		{
			return new TypeDescriptor.UnknownType();
		}
    }

    Tokenizer toker = new Tokenizer(new CTokenSettings());

    public abstract class TypeDescriptor
    {
        public class ScalarType : TypeDescriptor
        {
            public int Size;
            public bool IsSigned;
        }

        public class CharType : ScalarType
        {
            public override string ToString()
            {
                return string.Format("Character ({0}/{1})", Size, IsSigned);
            }
        }

        public class IntegerType : ScalarType
        {
            public override string ToString()
            {
                return string.Format("Integer ({0}/{1})", Size, IsSigned);
            }
        }

        public class PointerType : TypeDescriptor
        {
            /// <summary>
            /// MatchRange fills Qualifiers with li.PointerSize.
            /// </summary>
            public int Qualifiers;
            public PrimitiveKind Target;

            public override string ToString()
            {
                return string.Format("Pointer ({0}/{1})", Qualifiers, (int)Target);
            }
        }

        public class ReferenceType : TypeDescriptor
        {
            public int Qualifiers;

            public override string ToString()
            {
                return string.Format("Reference ({0})", Qualifiers);
            }
        }

        public class UdtType : TypeDescriptor
        {
            public override string ToString()
            {
                return "UDT";
            }
        }

        public class ArrayType : TypeDescriptor
        {
            /// <summary>
            /// Length is 0 when the bracket content is not a number.
            /// </summary>
            public int Length;
            public PrimitiveKind ElementKind;

            public override string ToString()
            {
                return string.Format("Array ({0}/{1})", Length, (int)ElementKind);
            }
        }

        public class UnknownType : TypeDescriptor
        {
        }

        public class FloatType : TypeDescriptor
        {
            public int Size;

            public override string ToString()
            {
                return string.Format("FP ({0})", Size);
            }
        }

        /// <summary>
        /// This is the coarse kind of an array element or pointer target. GuessKind also maps
        /// floating names to Int.
        /// </summary>
        public enum PrimitiveKind
        {
            None,
            Char,
            WideChar,
            Int,
        }
    }
}
