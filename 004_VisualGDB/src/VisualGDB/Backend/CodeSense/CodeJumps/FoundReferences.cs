/*
 * Holds the results of a reference search grouped by file and flattens them into one list for
 * display. Callers add files with AddFileRecord and quotes with AddQuote, then ApplyFilter builds
 * LinearRecords. Setting Filter or toggling a file's IsExpanded reruns ApplyFilter, and each
 * rebuild raises PropertyChanged for LinearRecords so that bound views refresh.
 */
using GalleRio.IntelliSense;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace VisualGDB.Backend.CodeSense.CodeJumps
{
	public class FoundReferences : INotifyPropertyChanged
	{
		private LinearRecord[] _LinearRecords;
		private string _Filter;
		readonly List<FileRecord> _FileRecords = new List<FileRecord>();

		/// <summary>
		/// Files whose path contains the filter keep all their quotes; other files keep only quotes
		/// whose text contains it, both case-insensitively. A file left with no quotes is dropped,
		/// even when its path matches, and a collapsed file shows only its own row. For filter
		/// "io", a.cpp with quotes "x" and "ratio" yields a.cpp then "ratio", while io.h with no
		/// quotes is left out.
		/// </summary>
		public void ApplyFilter()
		{
			var l = new List<LinearRecord>();
			foreach (var f in _FileRecords)
			{
				var fileMatches = string.IsNullOrEmpty(_Filter) || f.FilePath.IndexOf(_Filter, StringComparison.InvariantCultureIgnoreCase) != -1;
				var refs = f.AllReferences.Where(r => fileMatches || string.IsNullOrEmpty(_Filter) || r.OriginalText.IndexOf(_Filter, StringComparison.InvariantCultureIgnoreCase) != -1).ToArray();
				if (refs.Length > 0)
				{
					l.Add(f);
					if (f.IsExpanded)
						foreach (var r in refs)
							l.Add(r);
				}
			}
			LinearRecords = l.ToArray();
		}

		/// <summary>
		/// Null until ApplyFilter first runs.
		/// </summary>
		public LinearRecord[] LinearRecords
		{
			get { return _LinearRecords; }
			set { _LinearRecords = value; OnPropertyChanged(nameof(LinearRecords)); }
		}

		public string Filter
		{
			get { return _Filter; }
			// The list is rebuilt at once for the new filter.
			set { _Filter = value; OnPropertyChanged(nameof(Filter)); ApplyFilter(); }
		}

		public event PropertyChangedEventHandler PropertyChanged;
		protected void OnPropertyChanged(string name)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
		}

		/// <summary>
		/// Files keep their order of addition, which ApplyFilter preserves; the path is the file
		/// row's only display block.
		/// </summary>
		public FileRecord AddFileRecord (string filePath)
		{
			var r = new FileRecord(this, filePath, new ColoredTextBlock2[] { new ColoredTextBlock2(filePath)});
			_FileRecords.Add(r);
			return r;
		}
		public string Summary { get; set; }

		public class LinearRecord
		{
			public virtual bool IsFile => false;
			public LinearRecord(ColoredTextBlock2[] blocks)
			{
				Blocks = blocks;
			}
			public ColoredTextBlock2[] Blocks { get; }
			public virtual bool IsExpanded { get; set; }
		}

		public class ReferenceRecord : LinearRecord
		{
			public readonly FileRecord File;
			public readonly string OriginalText;
			public readonly int LineNumber;

			public ReferenceRecord(FileRecord file, int lineNumber, string originalText, ColoredTextBlock2[] blocks) : base(blocks)
			{
				File = file;
				LineNumber = lineNumber;
				OriginalText = originalText;
			}
		}

		public class FileRecord : LinearRecord, INotifyPropertyChanged
		{
			private readonly FoundReferences _References;
			public readonly List<ReferenceRecord> AllReferences = new List<ReferenceRecord>();
			public string FilePath { get; }
			public new virtual bool IsFile => true;
			/// <summary>
			/// Files start expanded, so their quotes show by default.
			/// </summary>
			private bool _IsExpanded = true;
			public event PropertyChangedEventHandler PropertyChanged;

			public FileRecord(FoundReferences refs, string filePath, ColoredTextBlock2[] blocks) : base(blocks)
			{
				_References = refs;
				FilePath = filePath;
			}

			public override bool IsExpanded
			{
				get { return _IsExpanded; }
				// Each change rebuilds the owner's flat list, which adds or removes this file's
				// quotes.
				set { _IsExpanded = value; OnPropertyChanged(nameof(IsExpanded));
					_References.ApplyFilter();
				}
			}
			protected void OnPropertyChanged(string name)
			{
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
			}

			public void AddQuote(string lineText, int lineNumber, ColoredTextBlock2[] blocks)
			{
				AllReferences.Add(new ReferenceRecord(this, lineNumber, lineText, blocks));
			}
		}
	}
}
