// Stand-in for the RefactorScript interpreter (its parser and evaluator), which is not part of
// this tree. It holds only the members that FileCollection (/refactor and /longselftest) and
// ObjectDeserializer (the values that the code-sense engine exports for a script) call.
// Parsing and evaluating refuse with a NotSupportedException that says so, so that a script run
// stops with that message instead of crashing; FileCollection's own catalogue of script files
// keeps its logic and records the refusal as the script's LoadError.
using System;
using System.Collections.Generic;

namespace RefactorScript
{
	public static class Interpreter
	{
		public const string MissingMessage = "The RefactorScript interpreter is not part of this tree: scripts cannot be parsed or run.";
	}

	/// <summary>
	/// Collects the diagnostics of a parse or a run.
	/// </summary>
	public class MessageSink
	{
		public class Message
		{
			public readonly string Text;

			public Message(string text)
			{
				Text = text;
			}

			public string Format() => Text;
		}

		readonly List<Message> _Messages = new List<Message>();

		public Message[] Messages => _Messages.ToArray();
	}

	/// <summary>
	/// A message the parser reports while it reads a script: its kind and the tokens it names.
	/// </summary>
	public class ParseMessage
	{
		public class Argument
		{
			public readonly string Text;

			public Argument(string text)
			{
				Text = text;
			}

			public string Describe() => Text;
		}

		public string Kind;
		public Argument[] Arguments = new Argument[0];
	}

	/// <summary>
	/// A node of a script's documentation blocks (Description, SuggestFor).
	/// </summary>
	public abstract class CommentNode
	{
		public class TextComment : CommentNode
		{
			public string Text;
		}

		public class TagNode : CommentNode
		{
			public string Tag;
		}
	}

	/// <summary>
	/// One parsed script unit.
	/// </summary>
	public class SourceUnit
	{
		public class Block
		{
			public CommentNode[] Nodes = new CommentNode[0];
		}

		readonly Dictionary<string, Block> _Blocks = new Dictionary<string, Block>();

		/// <summary>
		/// The documentation block of the given name, or null.
		/// </summary>
		public Block FindBlock(string name) => _Blocks.TryGetValue(name, out var block) ? block : null;
	}

	/// <summary>
	/// A value that a script works with.
	/// </summary>
	public abstract class DataValue2
	{
		public class ListValue : DataValue2
		{
			public readonly DataValue2[] Items;

			public ListValue(DataValue2[] items)
			{
				Items = items;
			}
		}

		public class StringValue : DataValue2
		{
			public readonly string Value;

			public StringValue(string value)
			{
				Value = value;
			}
		}

		/// <summary>
		/// A number; a truth value is 1 or 0.
		/// </summary>
		public class BoolValue : DataValue2
		{
			public readonly int Value;

			public BoolValue(int value)
			{
				Value = value;
			}
		}

		/// <summary>
		/// A position in a source file (a symbol's declaration), with the index of the entity there
		/// or -1.
		/// </summary>
		public class SymbolValue : DataValue2
		{
			public readonly string File;
			public readonly int Position;
			public readonly int Index;

			public SymbolValue(string file, int position, int index)
			{
				File = file;
				Position = position;
				Index = index;
			}
		}

		/// <summary>
		/// A value that names another top-level value by its key.
		/// </summary>
		public class ReferenceValue : DataValue2
		{
			public readonly string Key;

			public ReferenceValue(string key)
			{
				Key = key;
			}

			/// <summary>
			/// The value this reference stands for, once it is found.
			/// </summary>
			public DataValue2 Resolve(DataValue2 target) => target;
		}

		/// <summary>
		/// An object with a name, the names of its types, and named properties.
		/// </summary>
		public class ObjectValue : DataValue2
		{
			public string Name;
			public readonly string[] TypeNames;
			readonly Dictionary<string, DataValue2> _Properties = new Dictionary<string, DataValue2>();

			public ObjectValue(string name, string[] typeNames)
			{
				Name = name;
				TypeNames = typeNames;
			}

			public IEnumerable<KeyValuePair<string, DataValue2>> Properties => _Properties;

			public DataValue2 this[string key]
			{
				get => _Properties.TryGetValue(key, out var value) ? value : null;
				set => _Properties[key] = value;
			}
		}
	}

	/// <summary>
	/// Gives the evaluator the text of a source range.
	/// </summary>
	public interface SourceProvider
	{
		string ReadSource(string path, int start, int end);
	}

	/// <summary>
	/// A parsed expression (an extra script argument).
	/// </summary>
	public abstract class ExpressionNode
	{
		public abstract DataValue2 Evaluate(EvalContext scope, EvaluationContext context);
	}

	/// <summary>
	/// The scope that a run of a script evaluates in.
	/// </summary>
	public class EvaluationContext
	{
	}

	public class SourceParser
	{
		public readonly string[] Lines;
		public readonly MessageSink Sink;

		public event EventHandler<ParseMessage> MessageReported;

		public SourceParser(string[] lines, MessageSink sink)
		{
			Lines = lines;
			Sink = sink;
		}

		public SourceUnit[] Parse() => throw new NotSupportedException(Interpreter.MissingMessage);

		public static SourceUnit FindMainUnit(SourceUnit[] units) => throw new NotSupportedException(Interpreter.MissingMessage);

		public static ExpressionNode[] ParseExpressions(string text, MessageSink sink) => throw new NotSupportedException(Interpreter.MissingMessage);
	}

	public class EvalContext
	{
		public readonly SourceProvider Sources;
		public readonly MessageSink Sink;

		public EvalContext(SourceProvider sources, MessageSink sink)
		{
			Sources = sources;
			Sink = sink;
		}

		public EvaluationContext CreateContext(SourceUnit[] units) => throw new NotSupportedException(Interpreter.MissingMessage);

		public void Run(SourceUnit mainUnit, DataValue2 self, EvaluationContext context, DataValue2[] arguments) => throw new NotSupportedException(Interpreter.MissingMessage);

		public string GetOutput() => throw new NotSupportedException(Interpreter.MissingMessage);
	}
}
