using Microsoft.VisualStudio.Shell.Interop;
using ZalmeZa;
using GalleRio;
using GalleRio.CppEngine;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using VisualGDB.WPF.Adornments;
using CompilerFlagChunkForCodeSense = CppProjectEngine.Interfaces.CompilerFlagChunkForCodeSense;
using CompilerFlagsForCodeSense = CppProjectEngine.Interfaces.CompilerFlagsForCodeSense;
using ZalmeZa.Editor.Coordinates;

public struct ParseContext
{
	public List<TextRange[]> groups;

	public List<SpanRecord> records;

	public SourceSpanInfo[] spans;

	public IBraceValidator validator;

	public ICompletionSourceFactory completionFactory;

	public IDefinitionLookup definitionLookup;

	public IReferenceResolver referenceResolver;

	public IBraceSession session;

	/// <summary>
	/// Picks up only the interfaces the provider actually implements. Any missing one stays null,
	/// so callers must check each one before using it.
	/// </summary>
	public ParseContext(object provider)
	{
		completionFactory = provider as ICompletionSourceFactory;
		definitionLookup = provider as IDefinitionLookup;
		referenceResolver = provider as IReferenceResolver;
		groups = null;
		records = null;
		session = null;
		spans = null;
		validator = null;
	}
	public class SpanRecord
	{
		public Microsoft.VisualStudio.TextManager.Interop.TextSpan span;

		public string text;

		public bool isOpen;

		public bool isClosed;

		/// <summary>
		/// Compares only text and span; isOpen and isClosed do not take part in equality.
		/// </summary>
		public override bool Equals(object obj)
		{
			if (obj == null || !(obj is SpanRecord))
			{
				return false;
			}
			SpanRecord other = obj as SpanRecord;
			bool textEqual = false;
			bool spanEqual = false;
			// Returns false when exactly one side has null text. After this check, a null on the
			// other side means both are null.
			if (text == null != (other.text == null))
			{
				return false;
			}
			if (other.text == null)
			{
				textEqual = true;
			}
			else
			{
				textEqual = (text == other.text);
			}
			spanEqual = other.span.Equals(span);
			return textEqual && spanEqual;
		}
	}
	public struct FileReference
	{
		public string path;

		public TextRange position;

		public string name;

		/// <summary>
		/// A null position becomes an empty range, so position is never null after construction.
		/// </summary>
		public FileReference(string path, TextRange position = null, string name = null)
		{
			this.path = path;
			this.position = (position ?? new TextRange());
			try
			{
				// Path.GetFileName throws on paths with invalid characters in .NET Framework. Such
				// paths get the display name "???" instead of failing the constructor.
				this.name = (name ?? System.IO.Path.GetFileName(path));
			}
			catch
			{
				this.name = "???";
			}
		}
	}
	public enum TriggerKind
	{
		None2,
		Typed,
		Invoked,
		Backspace
	}
	public interface IScheduler
	{
		bool IsIdle
		{
			get;
		}

		void Schedule(double delay);
	}
	public struct BraceMatch
	{
		public SourceCoordinates location;

		public char openChar;

		public char closeChar;
	}
	public interface IReferenceResolver
	{
		FileReference ResolveReference(TriggerKind trigger, Microsoft.VisualStudio.TextManager.Interop.IVsTextView view, int line, int column, IScheduler scheduler);
	}
	public interface ICompletionSourceFactory
	{
		ICompletionSource CreateCompletionSource(Microsoft.VisualStudio.TextManager.Interop.IVsTextView view, int line, int column, ITextBuffer buffer);
	}
	public interface IDefinitionLookup
	{
		System.Collections.Generic.KeyValuePair<string, TextRange> FindDefinition(Microsoft.VisualStudio.TextManager.Interop.IVsTextView view, int line, int column);
	}
	public interface IBraceSession : System.IDisposable
	{
		ItemGroup[] entries
		{
			get;
		}

		BraceMatch brace
		{
			get;
		}

		int position
		{
			get;
		}

		bool TryMatchAt(int line, int column, string text);
	}
}
