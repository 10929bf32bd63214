/*
 * Serves as the base pane for custom editors that act as both the view and their own document
 * data, answering Visual Studio's persistence calls. Loading goes through LoadDocData, which runs
 * the subclass's LoadDocument and records the file name only when it succeeds; Close clears it
 * again. Many other persistence calls succeed without doing anything unless a subclass overrides
 * them, which is possible for the virtual save and dirty methods. The nested DocDataAdapter
 * instead forwards persistence calls to a wrapped text buffer.
 */
using System;

using VisualGDB;

using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.TextManager.Interop;

public abstract class DocumentDataPane : WindowPane, IOleCommandTarget, IVsPersistDocData, IPersistFileFormat, IPersist
{
	/// <summary>
	/// Null until a load succeeds and again after Close; CurrentFile and GetCurFile report it.
	/// </summary>
	private string currentFile;
	/// <summary>
	/// Its Type.GUID is what GetClassID and GetGuidEditorType report.
	/// </summary>
	private Type editorFactoryType;
	private string fileExtension;

	protected abstract void LoadDocument(string fileName);
	
	public string CurrentFile { get { return currentFile; } }
	
	public DocumentDataPane(System.IServiceProvider serviceProvider, Type factoryType, string extension) : base(serviceProvider)
	{
		editorFactoryType = factoryType;
		fileExtension = extension;
	}
	
	/// <summary>
	/// Each persistence call casts TextLines to the Shell IVsPersistDocData and forwards to it, so
	/// the buffer must implement that interface or every such call throws an InvalidCastException.
	/// </summary>
	public class DocDataAdapter : VisualGDB.ComHelperBase, IVsPersistDocData, Microsoft.VisualStudio.Shell.Interop.IVsTextBufferProvider
	{
		public readonly IVsTextLines TextLines;
		
		private Microsoft.VisualStudio.Shell.Interop.IVsPersistDocData PersistDocData { get { return (Microsoft.VisualStudio.Shell.Interop.IVsPersistDocData)TextLines; } }
		
		public DocDataAdapter(IVsTextLines textLines) { TextLines = textLines; }

		public virtual int GetGuidEditorType(out Guid pClassID) { return PersistDocData.GetGuidEditorType(out pClassID); }
		public          int IsDocDataDirty(out int   dirty)  { return PersistDocData.IsDocDataDirty(out dirty); }
		public          int SetUntitledDocPath(string pszDocDataPath) { return PersistDocData.SetUntitledDocPath(pszDocDataPath); }
		public virtual  int LoadDocData(string        fileName) { return PersistDocData.LoadDocData(fileName); }
		public virtual  int SaveDocData(VSSAVEFLAGS saveType, out string pbstrMkDocumentNew, out int pfSaveCanceled) { return PersistDocData.SaveDocData(saveType, out pbstrMkDocumentNew, out pfSaveCanceled); }
		public virtual  int Close() { return PersistDocData.Close(); }
		public          int OnRegisterDocData(uint docCookie, IVsHierarchy pHierNew, uint itemidNew) { return PersistDocData.OnRegisterDocData(docCookie, pHierNew, itemidNew); }
		public          int RenameDocData(uint grfAttribs, IVsHierarchy pHierNew, uint itemidNew, string pszMkDocumentNew) { return PersistDocData.RenameDocData(grfAttribs, pHierNew, itemidNew, pszMkDocumentNew); }
		public          int IsDocDataReloadable(out int pfReloadable) { return PersistDocData.IsDocDataReloadable(out pfReloadable); }
		public          int ReloadDocData(uint grfFlags) { return PersistDocData.ReloadDocData(grfFlags); }

		/// <summary>
		/// Hands out the wrapped buffer; replacing or locking it is not supported.
		/// </summary>
		public int GetTextBuffer(out IVsTextLines ppTextBuffer) { ppTextBuffer = TextLines; return 0; }
		public int SetTextBuffer(IVsTextLines pTextBuffer) { return VSConstants.E_NOTIMPL; }
		public int LockTextBuffer(int fLock) { return VSConstants.E_NOTIMPL; }

		internal void SetLanguageServiceId(Guid languageServiceId) { TextLines.SetLanguageServiceID(ref languageServiceId); }
	}

	public virtual IInterface GetEditorInterface<IInterface>() where IInterface : class { return default(IInterface); }
	/// <summary>
	/// OnClose runs before the file name is cleared, so overrides of OnClose can still read
	/// CurrentFile.
	/// </summary>
	public int Close() { OnClose(); currentFile = null; return 0; }
	public int GetClassID(out Guid pClassID) { pClassID = editorFactoryType.GUID; return 0; }

	public int GetCurFile(out string fileName, out uint format)
	{
		fileName = currentFile;
		format = 0;
		return 0;
	}
	
	public int GetFormatList(out string formatList)
	{
		// For extension ".rtw" the list is "Test Editor (*.rtw)" and "*.rtw", each followed by a
		// newline, then one more newline.
		if (fileExtension == null)
			formatList = null;
		else
			formatList = string.Format("Test Editor (*{0}){1}*{0}{1}{1}", fileExtension, '\n');
		
		return 0;
	}
	
	public int GetGuidEditorType(out Guid pClassID) { pClassID = editorFactoryType.GUID; return 0; }
	public int InitNew(uint format) { return 0; }
	public int IsDirty(out int dirty) { dirty = 0; return 0; }
	public virtual int IsDocDataDirty(out int dirty) { dirty = 0; return 0; }
	public int IsDocDataReloadable(out int reloadable) { reloadable = 1; return 0; }
	
	public int Load(string fileName, uint mode, int readOnly)
	{
		// The open mode and the read-only flag are ignored.
		return LoadDocData(fileName);
	}
	
	public int LoadDocData(string fileName)
	{
		try
		{
			LoadDocument(fileName);
			// Set only after LoadDocument returns, so a failed load keeps the previous file name.
			currentFile = fileName;
			return 0;
		}
		catch (DocumentLoadException)
		{
			// A DocumentLoadException fails the load without a report, unlike any other exception,
			// which goes to ErrorReporter first.
			return VSConstants.E_FAIL;
		}
		catch (System.Exception ex)
		{
			ErrorReporter.ReportException(ex);
			return VSConstants.E_FAIL;
		}
	}
	
	public int OnRegisterDocData(uint docCookie, IVsHierarchy pHierNew, uint itemidNew)
	{
		return 0;
	}
	
	public int ReloadDocData(uint grfFlags) { return 0; }
	public int RenameDocData(uint grfAttribs, IVsHierarchy pHierNew, uint itemidNew, string pszMkDocumentNew) { return 0; }
	
	public virtual int Save(string fileName, int remember, uint format)
	{
		return 0;
	}
	
	public virtual int SaveCompleted(string fileName) { return 0; }
	
	public virtual int SaveDocData(VSSAVEFLAGS saveType, out string pbstrMkDocumentNew, out int pfSaveCanceled)
	{
		pbstrMkDocumentNew = null;
		pfSaveCanceled = 0;
		return 0;
	}
	
	public int SetUntitledDocPath(string pszDocDataPath) { return 0; }
}
