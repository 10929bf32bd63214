/*
 * Intercepts editor commands for one text view by joining that view's command chain.
 * Parameter-info, complete-word and member-list commands become IntelliSense requests on the
 * session's SourceFile, and every other command goes to the next handler. BeginSession must run
 * first: until then the stored state is null, so every command just passes through. After the next
 * handler has run a typed character, the same SourceFile is asked for type-char IntelliSense.
 * Dispose detaches the filter a single time.
 */
using System;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio;

class CommandFilter : IOleCommandTarget, IVsTextViewFilter, IDisposable
{
	IOleCommandTarget m_NextCommandHandler;
	readonly IVsTextView m_View;
	readonly CppLanguageService2 m_Service;
	CommandFilter.FilterState m_Filter;

	public CommandFilter(CppLanguageService2 s, IVsTextView v)
	{
		m_View = v;
		m_Service = s;
		// AddCommandFilter hands back the next handler in the chain. A failing HRESULT throws
		// here, so a constructed filter is always attached.
		ErrorHandler.ThrowOnFailure(v.AddCommandFilter((IOleCommandTarget)this, out m_NextCommandHandler));
	}

	public int Exec(ref Guid guidGroup, uint id, uint cmdexe, IntPtr pIn, IntPtr pOut)
	{
		if (m_NextCommandHandler == null)
			return VSConstants.E_FAIL;

		// The state is copied to a local so that a BeginSession call made during Exec cannot swap
		// it between the null checks and the calls below.
		CommandFilter.FilterState filter = m_Filter;
		if (filter != null && filter.Settings != null && guidGroup == VSConstants.VSStd2K)
		{
			VSConstants.VSStd2KCmdID temp = (VSConstants.VSStd2KCmdID)id;
			switch (temp)
			{
				case VSConstants.VSStd2KCmdID.PARAMINFO:
					filter.Settings.ShowIntelliSense(filter, CommandType.ParameterInfo);
					// Returning S_OK without calling the next handler consumes the command, so the
					// editor's default action for it does not run.
					return VSConstants.S_OK;
				case VSConstants.VSStd2KCmdID.COMPLETEWORD:
				case VSConstants.VSStd2KCmdID.SHOWMEMBERLIST:
					filter.Settings.ShowIntelliSense(filter, CommandType.CompleteWord);
					return VSConstants.S_OK;
			}
		}

		// guidGroup is passed by ref, so the type-char check below sees whatever value the next
		// handler left in it.
		int hr = m_NextCommandHandler.Exec(ref guidGroup, id, cmdexe, pIn, pOut);

		// This runs after the next handler, so the typed character is already in the buffer when
		// type-char IntelliSense is requested.
		if (filter != null && filter.Settings != null && guidGroup == VSConstants.VSStd2K && id == (uint)VSConstants.VSStd2KCmdID.TYPECHAR)
			filter.Settings.ShowIntelliSense(filter, CommandType.TypeChar);

		return hr;
	}

	public int QueryStatus(ref Guid guidGroup, uint cCmds, OLECMD[] cmds, IntPtr pText)
	{
		if (m_NextCommandHandler == null)
			return VSConstants.E_FAIL;

		int hr = m_NextCommandHandler.QueryStatus(ref guidGroup, cCmds, cmds, pText);

		// The three redirected commands are marked supported and enabled whatever the next handler
		// reported, so the IDE keeps offering them.
		if (guidGroup == VSConstants.VSStd2K)
		{
			for (int i = 0; i < cmds.Length; ++i)
			{
				VSConstants.VSStd2KCmdID temp = (VSConstants.VSStd2KCmdID)cmds[i].cmdID;
				if (temp == VSConstants.VSStd2KCmdID.PARAMINFO
					|| temp == VSConstants.VSStd2KCmdID.COMPLETEWORD
					|| temp == VSConstants.VSStd2KCmdID.SHOWMEMBERLIST
					)
					cmds[i].cmdf = (uint)OLECMDF.OLECMDF_SUPPORTED | (uint)OLECMDF.OLECMDF_ENABLED;
			}
		}

		return hr;
	}

	public int GetDataTipText(Microsoft.VisualStudio.TextManager.Interop.TextSpan[] location, out string tip)
	{
		tip = null;
		return VSConstants.E_NOTIMPL;
	}

	public int GetPairExtents(int line, int index, Microsoft.VisualStudio.TextManager.Interop.TextSpan[] span)
	{
		return VSConstants.E_NOTIMPL;
	}

	public int GetWordExtent(int line, int index, uint flags, Microsoft.VisualStudio.TextManager.Interop.TextSpan[] span)
	{
		return VSConstants.E_NOTIMPL;
	}


	public void Dispose()
	{
		// The null check makes a second Dispose do nothing.
		if (m_NextCommandHandler != null)
		{
			m_View.RemoveCommandFilter(this);
			m_NextCommandHandler = null;
		}
	}

	public void OnBufferChanged(bool changed, int line, int col)
	{
	}

	public void BeginSession(string text, SourceFile settings, IVsTextLines lines, TextSpan[] span, object data)
	{
		m_Filter = new CommandFilter.FilterState() 
		{                
			Text = text,
			Settings = settings,
			Buffer = lines,
			Spans = span,
			Tag = data,
			View = m_View
		};
	}

	public class FilterState
	{
		public string Text;
		public SourceFile Settings;
		public IVsTextLines Buffer;
		public TextSpan[] Spans;
		public object Tag;
		public IVsTextView View;
	}
}
