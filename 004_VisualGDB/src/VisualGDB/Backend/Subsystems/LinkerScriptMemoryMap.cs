/*
 * Builds a memory map from a GNU linker script by reading its MEMORY blocks. Load starts
 * ReadScript at depth 0; ReadScript strips comments, then walks INCLUDE, MEMORY and assignment
 * statements in text order, recursing into included files. The memory list and the symbol table
 * are shared across every file. So a symbol can be used in an ORIGIN or LENGTH only if it was
 * assigned earlier in the script or in a file included earlier. ExpressionReader evaluates each
 * value against the symbols known at that point.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BSPEngine;

namespace VisualGDB.Backend.Subsystems
{
	/// <summary>
	/// The memories that a GNU linker script declares in its MEMORY blocks, such as
	/// "FLASH (rx) : ORIGIN = 0x08000000, LENGTH = 64K". Origins and lengths may be expressions
	/// of numbers (with K or M suffixes) and of symbols assigned earlier in the script; INCLUDE
	/// files are read where they stand.
	/// </summary>
	public static class LinkerScriptMemoryMap
	{
		public static AdvancedMemoryMap Load(string path, string[] searchPath)
		{
			var memories = new List<MCUMemory>();
			var symbols = new Dictionary<string, ulong>();
			ReadScript(path, searchPath, memories, symbols, 0);
			return new AdvancedMemoryMap { Memories = memories.ToArray() };
		}

		/// <summary>
		/// Comments become a space rather than nothing, so that the tokens on either side of a
		/// comment do not run together.
		/// </summary>
		static readonly Regex rgComments = new Regex(@"/\*.*?\*/|//[^\n]*", RegexOptions.Singleline);
		/// <summary>
		/// Groups: 1 is the INCLUDE name, quoted or bare; 2 is the body of a MEMORY block; 3 and 4
		/// are the symbol and expression of an assignment. The lookbehind keeps an assignment from
		/// starting in the middle of a longer identifier.
		/// </summary>
		static readonly Regex rgStatement = new Regex(@"\bINCLUDE\s+(""[^""]+""|[^\s;]+)|\bMEMORY\s*\{([^}]*)\}|(?<![\w.])([A-Za-z_][\w.]*)\s*=\s*([^;=]+);");
		/// <summary>
		/// Each entry ends at the end of the text, at a newline, or where the next "name (attrs) :"
		/// begins. The short keywords org/o and len/l are accepted too.
		/// </summary>
		static readonly Regex rgMemory = new Regex(@"([A-Za-z_][\w.]*)\s*(\([^)]*\))?\s*:\s*(?:ORIGIN|org|o)\s*=\s*(.+?)\s*,\s*(?:LENGTH|len|l)\s*=\s*(.+?)\s*(?=$|\n|[A-Za-z_][\w.]*\s*(?:\([^)]*\))?\s*:)", RegexOptions.Singleline);

		static void ReadScript(string path, string[] searchPath, List<MCUMemory> memories, Dictionary<string, ulong> symbols, int depth)
		{
			// Depths 0 through 16 are read, so 17 levels of nesting are allowed, and the 18th
			// throws.
			if (depth > 16)
				throw new Exception("Too many nested INCLUDE statements in " + path);

			string text = rgComments.Replace(File.ReadAllText(path), " ");
			foreach (Match m in rgStatement.Matches(text))
			{
				if (m.Groups[1].Success)
					ReadScript(LocateInclude(m.Groups[1].Value.Trim('"'), Path.GetDirectoryName(Path.GetFullPath(path)), searchPath), searchPath, memories, symbols, depth + 1);
				else if (m.Groups[2].Success)
				{
					// Unlike assignments, an ORIGIN or LENGTH that cannot be evaluated is not
					// caught here, and the exception leaves Load.
					foreach (Match mem in rgMemory.Matches(m.Groups[2].Value))
					{
						memories.Add(new MCUMemory
						{
							Name = mem.Groups[1].Value,
							Address = new ExpressionReader(mem.Groups[3].Value, symbols).Read(),
							Size = new ExpressionReader(mem.Groups[4].Value, symbols).Read(),
						});
					}
				}
				else
				{
					// Assignments that use what this reader does not evaluate (ALIGN(), the
					// location counter) play no part in the MEMORY blocks and are passed over.
					try
					{
						// A later assignment to the same symbol replaces the earlier value for
						// every statement that follows it.
						symbols[m.Groups[3].Value] = new ExpressionReader(m.Groups[4].Value, symbols).Read();
					}
					catch (FormatException)
					{
					}
				}
			}
		}

		static string LocateInclude(string name, string scriptDirectory, string[] searchPath)
		{
			// A rooted path is returned without checking that it exists.
			if (Path.IsPathRooted(name))
				return name;
			// The including script's own directory is tried before the search path. A null search
			// path leaves only that directory.
			foreach (var dir in new[] { scriptDirectory }.Concat(searchPath ?? new string[0]))
			{
				if (string.IsNullOrEmpty(dir))
					continue;
				string candidate = Path.Combine(dir, name);
				if (File.Exists(candidate))
					return candidate;
			}
			throw new FileNotFoundException("Cannot find " + name + " included from a linker script in " + scriptDirectory);
		}

		/// <summary>
		/// +, -, *, / and parentheses over numbers (0x hex, decimal; K and M multiply by 1024 and
		/// 1024*1024) and known symbols; anything else is a FormatException.
		/// </summary>
		class ExpressionReader
		{
			readonly string _Text;
			readonly Dictionary<string, ulong> _Symbols;
			int _Pos;

			public ExpressionReader(string text, Dictionary<string, ulong> symbols)
			{
				_Text = text;
				_Symbols = symbols;
			}

			public ulong Read()
			{
				ulong result = ReadSum();
				SkipSpaces();
				// Text left over after a full expression, as in "64KB", is rejected rather than
				// ignored.
				if (_Pos != _Text.Length)
					throw new FormatException("Unsupported expression: " + _Text);
				return result;
			}

			void SkipSpaces()
			{
				while (_Pos < _Text.Length && char.IsWhiteSpace(_Text[_Pos]))
					_Pos++;
			}

			bool Take(char c)
			{
				SkipSpaces();
				if (_Pos < _Text.Length && _Text[_Pos] == c)
				{
					_Pos++;
					return true;
				}
				return false;
			}

			/// <summary>
			/// Sums are built from products, so * and / bind tighter than + and -, and both
			/// evaluate left to right. For example, "0x20000000 + 4 * 1K" is 0x20000000 + 4096 =
			/// 0x20001000. This is unchecked ulong arithmetic.
			/// </summary>
			ulong ReadSum()
			{
				ulong value = ReadProduct();
				for (;;)
				{
					if (Take('+'))
						value += ReadProduct();
					else if (Take('-'))
						value -= ReadProduct();
					else
						return value;
				}
			}

			ulong ReadProduct()
			{
				ulong value = ReadTerm();
				for (;;)
				{
					if (Take('*'))
						value *= ReadTerm();
					else if (Take('/'))
						value /= ReadTerm();
					else
						return value;
				}
			}

			/// <summary>
			/// \G anchors the match at _Pos, so only the text at the current position is read.
			/// </summary>
			static readonly Regex rgNumber = new Regex(@"\G(0[xX][0-9a-fA-F]+|[0-9]+)([KkMm]?)");
			static readonly Regex rgSymbol = new Regex(@"\G[A-Za-z_][\w.]*");

			ulong ReadTerm()
			{
				if (Take('('))
				{
					ulong inner = ReadSum();
					if (!Take(')'))
						throw new FormatException("Unbalanced parentheses: " + _Text);
					return inner;
				}

				SkipSpaces();
				var m = rgNumber.Match(_Text, _Pos);
				if (m.Success)
				{
					_Pos += m.Length;
					string digits = m.Groups[1].Value;
					// Without a 0x prefix the digits are read as decimal, so "010" is 10.
					ulong value = digits.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? Convert.ToUInt64(digits.Substring(2), 16) : ulong.Parse(digits);
					switch (m.Groups[2].Value.ToUpperInvariant())
					{
						case "K":
							return value * 1024;
						case "M":
							return value * 1024 * 1024;
						default:
							return value;
					}
				}

				m = rgSymbol.Match(_Text, _Pos);
				// A term is tried as a number first and then as a known symbol. An unknown name,
				// ".", or a function call such as ALIGN(4) ends up in the FormatException.
				if (m.Success && _Symbols.TryGetValue(m.Value, out var symbolValue))
				{
					_Pos += m.Length;
					return symbolValue;
				}
				throw new FormatException("Unsupported expression: " + _Text);
			}
		}
	}
}
