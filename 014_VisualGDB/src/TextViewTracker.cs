using Microsoft.VisualStudio;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Package;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.TextManager.Interop;
using Dravidor;
using MeldeTia.Tools;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using CppProjectEngine.Interfaces;
using ZalmeZa.Documents;
using ZalmeZa.Editor.Coordinates;
using ZalmeZa.Editor;

class TextViewTracker
{
    private readonly IVsTextLines _TextLines;
    private readonly CppLanguageService2 _ProjectModel;
    private readonly Dictionary<IVsTextView, SnippetViewFilter> _TextViews = new Dictionary<IVsTextView, SnippetViewFilter>();
    private SnippetViewFilter _PreferredView;

    public TextViewTracker(IVsTextLines textLines, CppLanguageService2 projectModel)
    {
        _TextLines = textLines;
        _ProjectModel = projectModel;
    }

    public SnippetViewFilter GetContext(IVsTextView view)
    {
        // A null view means "whatever view was last used"; comparing with the cached view first
        // skips the dictionary lookup in the common case.
        if (view == null || view == _PreferredView?.TextView)
            return _PreferredView;
        var result = _TextViews.GetOrDefault(view);
        // Any successful lookup becomes the preferred view, so later null requests return the most
        // recently used view.
        if (result != null)
            _PreferredView = result;
        return result;
    }

    public TextViewEditor GetEditor(IVsTextView view)
    {
        // For a view that was never registered, a throwaway editor with no CppSource is built, so
        // token queries fall back to plain offsets.
        return GetContext(view)?.ViewState ?? new TextViewEditor(_ProjectModel, _TextLines, view, null);
    }

    public void Register(SnippetViewFilter view)
    {
        // Registering always makes the new view the preferred one; a second registration for the
        // same IVsTextView replaces the earlier filter.
        _TextViews[view.TextView] = _PreferredView = view;
    }

    public void Unregister(SnippetViewFilter view)
    {
        _TextViews.Remove(view.TextView);
        if (view == _PreferredView)
            _PreferredView = null;
    }
}
