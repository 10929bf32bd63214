using MeldeTia.Tools;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;


namespace ZalmeZa.FileFormats
{
	/// <summary>
	/// This is an in-memory JSON object representation
	/// </summary>
	public abstract class JSONObject
	{
		/// <summary>
		/// Flags for JSON string formatting
		/// </summary>
		[Flags]
		public enum FormatFlags
		{
			None = 0,
			SuppressWhitespaces = 1,
		}

		#region Value types
		/// <summary>
		/// This class represents a JSON dictionary. Note that it is declared inline to allow convenient initialization
		/// (direct assignments to the <see cref="Contents"/> field would be rather cumbersome).
		/// </summary>
		public class Dictionary : JSONObject
		{

			/// <summary>
			/// Wraps a value so the indexer can take ints, strings, bools, lists or nodes directly.
			/// A null input gives a helper with a null Value, which the indexer treats as a
			/// removal.
			/// </summary>
			public struct JSONObjectHelper
			{
				public readonly JSONObject Value;
				public JSONObjectHelper(JSONObject value)
				{
					Value = value;
				}

				public static implicit operator JSONObjectHelper(long value)
				{
					return new JSONObjectHelper(new Int() { Value = value });
				}
				public static implicit operator JSONObjectHelper(int value)
				{
					return new JSONObjectHelper(new Int() { Value = value });
				}
				public static implicit operator JSONObjectHelper(string value)
				{
					if (value == null)
						return new JSONObjectHelper();
					return new JSONObjectHelper(new String() { Value = value });
				}
				public static implicit operator JSONObjectHelper(bool value)
				{
					return new JSONObjectHelper(new Bool() { Value = value });
				}
				public static implicit operator JSONObjectHelper(JSONObject value)
				{
					return new JSONObjectHelper(value);
				}
				public static implicit operator JSONObjectHelper(JSONObject[] value)
				{
					if (value == null)
						return new JSONObjectHelper();
					return new JSONObjectHelper(new List(value));
				}
				/// <summary>
				/// For the nullable overloads, no value means a null Value, so assigning null
				/// through the indexer removes the key instead of storing a JSON null.
				/// </summary>
				public static implicit operator JSONObjectHelper(long? value)
				{
					if(!value.HasValue)
						return new JSONObjectHelper(null);
					return new JSONObjectHelper(new Int() { Value = value.Value });
				}
				public static implicit operator JSONObjectHelper(int? value)
				{
					if (!value.HasValue)
						return new JSONObjectHelper(null);
					return new JSONObjectHelper(new Int() { Value = value.Value });
				}
				public static implicit operator JSONObjectHelper(bool? value)
				{
					if (!value.HasValue)
						return new JSONObjectHelper(null);
					return new JSONObjectHelper(new Bool() { Value = value.Value });
				}
			}
			/// <summary>
			/// Dictionary contents
			/// </summary>
			public readonly System.Collections.Generic.Dictionary<string, JSONObject> Contents;

			public Dictionary() : this(null)
			{
			}

			public Dictionary(System.Collections.Generic.Dictionary<string, JSONObject> contents)
			{
				Contents = contents ?? new System.Collections.Generic.Dictionary<string, JSONObject>();
			}

			/// <summary>
			/// This property simplifies access to individual dictionary elements within an initializer block.
			/// E.g. instead of obj.Contents[prop1] = "Value" we can do the assignment within an initializer block:
			/// new Dictionary { [prop1] = "Value"}
			/// Setting an item to <c>null</c> removes it.
			/// </summary>
			public JSONObjectHelper this[string key]
			{
				// The indexer only has a setter. Use TryLookupValue or Contents to read.
				set
				{
					// Null means "remove", so a missing optional value never shows up as a key. To
					// write an explicit JSON null, assign a Null instance.
					if (value.Value == null)
					{
						Contents.Remove(key);
						return;
					}
					Contents[key] = value.Value;
				}
			}

			/// <summary>
			/// Only the key map is copied. The child nodes are shared, so changing a nested value
			/// in the clone also changes it in the original.
			/// </summary>
			public override JSONObject ShallowClone()
			{
				return new Dictionary(new System.Collections.Generic.Dictionary<string, JSONObject>(Contents));
			}

			protected override JSONObject DoLookupChild(JSONPath.PathComponent component)
			{
				if (component.Type == JSONPath.PathComponent.ComponentType.Name)
					return TryLookupValue(component.Name);
				return null;
			}

			protected override void SetValueForPathComponent(JSONPath.PathComponent component, JSONObject value)
			{
				// A dictionary child can only be reached by name. A path like "a.[0]" where "a" is
				// a dictionary fails here.
				if (component.Type != JSONPath.PathComponent.ComponentType.Name)
					throw new Exception("Dictionaries do not support indexed access");
				Contents[component.Name] = value;
			}

			/// <summary>
			/// Expects the enumerator to be on the '{' token. On return it is on the token after
			/// the matching '}', or past the end if the stream ran out.
			/// </summary>
			internal static JSONObject.Dictionary Parse(IEnumerator<Lexer2.Token> tokenEnum, string line)
			{
				if (tokenEnum.Current.Type != Lexer2.TokenType.Bracket || line[tokenEnum.Current.Start] != '{')
					throw new ParseException("JSON object does not start with '{' at offset " + tokenEnum.Current.Start);

				var result = new System.Collections.Generic.Dictionary<string, JSONObject>();
				// If the input ends right after '{', an empty dictionary is returned instead of an
				// error.
				if (!tokenEnum.MoveNext())
					return new Dictionary(result);

				for (; ; )
				{
					if (tokenEnum.Current.Type == Lexer2.TokenType.Bracket && line[tokenEnum.Current.Start] == '}')
					{
						tokenEnum.MoveNext();
						break;
					}

					if (tokenEnum.Current.Type != Lexer2.TokenType.StringLiteral)
						throw new ParseException("Expected a string within a JSON list at offset " + tokenEnum.Current.Start);

					string key = JsonReader.Unescape(line.Substring(tokenEnum.Current.Start, tokenEnum.Current.Length));
					if (!tokenEnum.MoveNext() || tokenEnum.Current.Type != Lexer2.TokenType.Operator || line[tokenEnum.Current.Start] != ':')
						throw new ParseException("Expected a ':' within a JSON list at offset " + tokenEnum.Current.Start);

					if (!tokenEnum.MoveNext())
						throw new ParseException("Unexpected end of JSON stream at offset " + tokenEnum.Current.Start);

					var value = JsonReader.ParseValue(tokenEnum, line);
					// With duplicate keys the last one wins, because the parser writes into the
					// map instead of adding.
					result[key] = value;

					if (tokenEnum.Current.Type == Lexer2.TokenType.Operator && line[tokenEnum.Current.Start] == ',')
					{
						// A trailing comma at the end of the input just ends the object. A comma
						// followed by '}' is accepted because the loop checks for '}' first.
						if (!tokenEnum.MoveNext())
							break;
					}
					else if (tokenEnum.Current.Type == Lexer2.TokenType.Bracket && line[tokenEnum.Current.Start] == '}')
					{
						tokenEnum.MoveNext();
						break;
					}
					else
						throw new ParseException("Expected ',' or '}' within a JSON list at offset " + tokenEnum.Current.Start);
				}

				return new Dictionary(result);
			}

			/// <summary>
			/// Lookup the value for the given key or add a new one if it does not exist.
			/// </summary>
			/// <typeparam name="Ty">Type of the value</typeparam>
			/// <param name="key">Dictionary key</param>
			/// <returns>Return the value, which matches the key and of the given type. Creates a new one if it does not exist.</returns>
			/// <exception cref="Exception">Thrown if an existing value does not have a correct type.</exception>
			public Ty ProvideValue<Ty>(string key) where Ty : JSONObject, new()
			{
				JSONObject existing;
				if (Contents.TryGetValue(key, out existing))
				{
					if (!(existing is Ty))
						throw new Exception(key + " is not a " + typeof(Ty).Name);
					return (Ty)existing;
				}

				var newElement = new Ty();
				Contents[key] = newElement;
				return newElement;
			}

			/// <summary>
			/// Lookup the value for the given key or return null if it does not exist.
			/// </summary>
			/// <param name="key">Dictionary key</param>
			/// <returns>Return the value, which matches the key or null.</returns>
			public JSONObject TryLookupValue(string key)
			{
				if (key == null)
					return null;
				JSONObject elt;
				if (Contents.TryGetValue(key, out elt))
					return elt;
				return null;
			}

			public string TryGetString(string key)
			{
				return (TryLookupValue(key) as String)?.Value;
			}
			public int? TryGetInt32(string key)
			{
				var valueOb = TryLookupValue(key);
				var valueAsInt = valueOb as Int;
				// A value that doesn't fit in 32 bits is truncated by the cast and is not
				// range-checked. Numeric strings such as "42" are accepted as well.
				if(valueAsInt != null)
					return (int)valueAsInt.Value;
				var valueAsString = valueOb as String;
				// Strings are parsed with the current culture's integer rules.
				if(valueAsString != null && int.TryParse(valueAsString.Value, out var v))
					return v;
				return null;
			}
			public bool? TryGetBool(string key)
			{
				var valueOb = TryLookupValue(key);
				var valueAsInt = valueOb as Bool;
				if (valueAsInt != null)
					return valueAsInt.Value;
				var valueAsString = valueOb as String;
				// Accepts "true" or "false" in any letter case, as bool.TryParse does.
				if (valueAsString != null && bool.TryParse(valueAsString.Value, out var v))
					return v;
				return null;
			}
			public void SetIfPresent(string key, string value) { if (value != null) this[key] = value; }
			public void SetIfPresent(string key, int? value) { if (value.HasValue) this[key] = value.Value; }
			public void SetIfPresent(string key, bool? value) { if (value.HasValue) this[key] = value.Value; }
			public void SetIfPresent(string key, JSONObject value) { if (value != null) this[key] = value; }

			/// <summary>
			/// Lookup the value for the given key. The key can contain '.' as a separator.
			/// </summary>
			/// <param name="key">Dictionary key</param>
			/// <returns>Return the value which matches the path or null, if there is no match.</returns>
			public JSONObject TryLookupValueRecursively(string key)
			{
				if (key == null)
					return null;

				string[] keys = key.Split('.');
				var current = (JSONObject)this;

				foreach (var k in keys)
				{
					var dict = current as Dictionary;
					if (dict == null)
						return null;

					current = dict.TryLookupValue(k);
				}

				return current;
			}

			protected override void DoFormat(Formatter fmt, FormattingContext ctx)
			{
				fmt.Write("{", ctx);
				var childCtx = ctx.IncreaseIndent();
				// An empty dictionary is written as "{", a newline, then "}" on its own line when
				// indenting. In compact mode it is "{}".
				fmt.BeginNewLine(childCtx);
				// The array snapshot lets the separator logic know which pair is last. Pairs come
				// out in the order the dictionary enumerates them.
				var pairs = Contents?.ToArray() ?? new KeyValuePair<string, JSONObject>[0];
				if (pairs.Length > 0)
				{
					for (int i = 0; i < pairs.Length; i++)
					{
						fmt.Write(JsonReader.Escape(pairs[i].Key), childCtx);
						fmt.Write(":", childCtx);
						fmt.WriteSpace(childCtx);
						pairs[i].Value.DoFormat(fmt, childCtx);
						if (i != pairs.Length - 1)
						{
							fmt.Write(",", childCtx);
							fmt.BeginNewLine(childCtx);
						}
					}
				}
				fmt.BeginNewLine(ctx);
				fmt.Write("}", ctx);
			}

			/// <summary>
			/// Used in option parsing functions
			/// </summary>
			public void SetByExpressionIfNotEmpty(string expr, bool supportMultiple)
			{
				if (string.IsNullOrEmpty(expr))
					return;
				if (supportMultiple)
				{
					var parts = expr.Split(';');
					foreach (var part in parts)
						SetByExpressionIfNotEmpty(part, false);
				}
				else
				{
					var kv = KeyValueSplitter.SplitAtNearestSeparator(expr, '=', null, null);
					// Expressions without an '=' separator are ignored.
					if (kv.Key == null)
						return;
					// The right side is parsed as JSON. A bare word that is not a number or
					// keyword becomes a string, so "name=foo" stores "foo".
					JSONObject value = JsonReader.ParseDocument(kv.Value);
					TrySetByPath(kv.Key, value);
				}
			}
		}

		/// <summary>
		/// A formatting context containing state for the <see cref="Formatter"/>.
		/// </summary>
		/// <remarks>It is a struct, because it can be free-formed within the call chains.</remarks>
		protected struct FormattingContext
		{
			public readonly int IndentLevel;
			public FormattingContext(int indentLevel)
			{
				IndentLevel = indentLevel;
			}
			public FormattingContext IncreaseIndent()
			{
				return new FormattingContext(IndentLevel + 1);
			}
		}

		/// <summary>
		/// A class responsible for an in-memory textual formatting
		/// </summary>
		protected class Formatter
		{
			private readonly StringBuilder _Builder = new StringBuilder();
			private readonly FormatFlags _Flags;

			public Formatter(FormatFlags flags)
			{
				_Flags = flags;
			}

			public override string ToString()
			{
				return _Builder.ToString();
			}

			/// <summary>
			/// Used to itemize all direct calls to <see cref="StringBuilder.Append(string)"/>. We may need it in the future.
			/// </summary>
			/// <param name="text">Text to write</param>
			/// <param name="ctx">Current formatting context</param>
			public void Write(string text, FormattingContext ctx)
			{
				_Builder.Append(text);
			}

			/// <summary>
			/// Writes a newline plus two spaces per indent level. At level 2, for example, that is
			/// four spaces. Compact mode writes nothing.
			/// </summary>
			internal void BeginNewLine(FormattingContext ctx)
			{
				if ((_Flags & FormatFlags.SuppressWhitespaces) != 0)
					return;
				_Builder.Append("\n");
				_Builder.Append(new string(' ', ctx.IndentLevel * 2));
			}

			internal void WriteSpace(FormattingContext ctx2)
			{
				if ((_Flags & FormatFlags.SuppressWhitespaces) != 0)
					return;
				_Builder.Append(" ");
			}
		}
		#endregion

		/// <summary>
		/// When overridden by a derived class, writes the object via the formatter
		/// </summary>
		/// <param name="fmt">Formatter to use</param>
		/// <param name="ctx">Formatting state</param>
		protected abstract void DoFormat(Formatter fmt, FormattingContext ctx);

		/// <summary>
		/// Formats the JSON object to a string.
		/// </summary>
		/// <param name="flags">Formatting options.</param>
		/// <returns>Formatted string</returns>
		public string Format(FormatFlags flags = FormatFlags.None)
		{
			Formatter fmt = new Formatter(flags);
			// The default context starts at indent level 0.
			DoFormat(fmt, new FormattingContext());
			return fmt.ToString();
		}

		/// <summary>
		/// This method creates a duplicate copy of the JSON object without changing
		/// any inner value.
		/// </summary>
		/// <returns>A clone of <c>this</c></returns>
		public virtual JSONObject ShallowClone()
		{
			// A memberwise copy. For List, the clone shares the same Contents array until one of
			// them calls AddSlow.
			return (JSONObject)this.MemberwiseClone();
		}

		/// <summary>
		/// Descends into the JSON object hierarchy by the name/index components separated by a dot.
		/// </summary>
		/// <param name="path">Zero or more components (dictionary keys and/or list indexes) separated by dot</param>
		/// <returns>A child object that corresponds to the provided path or <c>null</c> if such path does not exist.</returns>
		public JSONObject TryLookupByPath(string path)
		{
			JSONObject current = this;
			foreach (var c in JSONPath.SplitPathIntoComponents(path))
			{
				current = current.DoLookupChild(c);
				if (current == null)
					break;
			}
			return current;
		}

		#region TryLookupByPath helpers
		/// <summary>
		/// Does a <see cref="TrySetByPath(string, JSONObject)"/> using a string JSON object created automatically
		/// </summary>
		/// <param name="path">Path to a value to set</param>
		/// <param name="value">Content of the string object</param>
		public void TrySetByPath(string path, string value)
		{
			TrySetByPath(path, new String() { Value = value });
		}

		/// <summary>
		/// Does a <see cref="TrySetByPath(string, JSONObject)"/> using a boolean JSON object created automatically
		/// </summary>
		/// <param name="path">Path to a value to set</param>
		/// <param name="value">Content of the bool object</param>
		public void TrySetByPath(string path, bool value)
		{
			TrySetByPath(path, new Bool() { Value = value });
		}

		/// <summary>
		/// Does a <see cref="TrySetByPath(string, JSONObject)"/> using an int JSON object created automatically
		/// </summary>
		/// <param name="path">Path to a value to set</param>
		/// <param name="value">Content of the int object</param>
		public void TrySetByPath(string path, long value)
		{
			TrySetByPath(path, new Int() { Value = value });
		}

		/// <summary>
		/// Descends into the JSON object hierarchy by the name/index components separated by a dot.
		/// If any of the dictionaries is missed along the way, an empty dictionary is created.
		/// </summary>
		/// <param name="path">Zero or more components (dictionary keys and/or list indexes) separated by dot</param>
		/// <param name="value">Value to set</param>
		public void TrySetByPath(string path, JSONObject value)
		{
			// Splits the whole path first, so a malformed index fails before anything is created
			// or changed.
			var components = JSONPath.SplitPathIntoComponents(path).ToArray();
			if (components.Length == 0)
				throw new Exception("No path components provided");

			var current = this;
			// Every step except the last is created if missing. The type of the next component
			// decides the container: "[n]" makes a list and a name makes a dictionary. For
			// example, "a[0].b" on an empty dictionary creates a list under "a" holding one
			// dictionary.
			for (int i = 0; i < components.Length - 1; i++)
			{
				var existing = current.DoLookupChild(components[i]);
				if (existing == null)
				{
					if (components[i + 1].Type == JSONPath.PathComponent.ComponentType.Index)
						current.SetValueForPathComponent(components[i], (existing = new List()));
					else
						current.SetValueForPathComponent(components[i], (existing = new Dictionary()));
				}

				// If an existing intermediate is a leaf value, the next set or lookup on it
				// reaches the base methods and throws.
				current = existing;
			}

			current.SetValueForPathComponent(components[components.Length - 1], value);
		}

		/// <summary>
		/// Leaf types have no children, so setting a child on them always fails.
		/// </summary>
		protected virtual void SetValueForPathComponent(JSONPath.PathComponent component, JSONObject value)
		{
			throw new Exception("Setting value by path component is not supported for this type");
		}

		protected virtual JSONObject DoLookupChild(JSONPath.PathComponent component)
		{
			return null;
		}

		public class String : JSONObject
		{
			public string Value;

			public override string ToString()
			{
				return Value;
			}

			protected override void DoFormat(Formatter fmt, FormattingContext ctx)
			{
				fmt.Write(JsonReader.Escape(Value), ctx);
			}
		}

		public class Int : JSONObject
		{
			public long Value;

			public override string ToString()
			{
				return Value.ToString();
			}

			protected override void DoFormat(Formatter fmt, FormattingContext ctx)
			{
				fmt.Write(Value.ToString(), ctx);
			}
		}

		public class Float : JSONObject
		{
			public double Value;

			public override string ToString()
			{
				return Value.ToString();
			}

			protected override void DoFormat(Formatter fmt, FormattingContext ctx)
			{
				fmt.Write(Value.ToString(System.Globalization.CultureInfo.InvariantCulture), ctx);
			}
		}

		public class Bool : JSONObject
		{
			public bool Value;

			public override string ToString()
			{
				return Value.ToString();
			}

			protected override void DoFormat(Formatter fmt, FormattingContext ctx)
			{
				fmt.Write(Value.ToString().ToLower(), ctx);
			}
		}

		public class Null : JSONObject
		{
			public override string ToString()
			{
				return "(null)";
			}

			protected override void DoFormat(Formatter fmt, FormattingContext ctx)
			{
				fmt.Write("null", ctx);
			}
		}

		protected static class JSONPath
		{
			public static IEnumerable<PathComponent> SplitPathIntoComponents(string path)
			{
				System.Diagnostics.Debug.Assert(path != null);
				int Start;
				for (Start = 0; Start < path.Length; )
				{
					// The search starts at Start+1 so a component keeps its own leading '.' or
					// '['. For example, "a.b[2]" splits into "a", ".b" and "[2]", and the dot is
					// then trimmed off.
					int end = path.IndexOfAny(new[] { '.', '[' }, Start + 1);
					if (end == -1)
						end = path.Length;

					string substring = path.Substring(Start, end - Start);
					if (substring.Length > 0 && substring[0] == '[')
					{
						// An index segment must end with its only ']'. The text between the
						// brackets must parse as an int, or int.Parse throws.
						if (substring.IndexOf(']') != substring.Length - 1)
							throw new Exception("Unexpected JSON path: " + path);

						int index = int.Parse(substring.Substring(1, substring.Length - 2));
						yield return new PathComponent(index);
					}
					else
						yield return new PathComponent(substring.TrimStart('.'));

					Start = end;
				}
			}

			public struct PathComponent
			{
				public readonly ComponentType Type;
				public readonly string Name;
				public readonly int Index;

				public enum ComponentType
				{
					Name,
					Index,
				}

				public PathComponent(string name)
				{
					Type = ComponentType.Name;
					Name = name;
					Index = 0;
				}

				public PathComponent(int index)
				{
					Type = ComponentType.Index;
					Name = null;
					Index = index;
				}
			}
		};

		public class List : JSONObject
		{
			public JSONObject[] Contents;

			public List(IEnumerable<JSONObject> contents)
			{
				Contents = contents?.ToArray();
			}

			internal List(JSONObject[] contents)
			{
				Contents = contents;
			}

			public List()
			{
			}

			/// <summary>
			/// Takes all child JSON objects that are integers and returns them as int[]
			/// </summary>
			/// <returns>See summary</returns>
			public int[] UnwrapInts()
			{
				if (Contents == null)
					return new int[0];
				var list = new List<int>();
				foreach (var elt in Contents)
				{
					var asInt = elt as JSONObject.Int;
					if (asInt != null)
						list.Add((int)asInt.Value);
				}
				return list.ToArray();
			}

			/// <summary>
			/// Takes an array of integers and wraps it into a JSON list
			/// </summary>
			/// <param name="values">values to wrap</param>
			/// <returns>See summary</returns>
			public static List WrapInts(int[] values)
			{
				if (values == null)
					return null;
				var obs = values.Select(v => new Int() { Value = v }).ToArray();
				return new List(obs);
			}

			/// <summary>
			/// Index lookups go through TryGet. Names on a list always give null.
			/// </summary>
			protected override JSONObject DoLookupChild(JSONPath.PathComponent component)
			{
				if (component.Type == JSONPath.PathComponent.ComponentType.Index)
					return Contents.TryGet(component.Index);
				return null;
			}

			protected override void SetValueForPathComponent(JSONPath.PathComponent component, JSONObject value)
			{
				if (component.Type != JSONPath.PathComponent.ComponentType.Index)
					throw new Exception("Lists do not support named access");

				// Writing exactly at Length appends, and anything further is rejected. So a path
				// can only grow a list one element at a time, starting from index 0.
				if (component.Index > (Contents?.Length ?? 0))
					throw new Exception("Index out of range");

				if (component.Index == (Contents?.Length ?? 0))
					AddSlow(value);
				else
					Contents[component.Index] = value;
			}

			internal static List Parse(IEnumerator<Lexer2.Token> tokenEnum, string line)
			{
				if (tokenEnum.Current.Type != Lexer2.TokenType.Bracket || line[tokenEnum.Current.Start] != '[')
					throw new ParseException("JSON list does not start with '[' at offset " + tokenEnum.Current.Start);

				var result = new System.Collections.Generic.List<JSONObject>();
				if (!tokenEnum.MoveNext())
					return new List(result);
				// An empty list "[]" is handled before the loop, because the loop always parses at
				// least one value.
				if (tokenEnum.Current.Type == Lexer2.TokenType.Bracket && line[tokenEnum.Current.Start] == ']')
				{
					tokenEnum.MoveNext();
					return new List(result);
				}

				while (true)
				{
					result.Add(JsonReader.ParseValue(tokenEnum, line));

					bool hasCommaAndMore = false;
					if (tokenEnum.Current.Type == Lexer2.TokenType.Operator && line[tokenEnum.Current.Start] == ',')
					{
						// As with dictionaries, a comma at the end of the stream ends the list,
						// and a trailing ",]" is accepted.
						if (!tokenEnum.MoveNext())
							break;
						hasCommaAndMore = true;
					}

					if (tokenEnum.Current.Type == Lexer2.TokenType.Bracket && line[tokenEnum.Current.Start] == ']')
					{
						tokenEnum.MoveNext();
						break;
					}

					if (!hasCommaAndMore)
						throw new ParseException("Expected ',' or ']' within a JSON list at offset " + tokenEnum.Current.Start);
				}

				return new List(result);
			}

			public override string ToString()
			{
				return string.Format("JSON list of {0} elements", Contents?.Length ?? 0);
			}

			protected override void DoFormat(Formatter fmt, FormattingContext ctx)
			{
				fmt.Write("[", ctx);
				var childCtx = ctx.IncreaseIndent();
				fmt.BeginNewLine(childCtx);

				if (Contents != null && Contents.Length > 0)
				{
					for (int i = 0; i < Contents.Length; i++)
					{

						Contents[i].DoFormat(fmt, childCtx);
						if (i != Contents.Length - 1)
						{
							fmt.Write(",", childCtx);
							fmt.BeginNewLine(childCtx);
						}
					}
				}

				fmt.BeginNewLine(ctx);
				fmt.Write("]", ctx);
			}

			public void AddSlow(JSONObject obj)
			{
				// Builds a new array each time, so appending n items one by one costs O(n²).
				Contents = Contents.EnsureNotNull().AppendSlow(obj).ToArray();
			}
		}

		#endregion
	}
}
