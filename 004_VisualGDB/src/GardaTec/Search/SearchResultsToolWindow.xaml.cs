using MeldeTia.Text;
using MeldeTia.Tools;
using Dravidor.GUI.Portable;
using Dravidor.GUI.Portable.Controls.Trees;
using Dravidor.GUI.Portable.Services;
using Dravidor.GUI.Portable.Tools;
using GardaTec;
using ZalmeZa;
using ZalmeZa.Documents;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace GardaTec.Search
{
	/// <summary>
	/// Interaction logic for SearchResultsToolWindow.xaml
	/// </summary>
	public partial class SearchResultsToolWindow : UserControl
	{
		public SearchResultsToolWindow.ModelImpl Model { get; }

		SearchResultsToolWindow(SearchResultsToolWindow.ModelImpl model)
		{
			Model = model;
			InitializeComponent();
		}

		void TreeView_DoubleClick(object sender, MouseButtonEventArgs e)
		{
			try	{ Model.GoToSelectedItem();	}
			catch (Exception exception)	{ PortableGUIService.ReportException(this, exception); }
		}

		void GoToMatch_Click(object sender, RoutedEventArgs e)
		{
			try	{ Model.GoToSelectedItem();	}
			catch (Exception exception)	{ PortableGUIService.ReportException(this, exception); }
		}

		void Refresh_Click(object sender, RoutedEventArgs e)
		{
			try	{ Model.UpdateMultiFileOperation(true); }
			catch (Exception exception)	{ PortableGUIService.ReportException(this, exception); }
		}

		void Stop_Click(object sender, RoutedEventArgs e)
		{
			try	{ Model.StopActiveOperation(); }
			catch (Exception exception)	{ PortableGUIService.ReportException(this, exception); }
		}

		public class ModelImpl : ObservableBase, IPortableToolWindow, ILineProvider, IDisposable
		{
			public string Name { get; private set; } = "Search results";
			public NodeFilterManager<SearchRelatedNodeBase> Tree { get; } = new NodeFilterManager<SearchRelatedNodeBase>(true);

			SearchResultsToolWindow _Control;
			public ModelImpl(IGenericIDEWithGUI host, ServiceContainer node)
			{
				SystematicNode = node;
				_Control = new SearchResultsToolWindow(this);
				_IDE = host;
			}

			public event EventHandler TitleChanged, RequestActivation, RequestClose;


			SearchRelatedNodeBase _SelectedNode;

			public SearchRelatedNodeBase SelectedNode
			{
				get { return _SelectedNode; }
				set
				{
					_SelectedNode = value;
					OnPropertyChanged(nameof(SelectedNode));
				}
			}


			public object Icon => PortableToolWindowType.SearchResults;

			public object Control => _Control;

			public DocumentHost SystematicNode { get; }

			public void AttachSearchOperation(IDisplayable search)
			{
				Name = search.Label;
				TitleChanged?.Invoke(this, EventArgs.Empty);
				_LastKnownMultiFileItemCount = 0;
				ActionDisposable.DisposeAndClear(ref _UpdateTimer);
				SearchStatus = null;
				MoreResultsText = null;
				CanStop = false;
				if (_AttachedMultiSearch != null)
				{
					_AttachedMultiSearch.Completed -= S2_Completed;
					_AttachedMultiSearch = null;
				}
				if(search is DocumentSearch ssr)
				{
					var matches = ssr.GetMatches();
					var path = ssr.Path;
					using (Tree.SuspendRefresh(false))
					{
						Tree.Nodes.Clear();
						foreach (var match in matches)
							Tree.Nodes.Add(new SearchResultNode(this, path, match));
					}
				}
				else if(search is MultiFileSearch mrsr)
				{
					Tree.Nodes.Clear();
					_AttachedMultiSearch = mrsr;
					mrsr.Completed += S2_Completed;
					if(!mrsr.CanAbort)
						UpdateMultiFileOperation(true);
					else
						_UpdateTimer = new VisibilityBasedTimer(_Control, 500, () => UpdateMultiFileOperation(false));
				}
			}

			private void S2_Completed(object sender, EventArgs e)
			{
				UpdateMultiFileOperation(true);
			}

			VisibilityBasedTimer _UpdateTimer;
			readonly IGenericIDEWithGUI _IDE;

			MultiFileSearch _AttachedMultiSearch;
			int _LastKnownMultiFileItemCount;
			StatusReport _SearchStatus;

			public StatusReport SearchStatus
			{
				get => _SearchStatus;
				private set
				{
					_SearchStatus = value;
					OnPropertyChanged(nameof(SearchStatus));
				}
			}

			bool _AutoRefreshSuspended;
			string _MoreResultsText;
			public string MoreResultsText
			{
				get => _MoreResultsText;
				private set
				{
					_MoreResultsText = value;
					OnPropertyChanged(nameof(MoreResultsText));
				}
			}

			bool _CanStop;
			public bool CanStop
			{
				get => _CanStop;
				private set
				{
					_CanStop = value;
					OnPropertyChanged(nameof(CanStop));
				}
			}

			public void UpdateMultiFileOperation(bool bypassSuspend)
			{
				var s = _AttachedMultiSearch;
				if (s != null)
				{
					var start = DateTime.Now;
					var items = s.FileMatches ?? new SearchFileRecord[0];
					if(items.Length > _LastKnownMultiFileItemCount)
					{
						if (bypassSuspend || !_AutoRefreshSuspended)
						{
							using (Tree.SuspendRefresh(false))
								for(int i = _LastKnownMultiFileItemCount; i < items.Length; i++)
								{
									var fsr = items[i];
									try { Tree.Nodes.Add(new FileNode(this, fsr)); }
									catch { }
								}
							_LastKnownMultiFileItemCount = items.Length;
							MoreResultsText = null;
						}
						else
							MoreResultsText = $"{items.Length - _LastKnownMultiFileItemCount} more files found";
					}
					if ((DateTime.Now - start).TotalMilliseconds > 200)
						_AutoRefreshSuspended = true;
					SearchStatus = s.Status;
					CanStop = s.CanAbort;
				}
			}

			public abstract class SearchRelatedNodeBase : ScopedRegistry<SearchRelatedNodeBase>
			{
				public abstract void GoTo(IGenericIDEWithGUI ide);

				public SearchRelatedNodeBase(string name) : base(name)
				{
				}

				public virtual string LineNumberText => null;

				public bool IsDocument { get; protected set; }
			}

			public class SearchResultNode : SearchRelatedNodeBase
			{
				readonly SourceLine2 _Quote;
				readonly DocumentPath _Path;
				ColoredTextBlockCollection _NormalBlocks;
				protected readonly ModelImpl _Model;
				public override string LineNumberText => $"{_Quote.Line + 1}";

				public SearchResultNode(ModelImpl modelImpl, DocumentPath path, SourceLine2 quote) : base($"{path.FileName}:{quote.Line + 1}")
				{
					_Model = modelImpl;
					_Quote = quote;
					_Path = path;
					_NormalBlocks = _Quote.CreateNormalHighlightBlocks(CacheScope.Normal);
				}

				public override ColoredTextBlockCollection HighlightBlocks => _NormalBlocks;

				public override FilterResult ApplyTextFilter(string text)
				{
					if (_Quote.Text?.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0)
						return FilterResult.Create(ProgressPhase.Start);
					return FilterResult.Create(ProgressPhase.Build);
				}

				public override void GoTo(IGenericIDEWithGUI ide)
				{
					ide.OpenFile(_Path, _Quote.Line, _Quote.Column, null);
				}
			}

			public class FileNode : SearchRelatedNodeBase
			{
				private readonly SearchFileRecord _Rec;

				public FileNode(ModelImpl modelImpl, SearchFileRecord rec) : base(rec.Path.FullPath)
				{
					_Rec = rec;
					IsDocument = true;
					ChildNodes.AddRange(rec.Quotes.EnsureNotNull().ArraySelect(q => new SearchResultNode(modelImpl, _Rec.Path, q)));
				}

				public override ColoredTextBlockCollection HighlightBlocks => base.HighlightBlocks ?? ColoredTextBlockCollection.MakeSimple(_Rec.Path.FullPath);

				public override void GoTo(IGenericIDEWithGUI ide)
				{
					ide.OpenFile(_Rec.Path, -1, -1, null);
				}
			}

			public void OnFocusStateChanged(FocusState newState)
			{
			}

			public void Dispose()
			{
				ActionDisposable.DisposeAndClear(ref _UpdateTimer);
				if (_AttachedMultiSearch != null)
				{
					_AttachedMultiSearch.Completed -= S2_Completed;
					_AttachedMultiSearch = null;
				}
			}

			public void GoToSelectedItem()
			{
				SelectedNode?.GoTo(_IDE);
			}

			internal void StopActiveOperation()
			{
				_AttachedMultiSearch?.AbortSearch();
			}
		}
	}
}
