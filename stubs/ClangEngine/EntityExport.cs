// Part of the stand-in for the native clang-based C/C++ engine (see NativeEngine.cs): the entity
// export of a parsed file, the data that the engine's include graph hands over for one file
// (IncludeGraphHandle.f_2, read by part 004's Document2 and NavigationInfo). The native engine
// takes the entities from clang's AST; the stand-in scans the file's declarations itself:
// namespaces, classes, structs and unions with their fields and methods, enums with their
// constants, typedefs, functions (also members defined outside their class) and variables, each
// with its range in byte offsets (from its first byte to its last, both included). Templates are read as the declaration they introduce; macros are not expanded.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace ClangEngine
{
	public static class EntityExport
	{
		/// <summary>
		/// The engine's numbering of entity kinds (part 004's SymbolKind follows it).
		/// </summary>
		enum Kind
		{
			StaticMethod = 0, Struct = 2, Method = 4, StaticField = 5, PureVirtualMethod = 6, EnumConstant = 8, Field = 12, Enum = 14,
			Constructor = 16, Function = 22, StaticFunction = 24, Typedef = 26, VirtualMethod = 27, Class = 28, Namespace = 30,
			Variable = 31, Union = 33,
		}

		const int DeclarationFlag = 2;
		const uint ProtectedBits = 0x40000000u, PrivateBits = 0x80000000u;

		class Token
		{
			public string Text;
			public int Start;
			public bool IsIdentifier;
		}

		class Entity
		{
			public uint Id;
			public string UniqueName, QualifiedName;
			public Kind Kind;
			public uint DetailsId = uint.MaxValue;
			public List<Entity> Members;
		}

		class Scanner
		{
			readonly string _Text;
			readonly List<Token> _Tokens = new List<Token>();
			readonly Dictionary<string, Entity> _Entities = new Dictionary<string, Entity>();
			readonly List<Entity> _Order = new List<Entity>();
			readonly List<int[]> _Ranges = new List<int[]>();
			readonly List<Entity> _Classes = new List<Entity>();
			int[] _ByteOffsets;

			public Scanner(string text)
			{
				_Text = text;
				Tokenize();
				if (Encoding.UTF8.GetByteCount(text) != text.Length)
				{
					_ByteOffsets = new int[text.Length + 1];
					for (int i = 0; i < text.Length; i++)
						_ByteOffsets[i + 1] = _ByteOffsets[i] + Encoding.UTF8.GetByteCount(text.Substring(i, 1));
				}
				ParseScope(0, "", null, 0);
			}

			int ToByteOffset(int charOffset) => _ByteOffsets == null ? charOffset : _ByteOffsets[charOffset];

			void Tokenize()
			{
				int i = 0;
				bool lineStart = true;
				while (i < _Text.Length)
				{
					char c = _Text[i];
					if (c == '\n')
					{
						lineStart = true;
						i++;
					}
					else if (char.IsWhiteSpace(c))
						i++;
					else if (c == '#' && lineStart)
					{
						// A preprocessor line, with its continuations.
						while (i < _Text.Length && _Text[i] != '\n')
							i += _Text[i] == '\\' && i + 1 < _Text.Length ? 2 : 1;
					}
					else if (c == '/' && i + 1 < _Text.Length && _Text[i + 1] == '/')
					{
						while (i < _Text.Length && _Text[i] != '\n')
							i++;
					}
					else if (c == '/' && i + 1 < _Text.Length && _Text[i + 1] == '*')
					{
						int end = _Text.IndexOf("*/", i + 2, StringComparison.Ordinal);
						i = end == -1 ? _Text.Length : end + 2;
					}
					else
					{
						lineStart = false;
						int start = i;
						if (char.IsLetterOrDigit(c) || c == '_')
						{
							while (i < _Text.Length && (char.IsLetterOrDigit(_Text[i]) || _Text[i] == '_'))
								i++;
						}
						else if (c == '"' || c == '\'')
						{
							for (i++; i < _Text.Length && _Text[i] != c && _Text[i] != '\n'; i++)
								if (_Text[i] == '\\')
									i++;
							i = Math.Min(i + 1, _Text.Length);
						}
						else if (c == ':' && i + 1 < _Text.Length && _Text[i + 1] == ':')
							i += 2;
						else
							i++;
						string text = _Text.Substring(start, i - start);
						_Tokens.Add(new Token { Text = text, Start = start, IsIdentifier = char.IsLetter(c) || c == '_' });
					}
				}
			}

			string At(int i) => i < _Tokens.Count ? _Tokens[i].Text : null;

			/// <summary>
			/// The index of the bracket that closes the one at i.
			/// </summary>
			int SkipBalanced(int i)
			{
				string open = At(i), close = open == "{" ? "}" : open == "(" ? ")" : open == "[" ? "]" : ">";
				int depth = 0;
				for (; i < _Tokens.Count; i++)
				{
					if (At(i) == open)
						depth++;
					else if (At(i) == close && --depth == 0)
						return i;
				}
				return _Tokens.Count - 1;
			}

			Entity AddEntity(string uniqueName, string qualifiedName, Kind kind, uint accessBits, int firstToken, int lastToken, bool isDeclaration, Entity owner)
			{
				Entity entity;
				if (!_Entities.TryGetValue(uniqueName, out entity))
				{
					entity = new Entity { Id = (uint)(_Order.Count + 1) | accessBits, UniqueName = uniqueName, QualifiedName = qualifiedName, Kind = kind };
					_Entities[uniqueName] = entity;
					_Order.Add(entity);
					owner?.Members.Add(entity);
				}
				Token last = _Tokens[lastToken];
				_Ranges.Add(new[] { (int)entity.Id, ToByteOffset(_Tokens[firstToken].Start), ToByteOffset(last.Start + last.Text.Length) - 1, isDeclaration ? DeclarationFlag : 0 });
				return entity;
			}

			/// <summary>
			/// Reads declarations from token i up to the brace that closes the scope (or the end);
			/// returns the index of that brace.
			/// </summary>
			int ParseScope(int i, string prefix, Entity owner, uint defaultAccess)
			{
				uint access = defaultAccess;
				while (i < _Tokens.Count && At(i) != "}")
				{
					string t = At(i);
					if (t == ";")
						i++;
					else if (owner != null && (t == "public" || t == "protected" || t == "private") && At(i + 1) == ":")
					{
						access = t == "public" ? 0 : t == "protected" ? ProtectedBits : PrivateBits;
						i += 2;
					}
					else if (t == "template" && At(i + 1) == "<")
						i = SkipBalanced(i + 1) + 1;
					else if (t == "using" || t == "friend" || t == "static_assert")
					{
						while (i < _Tokens.Count && At(i) != ";")
							i = At(i) == "(" || At(i) == "{" ? SkipBalanced(i) + 1 : i + 1;
						i++;
					}
					else if (t == "extern" && At(i + 1)?.StartsWith("\"") == true && At(i + 2) == "{")
					{
						// A linkage block: its declarations belong to the enclosing scope.
						i = ParseScope(i + 3, prefix, owner, access) + 1;
					}
					else if (t == "namespace" && (At(i + 1) == "{" || At(i + 2) == "{"))
					{
						string name = At(i + 1) == "{" ? "(anonymous namespace)" : At(i + 1);
						int open = At(i + 1) == "{" ? i + 1 : i + 2;
						string qualified = prefix + name;
						int close = ParseScope(open + 1, qualified + "::", null, 0);
						AddEntity(qualified, qualified, Kind.Namespace, 0, i, Math.Min(close, _Tokens.Count - 1), false, null);
						i = close + 1;
					}
					else
						i = ParseDeclaration(i, prefix, owner, access);
				}
				return i;
			}

			int ParseDeclaration(int first, string prefix, Entity owner, uint access)
			{
				bool isTypedef = false, isStatic = false, isVirtual = false;
				int i = first;
				for (; ; i++)
				{
					string t = At(i);
					if (t == "typedef")
						isTypedef = true;
					else if (t == "static")
						isStatic = true;
					else if (t == "virtual")
						isVirtual = true;
					else if (t != "extern" && t != "inline" && t != "constexpr" && t != "explicit" && t != "friend")
						break;
				}

				string tag = At(i);
				if ((tag == "struct" || tag == "class" || tag == "union" || tag == "enum") && TagHasBody(i))
				{
					i = ParseTag(i, prefix, owner, access);
					// The declarators after the body (`} s;`, `} Name;` of a typedef).
					return ParseDeclarators(first, i, prefix, owner, access, isTypedef, isStatic);
				}
				return ParseDeclarators(first, i, prefix, owner, access, isTypedef, isStatic, isVirtual);
			}

			bool TagHasBody(int i)
			{
				for (i++; i < _Tokens.Count; i++)
				{
					string t = At(i);
					if (t == "{")
						return true;
					if (t == ";" || t == "(" || t == "=" || t == ")")
						return false;
				}
				return false;
			}

			/// <summary>
			/// A struct, class, union or enum with its body; returns the index after the closing
			/// brace.
			/// </summary>
			int ParseTag(int i, string prefix, Entity owner, uint access)
			{
				string keyword = At(i);
				int nameIndex = i + 1;
				if (keyword == "enum" && (At(nameIndex) == "class" || At(nameIndex) == "struct"))
					nameIndex++;
				string name = _Tokens[nameIndex].IsIdentifier ? At(nameIndex) : null;
				int open = nameIndex;
				while (At(open) != "{")
					open++;
				string qualified = prefix + (name ?? "(anonymous " + keyword + ")");
				Kind kind = keyword == "class" ? Kind.Class : keyword == "union" ? Kind.Union : keyword == "enum" ? Kind.Enum : Kind.Struct;
				int close;
				if (kind == Kind.Enum)
				{
					close = SkipBalanced(open);
					AddEntity(qualified, qualified, kind, access, i, close, false, owner);
					// Constants of a plain enum belong to the enclosing scope.
					string constantPrefix = At(i + 1) == "class" || At(i + 1) == "struct" ? qualified + "::" : prefix;
					bool expectName = true;
					int depth = 0;
					for (int j = open + 1; j < close; j++)
					{
						string t = At(j);
						if (t == "(" || t == "{")
							depth++;
						else if (t == ")" || t == "}")
							depth--;
						else if (t == "," && depth == 0)
							expectName = true;
						else if (expectName && _Tokens[j].IsIdentifier)
						{
							AddEntity(constantPrefix + t, constantPrefix + t, Kind.EnumConstant, access, j, j, false, null);
							expectName = false;
						}
					}
				}
				else
				{
					Entity entity;
					if (!_Entities.TryGetValue(qualified, out entity))
						entity = Register(qualified, kind, access, owner);
					close = ParseScope(open + 1, qualified + "::", entity, kind == Kind.Class ? PrivateBits : 0);
					AddEntity(qualified, qualified, kind, access, i, Math.Min(close, _Tokens.Count - 1), false, owner);
					if (!_Classes.Contains(entity))
						_Classes.Add(entity);
				}
				return close + 1;
			}

			/// <summary>
			/// Makes a class known before its body is read, so that its members join it.
			/// </summary>
			Entity Register(string qualified, Kind kind, uint access, Entity owner)
			{
				var entity = new Entity { Id = (uint)(_Order.Count + 1) | access, UniqueName = qualified, QualifiedName = qualified, Kind = kind, Members = new List<Entity>() };
				_Entities[qualified] = entity;
				_Order.Add(entity);
				owner?.Members.Add(entity);
				return entity;
			}

			/// <summary>
			/// A function, variable, field or typedef: the tokens from i up to the ';' or the body
			/// that ends it. Returns the index after it.
			/// </summary>
			int ParseDeclarators(int first, int i, string prefix, Entity owner, uint access, bool isTypedef, bool isStatic, bool isVirtual = false)
			{
				int depth = 0, paren = -1, end = i;
				bool initializer = false;
				for (; end < _Tokens.Count; end++)
				{
					string t = At(end);
					if (depth == 0 && (t == ";" || (t == "{" && !initializer) || t == "}"))
						break;
					if (t == "(" || t == "[" || t == "{")
					{
						if (t == "(" && depth == 0 && paren == -1 && !initializer && end > i && _Tokens[end - 1].IsIdentifier && At(end + 1) != "*")
							paren = end;
						depth++;
					}
					else if (t == ")" || t == "]" || t == "}")
						depth--;
					else if (t == "=" && depth == 0 && paren == -1)
						initializer = true;
					else if (t == ":" && depth == 0 && paren != -1 && !initializer)
					{
						// A constructor's initializer list: its body follows.
						while (end < _Tokens.Count && At(end) != "{" && At(end) != ";")
							end = At(end) == "(" ? SkipBalanced(end) + 1 : end + 1;
						break;
					}
				}
				if (end >= _Tokens.Count)
					return _Tokens.Count;

				if (paren != -1 && !isTypedef)
					return AddFunction(first, i, paren, end, prefix, owner, access, isStatic, isVirtual);
				// A block that is no function body (a macro's, say) is passed over whole.
				if (At(end) == "{")
					return SkipBalanced(end) + 1;

				// The declared name: the identifier before '=', '[', ':' or the end; for a typedef
				// of a function pointer, the one after '(*'.
				int nameIndex = -1;
				for (int j = i; j < end; j++)
				{
					string t = At(j);
					if (t == "(" && At(j + 1) == "*" && _Tokens[j + 2].IsIdentifier)
					{
						nameIndex = j + 2;
						break;
					}
					if (t == "=" || t == "[" || (t == ":" && nameIndex != -1))
						break;
					if (_Tokens[j].IsIdentifier)
						nameIndex = j;
				}
				if (nameIndex != -1 && end > i)
				{
					string qualified = prefix + At(nameIndex);
					Kind kind = isTypedef ? Kind.Typedef : owner != null ? (isStatic ? Kind.StaticField : Kind.Field) : Kind.Variable;
					AddEntity(qualified, qualified, kind, access, first, end - 1, true, owner);
				}
				return At(end) == "}" ? end : end + 1;
			}

			int AddFunction(int first, int i, int paren, int end, string prefix, Entity owner, uint access, bool isStatic, bool isVirtual)
			{
				int nameStart = paren - 1;
				while (nameStart > i && (At(nameStart - 1) == "::" || At(nameStart - 1) == "~" || (At(nameStart) == "::" && _Tokens[nameStart - 1].IsIdentifier)))
					nameStart--;
				var name = new StringBuilder();
				for (int j = nameStart; j < paren; j++)
					name.Append(At(j));

				var parameters = new List<string>();
				int close = SkipBalanced(paren);
				var current = new List<string>();
				int depth = 0;
				for (int j = paren + 1; j <= close; j++)
				{
					string t = At(j);
					if ((t == "," && depth == 0) || j == close)
					{
						// The parameter's name (its last identifier after a type) is left out.
						string last = current.Count > 1 ? current[current.Count - 1] : null;
						if (last != null && (char.IsLetter(last[0]) || last[0] == '_') && current[current.Count - 2] != "::")
							current.RemoveAt(current.Count - 1);
						if (current.Count > 0 && !(current.Count == 1 && current[0] == "void"))
							parameters.Add(string.Join(" ", current).Replace(" *", "*").Replace(" &", "&").Replace(" :: ", "::"));
						current.Clear();
						continue;
					}
					if (t == "(" || t == "<" || t == "[")
						depth++;
					else if (t == ")" || t == ">" || t == "]")
						depth--;
					current.Add(t);
				}

				string qualified = prefix + name;
				string unique = qualified + "(" + string.Join(", ", parameters) + ")";
				string shortName = name.ToString();
				int scopeEnd = shortName.LastIndexOf("::", StringComparison.Ordinal);
				string leaf = scopeEnd == -1 ? shortName : shortName.Substring(scopeEnd + 2);
				string ownerName = owner?.QualifiedName;
				if (ownerName != null && ownerName.Contains("::"))
					ownerName = ownerName.Substring(ownerName.LastIndexOf("::", StringComparison.Ordinal) + 2);

				bool isPure = false;
				for (int j = close + 1; j < end; j++)
					if (At(j) == "=" && At(j + 1) == "0")
						isPure = true;

				Kind kind;
				if (owner != null)
					kind = leaf == ownerName || leaf == "~" + ownerName ? Kind.Constructor : isPure ? Kind.PureVirtualMethod : isVirtual ? Kind.VirtualMethod : isStatic ? Kind.StaticMethod : Kind.Method;
				else if (scopeEnd != -1)
					kind = Kind.Method;
				else
					kind = isStatic ? Kind.StaticFunction : Kind.Function;

				// A member defined outside its class is the entity that the class declared: the same
				// unique name (AddEntity keeps the declared kind and access).
				if (At(end) == "{")
				{
					int bodyEnd = SkipBalanced(end);
					AddEntity(unique, qualified, kind, access, first, bodyEnd, false, owner);
					return bodyEnd + 1;
				}
				AddEntity(unique, qualified, kind, access, first, end - 1, true, owner);
				return end + 1;
			}

			public byte[] Write()
			{
				var stream = new MemoryStream();
				var w = new BinaryWriter(stream);
				w.Write(_Order.Count);
				foreach (var e in _Order)
				{
					w.Write(e.Id);
					WriteString(w, e.UniqueName);
					WriteString(w, e.QualifiedName);
					w.Write((int)e.Kind);
				}

				w.Write(_Ranges.Count);
				foreach (var r in _Ranges)
				{
					w.Write(r[0]);
					w.Write(r[1]);
					w.Write(r[2]);
					// No inner (body) markers are reported.
					w.Write(-1);
					w.Write(-1);
					w.Write(r[3]);
				}

				w.Write(_Order.Count);
				uint detailsId = 0;
				foreach (var e in _Order)
				{
					if (e.Members != null)
						e.DetailsId = ++detailsId;
					w.Write(e.Id);
					w.Write((int)e.Kind);
					w.Write(e.DetailsId);
				}

				w.Write(_Classes.Count);
				foreach (var c in _Classes)
				{
					w.Write(c.DetailsId);
					w.Write(c.Id);
					w.Write((int)c.Kind);
					w.Write(c.Members.Count);
					foreach (var m in c.Members)
					{
						w.Write(m.Id);
						w.Write((int)m.Kind);
					}
				}
				w.Flush();
				return stream.ToArray();
			}

			static void WriteString(BinaryWriter w, string s)
			{
				var bytes = Encoding.UTF8.GetBytes(s);
				w.Write(bytes.Length);
				w.Write(bytes);
			}
		}

		/// <summary>
		/// The export of a file's entities: a count and, per entity, its id (the top two bits carry
		/// its access level), unique name, qualified name and kind; then the blocks, each a count
		/// and its records: the ranges (id, start, end, body start delta, body end delta, flags:
		/// 1 lambda, 2 declaration), the declarations (id, kind, syntax tree record or
		/// uint.MaxValue) and the syntax tree block (per class, struct or union: record id, its
		/// entity id and kind, its members' ids and kinds). The segment block is not exported.
		/// </summary>
		public static byte[] Export(string sourceText)
		{
			return new Scanner(sourceText ?? "").Write();
		}
	}
}
