/*
 * Gives each WPF text view one ChangesetTagger and lets other code start changeset sessions on it.
 * CreateTagger builds the tagger the first time a view asks and caches it by view. Later calls
 * reuse it for any tag type, even with another buffer. When the view closes, the tagger is removed
 * from the cache and disposed. GetAdornmentTagger finds the cached tagger for a view and starts a
 * session for a change set. The exported space reservation manager and adornment layer share the
 * name held in PresenterName.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Outlining;
using Microsoft.VisualStudio.Text.Tagging;
using Microsoft.VisualStudio.Utilities;
using MeldeTia.Tools;

[Export(typeof(IViewTaggerProvider))]
[ContentType("text")]
[TagType(typeof(InterLineAdornmentTag))]
[TagType(typeof(IntraTextAdornmentTag))]
[Export(typeof(ChangesetAdornmentProvider))]
[Name("VisualGDB Changeset Adornment Tagger")]
public class ChangesetAdornmentProvider : IViewTaggerProvider
{
	[Export(typeof(SpaceReservationManagerDefinition))]
	[Name("VisualGDBChangeset Presenter")]
	[Order(After = "Selection", Before = "Text")]
	private SpaceReservationManagerDefinition spaceReservationManager;

	[Export(typeof(AdornmentLayerDefinition))]
	[Name("VisualGDBChangeset Presenter")]
	private AdornmentLayerDefinition adornmentLayer;

	[Import]
	internal IOutliningManagerService outliningManager;
	public const string PresenterName = "VisualGDBChangeset Presenter";
	private PreferencesBase<AIEngineVSHost.ChangeReviewPreferences> reviewPreferences;
	internal PreferencesBase<AIEngineVSHost.ChangeReviewPreferences> ReviewPreferences { get => reviewPreferences; set => reviewPreferences = value; }
	public ITagger<T> CreateTagger<T>(ITextView textView, Microsoft.VisualStudio.Text.ITextBuffer buffer) where T : ITag
	{
		// Views that are not WPF views, and null buffers, get no tagger.
		if (!(textView is IWpfTextView view) || buffer == null)
			return null;

		if (!taggers.TryGetValue(textView, out var t))
		{
			t = new ChangesetTagger(view, buffer, this);
			view.Closed += (object sender, EventArgs e) =>
				{
					if(taggers.TryGetValue(textView,out var existing))
					{
						taggers.Remove(textView);
						existing.Dispose();
					}
				};
			taggers[textView] = t;
		}

		// The cast gives null when the cached tagger does not implement the tagger interface for
		// the requested tag type.
		return t as ITagger<T>;
	}
	Dictionary<ITextView, ChangesetTagger> taggers= new Dictionary<ITextView, ChangesetTagger>();
	internal ChangesetTagger.ChangesetSession GetAdornmentTagger(IWpfTextView view, ChangeSet changeSet, CreateOptions options) 
		=> taggers.GetOrDefault(view).StartSession(changeSet, options);
	internal readonly ColorTable presenterState = new ColorTable();
}
