/*
 * Supplies over-line adornment taggers to Visual Studio text views and keeps them in step with
 * registered trackers and project file renames. CreateTagger builds a tagger only for certain
 * buffer content types, subscribes it to every tracker registered so far, and indexes it by file
 * path until its view closes. RegisterProject and UnregisterProject push tracker changes to all
 * live taggers, and OnAfterRenameFiles re-keys taggers when project files are renamed. Plain
 * "C/C++" buffers get taggers only after EnableCppTagging has been called.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Tagging;
using Microsoft.VisualStudio.Utilities;
using Microsoft.VisualStudio.Shell.Interop;

[Export(typeof(IViewTaggerProvider))]
[Export(typeof(AnnotationManager))]
[ContentType("text"), ContentType("Disassembly")]
[TagType(typeof(InterLineAdornmentTag))]
[Name("VisualGDB Adornment Tagger")]
public class AdornmentTaggerProvider : IViewTaggerProvider, IVsTrackProjectDocumentsEvents2, AnnotationManager
{
	/// <summary>
	/// Set only by EnableCppTagging and read only when a tagger is created, so views opened before
	/// that call stay without taggers.
	/// </summary>
	bool _memoryTrackerEnabled;
	/// <summary>
	/// Keyed by file path ignoring case, with a null path stored under the empty string; one entry
	/// per path, so a later view on the same file replaces the earlier tagger here.
	/// </summary>
	Dictionary<string, OverLineTagger> _taggersByFileName = new Dictionary<string, OverLineTagger>(System.StringComparer.InvariantCultureIgnoreCase);
	/// <summary>
	/// Trackers added through RegisterProject; each newly created tagger is subscribed to all of
	/// them.
	/// </summary>
	HashSet<OverLineAnnotatable> _usageTrackers = new HashSet<OverLineAnnotatable>();

	[ImportingConstructor]
	public AdornmentTaggerProvider(

	[Import(typeof(Microsoft.VisualStudio.Shell.SVsServiceProvider))] IServiceProvider provider)
	{
		// Subscribes to project document events so that file renames reach OnAfterRenameFiles; the
		// returned cookie is not stored.
		if (provider.GetService(typeof(Microsoft.VisualStudio.Shell.Interop.SVsTrackProjectDocuments)) is IVsTrackProjectDocuments2 doc)
		{
			uint cookie;
			doc.AdviseTrackProjectDocumentsEvents(this, out cookie);
		}
	}

	public ITagger<T> CreateTagger<T>(ITextView textView, Microsoft.VisualStudio.Text.ITextBuffer buffer) where T : ITag

	{
		OverLineTagger result = null;
		try
		{
			var ct = buffer.ContentType.TypeName;

			// Example: "Disassembly" passes the first test; "C/C++" passes only when
			// _memoryTrackerEnabled is set; any other type returns null, so that buffer gets no
			// tagger.
			if (ct != "C/C++ (VisualGDB)" && ct != "Raspberry Pi PIO" && ct != "Disassembly")
				if (ct != "C/C++" || !_memoryTrackerEnabled)
					return null;

			result = new OverLineTagger(textView, buffer);
			foreach (var tracker in _usageTrackers)
				result.SetTracking(tracker, true);

			_taggersByFileName[result.FilePath ?? ""] = result;
			// On close the entry is removed under the tagger's current FilePath, which
			// OnAfterRenameFiles may have changed since creation, and DetachAll is called on it.
			textView.Closed += (_1, _2) =>
			{
				_taggersByFileName.Remove(result.FilePath ?? "");
				result.DetachAll();
			};
			// The cast yields null when T is a tag type the tagger does not implement.
			return result as ITagger<T>;
		}
		catch (Exception ex)
		{
			// Any failure is logged and reported as no tagger, so the editor opens the buffer
			// without adornments.
			Diagnostics2.Log.Error(ex, "failed to create adornment manager");
			return null;
		}


	}

	/// <summary>
	/// This and the other document-event callbacks except OnAfterRenameFiles do nothing and return
	/// S_OK.
	/// </summary>
	public int OnQueryAddFiles(IVsProject pProject, int cFiles, string[] rgpszMkDocuments, VSQUERYADDFILEFLAGS[] rgFlags, VSQUERYADDFILERESULTS[] pSummaryResult, VSQUERYADDFILERESULTS[] rgResults)
	{
		return VSConstants.S_OK;
	}

	public int OnAfterAddFilesEx(int cProjects, int cFiles, IVsProject[] rgpProjects, int[] rgFirstIndices, string[] rgpszMkDocuments, VSADDFILEFLAGS[] rgFlags)
	{
		return VSConstants.S_OK;
	}

	public int OnAfterAddDirectoriesEx(int cProjects, int cDirectories, IVsProject[] rgpProjects, int[] rgFirstIndices, string[] rgpszMkDocuments, VSADDDIRECTORYFLAGS[] rgFlags)
	{
		return VSConstants.S_OK;
	}

	public int OnAfterRemoveFiles(int cProjects, int cFiles, IVsProject[] rgpProjects, int[] rgFirstIndices, string[] rgpszMkDocuments, VSREMOVEFILEFLAGS[] rgFlags)
	{
		return VSConstants.S_OK;
	}

	public int OnAfterRemoveDirectories(int cProjects, int cDirectories, IVsProject[] rgpProjects, int[] rgFirstIndices, string[] rgpszMkDocuments, VSREMOVEDIRECTORYFLAGS[] rgFlags)
	{
		return VSConstants.S_OK;
	}

	public int OnQueryRenameFiles(IVsProject pProject, int cFiles, string[] rgszMkOldNames, string[] rgszMkNewNames, VSQUERYRENAMEFILEFLAGS[] rgFlags, VSQUERYRENAMEFILERESULTS[] pSummaryResult, VSQUERYRENAMEFILERESULTS[] rgResults)
	{
		return VSConstants.S_OK;
	}

	/// <summary>
	/// Old and new names are paired by index; for each old name that has a tagger, the tagger is
	/// moved to the new key and its FilePath updated, so later lookups and the close handler use
	/// the new name. Names without a tagger are skipped, and any exception is swallowed so S_OK is
	/// still returned.
	/// </summary>
	public int OnAfterRenameFiles(int cProjects, int cFiles, IVsProject[] rgpProjects, int[] rgFirstIndices, string[] rgszMkOldNames, string[] rgszMkNewNames, VSRENAMEFILEFLAGS[] rgFlags)
	{
		try
		{
			if (cFiles > 0 && rgszMkNewNames != null && rgszMkOldNames != null)
			{
				for (int i = 0; i < cFiles; i++)
				{
					OverLineTagger tagger;
					if (_taggersByFileName.TryGetValue(rgszMkOldNames[i], out tagger))
					{
						_taggersByFileName.Remove(rgszMkOldNames[i]);
						_taggersByFileName[rgszMkNewNames[i]] = tagger;
						tagger.FilePath = rgszMkNewNames[i];
					}
				}
			}
		}
		catch
		{ }
		return VSConstants.S_OK;
	}

	public int OnQueryRenameDirectories(IVsProject pProject, int cDirs, string[] rgszMkOldNames, string[] rgszMkNewNames, VSQUERYRENAMEDIRECTORYFLAGS[] rgFlags, VSQUERYRENAMEDIRECTORYRESULTS[] pSummaryResult, VSQUERYRENAMEDIRECTORYRESULTS[] rgResults)
	{
		return VSConstants.S_OK;
	}

	public int OnAfterRenameDirectories(int cProjects, int cDirs, IVsProject[] rgpProjects, int[] rgFirstIndices, string[] rgszMkOldNames, string[] rgszMkNewNames, VSRENAMEDIRECTORYFLAGS[] rgFlags)
	{
		return VSConstants.S_OK;
	}

	public int OnQueryAddDirectories(IVsProject pProject, int cDirectories, string[] rgpszMkDocuments, VSQUERYADDDIRECTORYFLAGS[] rgFlags, VSQUERYADDDIRECTORYRESULTS[] pSummaryResult, VSQUERYADDDIRECTORYRESULTS[] rgResults)
	{
		return VSConstants.S_OK;
	}

	public int OnQueryRemoveFiles(IVsProject pProject, int cFiles, string[] rgpszMkDocuments, VSQUERYREMOVEFILEFLAGS[] rgFlags, VSQUERYREMOVEFILERESULTS[] pSummaryResult, VSQUERYREMOVEFILERESULTS[] rgResults)
	{
		return VSConstants.S_OK;
	}

	public int OnQueryRemoveDirectories(IVsProject pProject, int cDirectories, string[] rgpszMkDocuments, VSQUERYREMOVEDIRECTORYFLAGS[] rgFlags, VSQUERYREMOVEDIRECTORYRESULTS[] pSummaryResult, VSQUERYREMOVEDIRECTORYRESULTS[] rgResults)
	{
		return VSConstants.S_OK;
	}

	public int OnAfterSccStatusChanged(int cProjects, int cFiles, IVsProject[] rgpProjects, int[] rgFirstIndices, string[] rgpszMkDocuments, uint[] rgdwSccStatus)
	{
		return VSConstants.S_OK;
	}

	/// <summary>
	/// Registering a tracker that is already present does nothing; otherwise every live tagger
	/// starts tracking it.
	/// </summary>
	public void RegisterProject(OverLineAnnotatable tracker)
	{
		if (!_usageTrackers.Add(tracker))
			return;
		foreach (var tg in _taggersByFileName.Values)
			tg.SetTracking(tracker, true);
	}

	/// <summary>
	/// Unknown trackers are ignored; otherwise every live tagger stops tracking the removed one.
	/// </summary>
	public void UnregisterProject(OverLineAnnotatable tracker)
	{
		if (!_usageTrackers.Remove(tracker))
			return;
		foreach (var tg in _taggersByFileName.Values)
			tg.SetTracking(tracker, false);
	}

	public void EnableCppTagging()
	{
		_memoryTrackerEnabled = true;
	}
}
