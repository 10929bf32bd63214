using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Controls;
using MeldeTia.Tools;
using ObroVex.Session;
using ZalmeZa.Documents;
using ZalmeZa.Editor.Coordinates;
using ZalmeZa.Editor.Interfaces;

namespace ObroVex.GUI.PromptCompletionPopup
{
	/// <summary>
	/// The @-completion popup of the AI prompt editor (PromptViewModel shows it when '@' is typed,
	/// or when typing goes on inside an @-name): the techniques of the AI sheets, and the solution's
	/// files and the target file's symbols that the IDE host finds (ErrorSetProvider.CreateSession),
	/// filtered by the name typed after the '@'. Committing one puts its tag after the '@' in the
	/// prompt and hands its reference to the editor (ReferenceCommitted); the popup is dismissed
	/// either way (Dismissed).
	/// </summary>
	public class ModelImpl : ObservableBase, IEditorView
	{
		/// <summary>
		/// One item of the list: its text, and the reference that committing it makes.
		/// </summary>
		public class Candidate
		{
			public readonly string Text;
			public readonly PromptBasedReference Reference;

			public Candidate(string text, PromptBasedReference reference)
			{
				Text = text;
				Reference = reference;
			}

			public override string ToString() => Text;
		}

		readonly SourceCoordinates _Position;
		readonly DocumentRenderer _Document;
		readonly ListBox _List = new ListBox { MinWidth = 200, MaxHeight = 300 };
		readonly List<Candidate> _Candidates = new List<Candidate>();
		SymbolSearchBase _Search;
		Candidate[] _FilteredResults = new Candidate[0];
		bool _Closed;

		public event EventHandler<ReferenceCommittedArgs> ReferenceCommitted;
		public event EventHandler Dismissed;
		public event Action CloseRequested;

		/// <param name="position">Where the '@' stands in the prompt</param>
		/// <param name="filter">The name typed after it so far; null when only '@' was typed</param>
		public ModelImpl(SourceCoordinates position, DocumentRenderer document, AIEngine host, DocumentPath targetFile, string filter)
		{
			_Position = position;
			_Document = document;
			_List.MouseDoubleClick += (s, e) => CommitSelection();

			foreach (var tag in host.Augmentations.GetTechniques().Keys)
				_Candidates.Add(new Candidate(tag, new PromptBasedReference.TechniqueReference { Tag = tag }));
			RefilterCollection();

			var provider = host.ErrorSetProvider;
			if (provider != null)
			{
				_Search = provider.CreateSession(new DocumentOpenRequest(targetFile, filter, SearchScope.Files | SearchScope.Symbols));
				_Search.SymbolFound += OnSymbolFound;
				new Thread(RunSearch) { IsBackground = true }.Start();
			}
		}

		public object Control => _List;

		public Candidate[] FilteredResults => _FilteredResults;

		public Candidate SelectedItem => _List.SelectedItem as Candidate;

		void RunSearch()
		{
			try
			{
				_Search?.FindMatch(new CancellationCheck(this));
			}
			catch (Exception ex)
			{
				LoggerExtensions.LogError(_Document, ex, "failed to look up the @-completion's files and symbols");
			}
		}

		class CancellationCheck : ErrorReportingContext
		{
			readonly ModelImpl _Owner;
			public CancellationCheck(ModelImpl owner) => _Owner = owner;
			public bool IsCancellationRequested() => _Owner._Closed;
		}

		/// <summary>
		/// Called on the search's thread: the match joins the list on the popup's.
		/// </summary>
		void OnSymbolFound(SymbolLocation2 match)
		{
			Candidate candidate = null;
			if (match is SymbolLocation2.SymbolFileMatch file)
				candidate = new Candidate(file.Path.FileName, new PromptBasedReference.FileReference { Tag = MakeTag(file.Path.FileName), FullPath = file.Path });
			else if (match is SymbolLocation2.SymbolEntry symbol)
				candidate = new Candidate(symbol.ToString(), new PromptBasedReference.SymbolReference
				{
					Tag = MakeTag(symbol.DisplayName),
					Icon = (int)symbol.Icon,
					LanguageID = symbol.LanguageID,
					Token = symbol.DisplayName,
					CanonicalID = new ZalmeZa.Parsing.CanonicalSymbolID { Value = symbol.Name.RawName },
					File = symbol.File.IsValid ? new PromptBasedReference.FileReference { Tag = MakeTag(symbol.File.FileName), FullPath = symbol.File } : null,
				});
			if (candidate == null || candidate.Reference.Tag == "")
				return;

			_List.Dispatcher.BeginInvoke(new Action(() =>
			{
				if (_Closed)
					return;
				_Candidates.Add(candidate);
				RefilterCollection();
			}));
		}

		/// <summary>
		/// A tag is the name with the characters that cannot stand in an @-name left out (a symbol
		/// "operator +" gives "operator+").
		/// </summary>
		static string MakeTag(string name)
		{
			return new string((name ?? "").Where(c =>
			{
				int end = 0;
				PromptParser.SkipReferenceName(c.ToString(), ref end);
				return end == 1;
			}).ToArray());
		}

		/// <summary>
		/// The name typed after the '@' so far, read from the prompt's line.
		/// </summary>
		string GetTypedName()
		{
			var line = _Document.MergedDocument.GetLine(_Position.Line).Text;
			if (line == null || _Position.CharOffset >= line.Length || line[_Position.CharOffset] != '@')
				return null;
			int end = _Position.CharOffset + 1;
			PromptParser.SkipReferenceName(line, ref end);
			return line.Substring(_Position.CharOffset + 1, end - _Position.CharOffset - 1);
		}

		/// <summary>
		/// Shows the items whose text contains the typed name (ignoring case), those starting with
		/// it first; the popup closes when the '@' is gone.
		/// </summary>
		public void RefilterCollection()
		{
			var name = GetTypedName();
			if (name == null)
			{
				CloseRequested?.Invoke();
				return;
			}

			var selected = SelectedItem;
			_FilteredResults = _Candidates
				.Where(c => c.Text.IndexOf(name, StringComparison.InvariantCultureIgnoreCase) >= 0)
				.OrderBy(c => c.Text.StartsWith(name, StringComparison.InvariantCultureIgnoreCase) ? 0 : 1)
				.ThenBy(c => c.Text, StringComparer.InvariantCultureIgnoreCase)
				.ToArray();
			_List.ItemsSource = _FilteredResults;
			_List.SelectedItem = _FilteredResults.Contains(selected) ? selected : _FilteredResults.FirstOrDefault();
			OnPropertyChanged(nameof(FilteredResults));
		}

		/// <summary>
		/// Up and down (LogLevel.Low and Normal) move the selection; other keys are the editor's.
		/// </summary>
		public bool OnCompletionKeyIntercepted(LogLevel key)
		{
			int index = Array.IndexOf(_FilteredResults, SelectedItem);
			switch (key)
			{
				case LogLevel.Low:
					index = Math.Max(0, index - 1);
					break;
				case LogLevel.Normal:
					index = Math.Min(_FilteredResults.Length - 1, index + 1);
					break;
				default:
					return false;
			}
			if (index >= 0 && index < _FilteredResults.Length)
			{
				_List.SelectedItem = _FilteredResults[index];
				_List.ScrollIntoView(_List.SelectedItem);
			}
			return true;
		}

		/// <summary>
		/// Tab and Enter commit the selected item instead of being typed; a space or any other
		/// character that cannot stand in an @-name ends the name and closes the popup.
		/// </summary>
		public CharacterInterceptResult OnCharacterIntercepted(char character)
		{
			if (CharacterInterceptResult.IsCommitKey(character))
			{
				if (SelectedItem == null)
				{
					CloseRequested?.Invoke();
					return default;
				}
				CommitSelection();
				return new CharacterInterceptResult { SuppressInput = true };
			}

			int end = 0;
			PromptParser.SkipReferenceName(character.ToString(), ref end);
			if (end == 0)
				CloseRequested?.Invoke();
			return default;
		}

		/// <summary>
		/// The caret leaving the '@'-name (another line, or before the '@') closes the popup.
		/// </summary>
		public void OnCaretMoved(SourceCoordinates position)
		{
			if (position.Line != _Position.Line || position.CharOffset <= _Position.CharOffset)
				CloseRequested?.Invoke();
		}

		/// <summary>
		/// Replaces the typed name with the selected item's tag and hands its reference to the
		/// editor.
		/// </summary>
		public void CommitSelection()
		{
			var selected = SelectedItem;
			var name = GetTypedName();
			if (selected == null || name == null)
				return;

			var range = new SourceRange(new SourceCoordinates(_Position.Line, _Position.CharOffset + 1), new SourceCoordinates(_Position.Line, _Position.CharOffset + 1 + name.Length));
			_Document.MergedDocument.SetContent(null, new[] { new DocumentRun(range, selected.Reference.Tag + " ", ContentFormat.PlainText) });
			ReferenceCommitted?.Invoke(this, new ReferenceCommittedArgs(selected.Reference));
			CloseRequested?.Invoke();
		}

		/// <summary>
		/// Closes the popup without committing anything (the prompt editor's CancelCompletion).
		/// </summary>
		public void Cancel()
		{
			CloseRequested?.Invoke();
		}

		/// <summary>
		/// The editor disposes the popup once it is closed: the search stops and the prompt editor
		/// is told.
		/// </summary>
		public void Dispose()
		{
			if (_Closed)
				return;
			_Closed = true;
			if (_Search != null)
			{
				_Search.SymbolFound -= OnSymbolFound;
				_Search.Dispose();
			}
			Dismissed?.Invoke(this, EventArgs.Empty);
		}
	}
}
