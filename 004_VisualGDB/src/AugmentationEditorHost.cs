/*
 * Serves the AI content editors by mapping a document sub-path to the matching editor, opening
 * guideline or technique editing in a modal dialog, and exposing the tree an editor works on. The
 * guidelines panel created last is remembered, so SaveCurrent can save it. Technique and template
 * editors save themselves and clear this host's cached catalogs.
 */
using Dravidor.GUI.Portable.Dialogs;
using Dravidor.GUI.Portable.Services;
using ObroVex.Augmentations;
using ObroVex.GUI.Augmentations;
using System;
using System.Windows;
using System.Windows.Controls;

public partial class AugmentationEditorHost : EditorHostBase, IEditorHost2
{
    public const string GuidelinesPath = "AI Guidelines";
    public const string TechniquesPath = "AI Techniques";
    public const string TemplatesPath = "QuickEdit Templates";
    public const string BuildMessageRegexPrefix = "BuildMessageRegexes:";

    private AIEngine _Access;
    public AugmentationEditorHost(AIEngine access)
    {
        _Access = access;
    }

    public string ProviderId => "com.dravidor.ai";

    public event EventHandler Changed;

    private bool _IsUnsaved;
    /// <summary>
    /// Changed fires only when the value actually flips, not on every assignment.
    /// </summary>
    public bool IsDirty
    {
        get => _IsUnsaved; private set
        {
            if (_IsUnsaved != value)
            {
                _IsUnsaved = value;
                Changed?.Invoke(this, EventArgs.Empty);
            }
        }
    }
    public void SaveCurrent()
    {
        Guidelines?.Save();
    }

    public IBuildable CreateEditor(DocumentHost access, string subPath)
    {
        if (subPath == GuidelinesPath)
            return Guidelines = new GuidelinesEditorPanel(this, subPath, new GuidelineTreeRoot(_Access, null, false));
        if (subPath == TechniquesPath)
            return new TechniqueEditor(this, subPath, new AITechniquesTree(_Access));
        if (subPath == TemplatesPath)
            return new TemplateEditor(this, subPath, new QuickEditTemplates(_Access));
        // The text after the prefix is passed on, e.g. "BuildMessageRegexes:gcc" gives "gcc".
        if (subPath.StartsWith(BuildMessageRegexPrefix))
            return new RegexSubpathTreeGroupNode(_Access, subPath.Substring(BuildMessageRegexPrefix.Length));

        throw new Exception("Invalid path: " + subPath);
    }

    public SnippetTree GetDocument(IBuildable snippetNode)
    {
        return (snippetNode as SnippetEditorBase)?.Document;
    }

    internal void InvalidateTechniques()
    {
        _Techniques = null;
    }

    public void ShowSnippetDialog(AIEngine.ContentTypeFlags flags, TagQuery query = null)
    {
        SnippetEditorBase node;
        // Flags are compared for equality, so a value combining several content types falls
        // through to the NotSupportedException branch.
        if (flags == AIEngine.ContentTypeFlags.Guidelines)
        {
            GuidelinesEditorPanel panel;
            Guidelines = panel = new GuidelinesEditorPanel(this, GuidelinesPath, new GuidelineTreeRoot(_Access, null, false));
            node = panel;
        }
        else if (flags == AIEngine.ContentTypeFlags.Techniques)
        {
            var techniques = new AITechniquesTree(_Access);
            // The query is applied to the technique tree before the editor is built on it.
            techniques.SelectTechnique(query);
            node = new TechniqueEditor(this, TechniquesPath, techniques);
        }
        else
            throw new NotSupportedException("Unsupported snippet type: " + flags);

        // The editor is disposed once the dialog call returns, including when it throws.
        using (node)
            _Access.Editor.GUIService.ShowModelBasedWindow(new SnippetDialogViewModel(node));
    }
}
