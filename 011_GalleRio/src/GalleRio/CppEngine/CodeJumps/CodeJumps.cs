/*
 * Holds the data a code-navigation search hands to a popup view: progress and message records,
 * found references grouped under files, and two sets of related entities. FoundReferences keeps
 * every FileRecord and its quotes, and rebuilds a flat LinearRecords array when asked. Setting
 * Filter, or toggling a file's IsExpanded, calls ApplyFilter, which raises a change notice so a
 * bound view can refresh. The interfaces describe a search that is started for a plane, reports
 * progress and messages, and can be cancelled or moved to the background.
 */
using System;
using System.IO;

using System.ComponentModel;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml.Serialization;


using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Threading;

using GalleRio.IntelliSense;

namespace GalleRio.CppEngine.CodeJumps
{
	[Obfuscation(Exclude=true)] 
	public class ProgressRecord
	{
		public ProgressRecord(string primaryText, string secondaryText, double progress)
		{
			PrimaryText = primaryText;
			SecondaryText = secondaryText;
			Progress = progress;
		}

		public string PrimaryText { get; }
		public string SecondaryText { get; }
		public double Progress { get; }

		public bool IsIndeterminate
		{
			// Negative or NaN progress means the amount is unknown: -1 gives true, while 0.5 gives
			// false.
			get { return Progress < 0 || double.IsNaN(Progress); }
		}
	}

	[Obfuscation(Exclude=true)] 
	public class MessageRecord
	{
		public readonly Exception Exception;
		
		/// <summary>
		/// Takes the text from the exception and marks the record as an error; a null exception
		/// throws here when Message is read.
		/// </summary>
		public MessageRecord(Exception exception)
		{
			Exception = exception;
			Text = exception.Message;
			IsError = true;
		}

		public MessageRecord(string text)
		{
			Text = text;
			IsError = false;
		}

		public string Text { get; }
		public bool IsError { get; }
	}

	[Obfuscation(Exclude=true)]
	public class FoundReferences : INotifyPropertyChanged
	{
		private LinearRecord[] _LinearRecords;
		private string _Filter;
		/// <summary>
		/// Rebuilds the flat list in insertion order: each file that keeps at least one reference
		/// is added, followed by those references only while the file is expanded. If a file's path
		/// contains the filter, all of its references are kept; otherwise only references whose
		/// original text contains it survive, ignoring case. For example, filter "foo" keeps every
		/// line of "a/foo.cpp" but only the lines containing "foo" in "b.cpp". A file with no
		/// references never appears, even when the filter is empty.
		/// </summary>
		public void ApplyFilter()
		{
			List<LinearRecord> filtered=new List<LinearRecord>();
			foreach(FileRecord fr in _FileRecords)
			{
				bool fileMatches=string.IsNullOrEmpty(_Filter) || fr.FilePath.IndexOf(_Filter, StringComparison.InvariantCultureIgnoreCase)!=-1;
				ReferenceRecord[] filteredRefs=fr.AllReferences.Where(r=>fileMatches || string.IsNullOrEmpty(_Filter) || r.OriginalText.IndexOf(_Filter, StringComparison.InvariantCultureIgnoreCase)!=-1).ToArray();
				if(filteredRefs.Length>0)
				{
					filtered.Add(fr);
					if(fr.IsExpanded)
						foreach(var r in filteredRefs)
							filtered.Add(r);
				}
			}
			
			// Assigning the property rather than the field is what raises the change notice.
			LinearRecords=filtered.ToArray();
		}
		
		public LinearRecord[] LinearRecords { get { return _LinearRecords; } 
			set { _LinearRecords=value; OnPropertyChanged("LinearRecords"); }
		}
		
		public string Filter { get { return _Filter; } 
			// The field is stored before the rebuild because ApplyFilter reads _Filter.
			set { _Filter=value; OnPropertyChanged("Filter"); ApplyFilter(); }
		}

		public event PropertyChangedEventHandler PropertyChanged;
		protected void OnPropertyChanged(string name)
		{
			if (PropertyChanged != null)
				PropertyChanged(this, new PropertyChangedEventArgs(name));
		}
		
		/// <summary>
		/// The file's only display block is its path. Paths are not checked for duplicates, and
		/// LinearRecords stays unchanged until ApplyFilter runs.
		/// </summary>
		public FileRecord AddFileRecord(string filePath)
		{
			FileRecord fr = new FileRecord(this, filePath, new ColoredTextBlock2[] { new ColoredTextBlock2(filePath) });
			_FileRecords.Add(fr);
			return fr;
		}

		private readonly List<FileRecord> _FileRecords = new List<FileRecord>();
		
		public string Summary { get; set; }
		
		/// <summary>
		/// Base row of the flat list. Here IsExpanded is a plain property and has no effect on the
		/// list.
		/// </summary>
		public class LinearRecord
		{
			public virtual bool IsFile { get { return false; } }

			public LinearRecord(ColoredTextBlock2[] blocks) 
			{
				Blocks=blocks;
			}
			
			public ColoredTextBlock2[] Blocks { get; }
			public virtual bool IsExpanded { get; set; }
		}

		public class ReferenceRecord: LinearRecord
		{
			public readonly FileRecord File;
			public readonly string OriginalText;
			public readonly int LineNumber;
			
			public ReferenceRecord(FileRecord file, int lineNumber, string originalText, ColoredTextBlock2[] blocks) : base(blocks)
			{
				File=file;
				LineNumber=lineNumber;
				OriginalText=originalText;
			}
		}

		public class FileRecord : LinearRecord, INotifyPropertyChanged
		{
			private readonly FoundReferences _References;
			public string FilePath { get; }
			public readonly List<ReferenceRecord> AllReferences = new List<ReferenceRecord>();
			
			public override bool IsFile { get { return true; } }
			public event PropertyChangedEventHandler PropertyChanged;

			public FileRecord(FoundReferences refs, string filePath, ColoredTextBlock2[] blocks) : base(blocks)
			{
				_References = refs;
				FilePath = filePath;
			}
			
			/// <summary>
			/// Files start expanded, so their references are listed on the first rebuild.
			/// </summary>
			private bool _IsExpanded=true;
			public override bool IsExpanded 
			{ 
				get { return _IsExpanded; }
				// Every set, even to the same value, rebuilds the owner's whole list.
				set { _IsExpanded=value; OnPropertyChanged("IsExpanded"); _References.ApplyFilter(); }
			}

			protected void OnPropertyChanged(string name)
			{
				if (PropertyChanged != null)
					PropertyChanged(this, new PropertyChangedEventArgs(name));
			}

			/// <summary>
			/// The quote is only stored and appears after the next ApplyFilter.
			/// </summary>
			public void AddQuote(string lineText, int lineNumber, ColoredTextBlock2[] blocks)
			{
				AllReferences.Add(new ReferenceRecord(this, lineNumber, lineText, blocks));
			}
		}
	}

	[Obfuscation(Exclude=true)]
	public class FoundRelations
	{
		public string Summary { get; }

		/// <summary>
		/// When swapLeftAndRight is set, the two arrays are exchanged as given, so a caller can
		/// pass them in one order and have them shown reversed.
		/// </summary>
		public FoundRelations(Entity[] left, Entity[] right, Entity mainEntity, string summary, bool swapLeftAndRight)
		{
			if(swapLeftAndRight)
			{
				Left=right;
				Right=left;
			}
			else
			{
				Left=left;
				Right=right;
			}
			
			Summary=summary;
			MainEntity=mainEntity;
		}
		public Entity[] Left, Right;
		public Entity MainEntity;
		
		[Obfuscation(Exclude=true)]
		public enum IconType
		{
			None, Field, Method, Class
		}
		
		public class Entity
		{
			public IconType Icon;
			public readonly string FQN;
			public readonly string LongUserFriendlyName;

			protected Entity(string fqn, string longUserFriendlyName)
			{
				FQN = fqn;
				LongUserFriendlyName = longUserFriendlyName;
			}
			
			public bool MatchesFilter(string filter)
			{
				// A null name counts as empty, so such an entity matches only an empty filter.
				return string.IsNullOrEmpty(filter) || (LongUserFriendlyName??"").IndexOf(filter, StringComparison.InvariantCultureIgnoreCase)!=-1;
			}
		}

		public string LeftPlaceholder;
		public string RightPlaceholder;
	}

	[Obfuscation(Exclude = true)]
	public enum CodeJumpPlane
	{
		References, Calls, Overrides, Classes, DataUse, FunctionPointerAssignments, QuickInfo
	}

	[Obfuscation(Exclude=true)] 
	public interface IClickableEntity
	{
		void HandleClick();
	}
	 
	[Obfuscation(Exclude=true)]
	public interface ICodeJumpsPopup
	{
		event Action<DependencyObject> VisualParentChanged;
		event Action SearchStarting;
		event Action RequestClosePopup;
	}
	 
	[Obfuscation(Exclude=true)] 
	public interface ICodeJumpsSearchOperation : INotifyPropertyChanged
	{
		void Cancel();
		Typeface SourceCodeFont { get; }
		double SourceCodeFontSize { get; }
		
		CodeJumpPlane Plane{get;}
		ProgressRecord Progress { get; }
		MessageRecord Message { get; }
		FoundReferences References { get; }
		FoundRelations Relations { get; }
		bool SearchCompleted { get; }

		void ConvertToBackground();
	}

	[Obfuscation(Exclude=true)]
	public interface ICodeJumpsSearchStarter
	{
		CodeJumpPlane InitialPlane {get;}
		CodeJumpPlane[] AvailablePlanes {get;}
		ICodeJumpsSearchOperation StartSearch(CodeJumpPlane? plane);
		bool SearchEntireSolution { get; set; }
	}
}
