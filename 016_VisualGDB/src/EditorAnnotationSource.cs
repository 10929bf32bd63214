using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using CppProjectEngine.Annotations;
using ZalmeZa.Editor.Coordinates;

/// <summary>
/// The code annotations of one open file (EditorContext.Annotations, published to the over-line
/// adornments): the annotations that the code sense host's annotation providers
/// (PathUtilities2.AnnotationProviders, e.g. the stack usage annotator) give for the file, each
/// above its line, while the setting "Temporarily Suspend Annotations" is off. The adornments are
/// told when a provider refreshes, when the providers change and when the setting is toggled.
/// </summary>
public class EditorAnnotationSource : AnnotationSource
{
	readonly EditorContext _File;
	readonly List<Action> _ChangedHandlers = new List<Action>();
	readonly List<Action> _LayoutChangedHandlers = new List<Action>();
	IAnnotationProvider2[] _Subscribed = new IAnnotationProvider2[0];

	public EditorAnnotationSource(EditorContext file)
	{
		_File = file;
		file.CodeSense.Host.AnnotationProvidersChanged += OnProvidersChanged;
	}

	bool IsSuspended => _File.CodeSense.Host.Settings.CodeJumps.SuspendAnnotations;

	/// <summary>
	/// The annotation records of the file from every provider, ordered as their SortOrder and
	/// InTypePriority say; none while annotations are suspended.
	/// </summary>
	CodeAnnotationRecord[] GetRecords()
	{
		if (IsSuspended)
			return new CodeAnnotationRecord[0];
		var records = new List<CodeAnnotationRecord>();
		foreach (IAnnotationProvider2 provider in _File.CodeSense.Host.AnnotationProviders)
		{
			try
			{
				CodeAnnotationSet set = provider.GetAnnotations(_File.FilePath);
				if (set.Records != null)
					records.AddRange(set.Records.Where(r => r.Annotation != null && r.Location.Valid));
			}
			catch (Exception ex)
			{
				_File.Logger.LogException(ex, "while trying to query code annotations");
			}
		}
		return records.OrderBy(r => r.Annotation.SortOrder).ThenBy(r => r.Annotation.InTypePriority).ToArray();
	}

	static bool IsInRange(SourceCoordinates location, SourceRange range)
	{
		return location.Line >= range.InclusiveStart.Line && location.Line <= range.ExclusiveEnd.Line;
	}

	public IEnumerable<AdornmentSource> GetAdornmentsForRanges(SourceRange[] ranges)
	{
		if (ranges == null)
			return new AdornmentSource[0];
		return GetRecords().Where(r => ranges.Any(range => IsInRange(r.Location, range))).Select(r => (AdornmentSource)new RecordAdornment(r)).ToList();
	}

	public bool HasOverLineAdornments() => GetRecords().Length != 0;

	public List<OverLineAdornment> GetOverLineAdornmentsForRange(SourceRange range)
	{
		return GetRecords().Where(r => IsInRange(r.Location, range)).Select(r => new OverLineAdornment { Element = r.Annotation.CreateInstance() }).Where(a => a.Element != null).ToList();
	}

	public void AddChangedHandler(Action handler)
	{
		lock (_ChangedHandlers)
		{
			// The first listener subscribes to the providers' refreshes; they stop with the last.
			if (_ChangedHandlers.Count == 0)
				Subscribe(_File.CodeSense.Host.AnnotationProviders);
			_ChangedHandlers.Add(handler);
		}
	}

	public void RemoveChangedHandler(Action handler)
	{
		lock (_ChangedHandlers)
		{
			if (_ChangedHandlers.Remove(handler) && _ChangedHandlers.Count == 0)
				Subscribe(new IAnnotationProvider2[0]);
		}
	}

	void Subscribe(IAnnotationProvider2[] providers)
	{
		foreach (IAnnotationProvider2 provider in _Subscribed)
			provider.Refreshed -= RaiseChanged;
		_Subscribed = providers;
		foreach (IAnnotationProvider2 provider in _Subscribed)
			provider.Refreshed += RaiseChanged;
	}

	void OnProvidersChanged()
	{
		// A closed file's annotations are shown nowhere any more: it stops listening.
		if (_File.IsDisposed)
		{
			_File.CodeSense.Host.AnnotationProvidersChanged -= OnProvidersChanged;
			lock (_ChangedHandlers)
				Subscribe(new IAnnotationProvider2[0]);
			return;
		}
		lock (_ChangedHandlers)
			if (_ChangedHandlers.Count != 0)
				Subscribe(_File.CodeSense.Host.AnnotationProviders);
		RaiseChanged();
	}

	public void AddLayoutChangedHandler(Action handler)
	{
		lock (_LayoutChangedHandlers)
			_LayoutChangedHandlers.Add(handler);
	}

	public void RemoveLayoutChangedHandler(Action handler)
	{
		lock (_LayoutChangedHandlers)
			_LayoutChangedHandlers.Remove(handler);
	}

	/// <summary>
	/// The annotations changed (a provider refreshed, the providers changed, or they were suspended
	/// or shown again): the adornments read them again, and the lines above which they stand change
	/// height.
	/// </summary>
	public void RaiseChanged()
	{
		Action[] changed, layout;
		lock (_ChangedHandlers)
			changed = _ChangedHandlers.ToArray();
		lock (_LayoutChangedHandlers)
			layout = _LayoutChangedHandlers.ToArray();
		foreach (Action handler in changed)
			handler();
		foreach (Action handler in layout)
			handler();
	}

	/// <summary>
	/// One annotation between the lines: above its line, as high as the annotation starts.
	/// </summary>
	class RecordAdornment : AdornmentSource
	{
		readonly CodeAnnotationRecord _Record;

		public RecordAdornment(CodeAnnotationRecord record)
		{
			_Record = record;
		}

		public SourceCoordinates GetSourceCoordinates() => _Record.Location;

		public double GetHeight() => _Record.Annotation.InitialHeight;

		public UIElement CreateElement() => _Record.Annotation.CreateInstance();

		public void ReleaseElement(FrameworkElement element)
		{
			(element as IDisposable)?.Dispose();
		}
	}
}
