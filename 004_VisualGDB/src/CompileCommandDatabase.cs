/*
 * Parses a compile command database, which is an array of objects whose keys and values are all
 * string literals, into CompileCommand entries. Tokenize lazily streams lexer tokens from the
 * file, the constructor walks them as a strict grammar and throws on any deviation, and Unquote
 * decodes each string. Each CompileCommand then resolves its file against its directory, collects
 * '@' response files and turns its command into a CodeModelEntry.
 */
using System;
using System.IO;
using System.Collections.Generic;
using Dravidor.ProjectSystems.CodeModel.Reconstructed;

internal class CompileCommandDatabase
{
	public struct CompileCommand
	{
		public string Directory;
		public string Command;
		public string File;
		
		public string FullPath
		{
			get
			{
				// An absolute File, or an empty Directory, returns File unchanged; otherwise, for
				// example, Directory "/src" and File "a.c" give "/src/a.c".
				if(!NeedsCombineWithPath(File) || string.IsNullOrEmpty(Directory))
					return File;
				
				// A directory starting with '/' is joined with '/' and normalized by PathUtil2
				// instead of going through Path.GetFullPath.
				if(Directory[0] == '/')
					return PathUtil2.NormalizePath(Directory + "/" + File);
				else
					return Path.GetFullPath(Path.Combine(Directory, File));
			}
		}
		
		/// <summary>
		/// A path counts as absolute only if it starts with '/' or has ':' at index 1, as in
		/// "C:\x"; "..\x" and the empty string count as relative.
		/// </summary>
		static bool NeedsCombineWithPath(string path)
		{
			if(path.Length == 0)
				return true;
			
			if(path[0] == '/')
				return false;
			
			if(path.Length >= 2 && path[1] == ':')
				return false;
			
			return true;
		}
		
		/// <summary>
		/// Each argument starting with '@' names a response file; a relative name is joined to
		/// Directory with '/', and using it as a dictionary key collapses duplicates.
		/// </summary>
		public void CollectResponseFiles(Dictionary<string, bool> dependencies)
		{
			foreach(var optk in KeyValueSplitter.SplitArguments(Command))
			{
				if(optk.Length == 0 || optk[0] != '@')
					continue;
				
				string path = optk.Substring(1);
				
				if(NeedsCombineWithPath(path))
					path = this.Directory + "/" + path;
				
				dependencies[path] = true;
			}
		}
		
		public CodeModelEntry BuildCommandLine(Func<string, string> mapper, CppProjectEngine.Settings.CFLAGSFilters filter)
		{
			CodeModelEntry entry = new CodeModelEntry(filter);
			
			if(this.Command == null)
				return entry;

			// Anonymous functions inside a struct cannot use 'this', so the lambda captures a
			// local copy of Directory.
			string baseDirectory = this.Directory;
			entry.AddArguments(KeyValueSplitter.SplitArguments(this.Command ?? ""), path =>
			{
				if(NeedsCombineWithPath(path))
					path = baseDirectory + "/" + path;
				return mapper(path);
			});

			return entry;
		}
	}
	
	public CompileCommandDatabase(string fileName)
	{
		commands = new List<CompileCommand>();
		
		using(IEnumerator<Token> tokens = Tokenize(fileName).GetEnumerator())
		{
			if(!tokens.MoveNext())
				return;
			
			Token t = tokens.Current;
			
			if(t.Kind == Lexer2.TokenType.Bracket && t.Text == "[")
			{}
			else
				throw new Exception("Expected '[' in the compile command database");
			
			while(true)
			{
				if(!tokens.MoveNext())
					throw new Exception("Unexpected end of compile command database");
				t = tokens.Current;
				
				// ']' is accepted here only before any command has been added, so "[]" parses, but
				// a trailing comma before ']' throws because '{' is then required.
				if(commands.Count == 0 && t.Kind == Lexer2.TokenType.Bracket && t.Text == "]")
					break;
				
				if(t.Kind == Lexer2.TokenType.Bracket && t.Text == "{")
				{}
				else
					throw new Exception("Expected '{' in the compile command database");
				
				CompileCommand toAdd = new CompileCommand();
				
				while(true)
				{
					if(!tokens.MoveNext())
						throw new Exception("Unexpected end of compile command database");
					t = tokens.Current;
					
					if(t.Kind != Lexer2.TokenType.StringLiteral)
						throw new Exception("Expected a string literal in the compile command database");
					
					// The surrounding quotes are removed and escape sequences are decoded.
					string k = Unquote(t.Text);
					
					if(!tokens.MoveNext())
						throw new Exception("Unexpected end of compile command database");
					t = tokens.Current;
					
					if(t.Kind != Lexer2.TokenType.Operator || t.Text != ":")
						throw new Exception("Expected ':' in the compile command database");
					
					if(!tokens.MoveNext())
						throw new Exception("Unexpected end of compile command database");
					t = tokens.Current;
					
					if(t.Kind != Lexer2.TokenType.StringLiteral)
						throw new Exception("Expected a string literal in the compile command database");
					
					string v = Unquote(t.Text);
					
					// Unknown keys are ignored, and for a repeated key the last value wins.
					switch(k)
					{
					case "directory":
						toAdd.Directory = v;
						break;
					case "command":
						toAdd.Command = v;
						break;
					case "file":
						toAdd.File = v;
						break;
					}
					
					if(!tokens.MoveNext())
						throw new Exception("Unexpected end of compile command database");
					t = tokens.Current;
					
					// Any token other than ',' ends the object and must then be '}'.
					if(t.Text != ",")
						break;
				}
				
				if(t.Text != "}")
					throw new Exception("Unexpected " + t.Text + " in the compile command database");
				
				commands.Add(toAdd);
				
				if(!tokens.MoveNext())
					throw new Exception("Unexpected end of compile command database");
				t = tokens.Current;

				// Any token other than ',' ends the array and is checked below.
				if(t.Text != ",")
					break;
			}
			
			// An empty file or an empty array yields no commands.
			if(t.Text == "]")
			{}
			else
				throw new Exception("Unexpected " + t.Text + " in the compile command database");
		}
	}
	
	public IEnumerable<CompileCommand> Commands
	{
		get
		{
			return commands;
		}
	}
	
	private List<CompileCommand> commands = new List<CompileCommand>();
	
	private static string Unquote(string text)
	{
		if(text.Length >= 2 && text[0] == '\"' && text[text.Length - 1] == '\"')
			text = text.Substring(1, text.Length - 2);
		
		var sb = new System.Text.StringBuilder(text.Length);
		for(int i = 0; i < text.Length; i++)
		{
			char c = text[i];
			if(c != '\\' || i + 1 >= text.Length)
			{
				sb.Append(c);
				continue;
			}
			
			char e = text[++i];
			switch(e)
			{
			case 'n': sb.Append('\n'); break;
			case 'r': sb.Append('\r'); break;
			case 't': sb.Append('\t'); break;
			case 'b': sb.Append('\b'); break;
			case 'f': sb.Append('\f'); break;
			case 'u':
				ushort code;
				if(i + 4 < text.Length && ushort.TryParse(text.Substring(i + 1, 4), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out code))
				{
					sb.Append((char)code);
					i += 4;
				}
				else
					sb.Append("\\u");
				break;
			default: sb.Append(e); break;
			}
		}
		return sb.ToString();
	}
	
	/// <summary>
	/// Tokenizes the file one line at a time. Lexer state is passed by ref, so it carries across
	/// lines, and each token's text is cut from its line by Start and Length. The file stays open
	/// until enumeration ends or the constructor's using disposes the enumerator.
	/// </summary>
	private static IEnumerable<Token> Tokenize(string fileName)
	{
		using(StreamReader sr = new StreamReader(fileName))
		{
			Lexer2.TokenType state = Lexer2.TokenType.Whitespace;
			Lexer parser = new Lexer(null, false);

			while(true)
			{
				string line = sr.ReadLine();
				if(line == null)
					break;
				
				Lexer2.Token[] tokens = parser.Tokenize(line, ref state, false);
				// A line whose tokenizer result is null contributes no tokens.
				if(tokens == null)
					continue;
				
				foreach(var t in tokens)
					yield return new Token()
					{
						Kind = t.Type,
						Text = line.Substring(t.Start, t.Length)
					};
			}
			
			parser = null;
		}
	}

	/// <summary>
	/// Pairs a lexer token kind with the text it covers.
	/// </summary>
	private struct Token
	{
		public Lexer2.TokenType Kind;
		public string Text;
	}
}
