/*
 * Opens files that live on a remote machine in the standard Visual Studio text editor. SetSite
 * must be called before CreateEditorInstance. CreateEditorInstance takes its local registry from
 * that site, creates a text buffer and a code window, and wraps the buffer in a DocumentDataProxy
 * bound to the hierarchy's remote file access manager. The proxy downloads each document to a
 * local temporary file for the buffer to load, uploads that file on save and deletes it on close.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;

using Microsoft.VisualStudio;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;

using VisualGDB;
using VisualGDB.VSPackage;

namespace VisualGDB.Editors
{
	[Guid("22A50B06-FEA2-4921-A462-BA38BE1BDC62")]
	internal class RemoteSourceFileEditorFactory : ComHelperBase, IVsEditorFactory
	{
		private ServiceProvider _ServiceProvider;
		private Microsoft.VisualStudio.OLE.Interop.IServiceProvider _Site;
		private readonly VisualGDBPackageCommon _Package;

		public RemoteSourceFileEditorFactory(VisualGDBPackageCommon pkg)
		{
			_Package = pkg;
		}

		#region Helper Methods

		/// <summary>
		/// Returns null when clsid is empty, when creation fails or when the object does not
		/// implement _Iface. The object is created in-process for _Iface's own interface id.
		/// Marshal.Release drops the reference returned by CreateInstance, because the runtime
		/// wrapper holds its own.
		/// </summary>
		public static _Iface CreateInstance<_Iface>(ILocalRegistry localRegistry, Guid clsid) where _Iface: class
		{
			if (clsid != Guid.Empty)
			{
				IntPtr punkOut;
				Guid iid = typeof(_Iface).GUID;

				if (ErrorHandler.Succeeded(localRegistry.CreateInstance(clsid, null, ref iid, (uint)CLSCTX.CLSCTX_INPROC_SERVER, out punkOut)))
				{
					try { return Marshal.GetObjectForIUnknown(punkOut) as _Iface; }
					finally { Marshal.Release(punkOut); }
				}
			}

			return null;
		}

		/// <summary>
		/// Same as the generic helper, but it requests IUnknown and returns the wrapper untyped for
		/// the caller to cast.
		/// </summary>
		public static object CreateInstance(ILocalRegistry localRegistry, Guid clsid)
		{
			if (clsid != Guid.Empty)
			{
				IntPtr punkOut;
				Guid uuid = VSConstants.IID_IUnknown;

				if (ErrorHandler.Succeeded(localRegistry.CreateInstance(clsid, null, ref uuid, (uint)CLSCTX.CLSCTX_INPROC_SERVER, out punkOut)))
				{
					try { return Marshal.GetObjectForIUnknown(punkOut); }
					finally { Marshal.Release(punkOut); }
				}
			}

			return null;
		}

		#endregion

		#region IVsEditorFactory interface methods

		public int CreateEditorInstance(uint grfCreateDoc, string pszMkDocument, string pszPhysicalView,
			IVsHierarchy pvHier, uint itemid, IntPtr punkDocDataExisting, out IntPtr ppunkDocView,
			out IntPtr ppunkDocData, out string pbstrEditorCaption, out Guid pguidCmdUI, out int pgrfCDW)
		{
			_Package.EnsureAddInIsInitialized(false);
			ppunkDocView = IntPtr.Zero;
			ppunkDocData = IntPtr.Zero;
			pbstrEditorCaption = string.Empty;
			pguidCmdUI = Guid.Empty;
			pgrfCDW = 0;
			
			DocumentDataProxy document = null;
			
			// Existing doc data is reused only if it is this factory's own proxy; any other object
			// is rejected with VS_E_INCOMPATIBLEDOCDATA.
			if (punkDocDataExisting != IntPtr.Zero)
			{
				document = Marshal.GetObjectForIUnknown(punkDocDataExisting) as DocumentDataProxy;
				
				if (document == null)
					return VSConstants.VS_E_INCOMPATIBLEDOCDATA;
			}

			// _ServiceProvider is set only by SetSite, so the factory must be sited before this
			// call.
			var localRegistry = _ServiceProvider.GetService(typeof(SLocalRegistry)) as ILocalRegistry;
			
			if (document == null)
			{
				// New doc data needs the hierarchy to be a ProjectHierarchy that exposes a remote
				// file access manager; otherwise creation throws.
				var accessMgr = (pvHier as ProjectHierarchy)?.RemoteFileAccessManager;
				
				if (accessMgr == null)
					throw new Exception("RemoteSourceFileEditorFactory requires an instance of IRemoteFileAccessManager");
				
				var buffer = CreateInstance(localRegistry, typeof(VsTextBufferClass).GUID) as IVsTextBuffer;

				if (buffer is IObjectWithSite)
					((IObjectWithSite)buffer).SetSite(_Site);

				document = new DocumentDataProxy(accessMgr, (IVsTextLines)buffer);
			}

			var codeWindow = CreateInstance(localRegistry, typeof(VsCodeWindowClass).GUID) as IVsCodeWindow;

			if (codeWindow is IObjectWithSite)
				((IObjectWithSite)codeWindow).SetSite(_Site);

			// Each GetIUnknownForObject adds a reference that the caller receives with the
			// returned pointer.
			ppunkDocView = Marshal.GetIUnknownForObject(codeWindow);
			ppunkDocData = Marshal.GetIUnknownForObject(document);

			ErrorHandler.ThrowOnFailure(codeWindow.SetBuffer(document.Buffer));

			pguidCmdUI = VSConstants.GUID_TextEditorFactory;
			return VSConstants.S_OK;
		}

		public int SetSite(Microsoft.VisualStudio.OLE.Interop.IServiceProvider psp)
		{
			_Site = psp;
			_ServiceProvider = new ServiceProvider(psp);
			return VSConstants.S_OK;
		}

		public int Close() { return VSConstants.S_OK; }
		public int MapLogicalView(ref Guid rguidLogicalView, out string pbstrPhysicalView) { pbstrPhysicalView = null; return VSConstants.S_OK; }

		#endregion

		/// <summary>
		/// Acts as document data for a remote file: the text buffer holds a local copy, and
		/// _FileURL keeps the remote path used for uploads.
		/// </summary>
		private class DocumentDataProxy : IVsPersistDocData, Microsoft.VisualStudio.Shell.Interop.IVsTextBufferProvider
		{
			public readonly IVsTextLines Buffer;

			private IRemoteFileAccessManager _AccessMgr;

			#region Class initialization
			public DocumentDataProxy(IRemoteFileAccessManager mgr, IVsTextLines textBuffer)
			{
				_AccessMgr = mgr;
				Buffer = textBuffer;
			}

			#endregion

			#region IVsPersistDocData methods

			public int GetGuidEditorType(out Guid pClassID)
			{
				var persist = Buffer as Microsoft.VisualStudio.Shell.Interop.IVsPersistDocData;

				if (persist != null)
					return persist.GetGuidEditorType(out pClassID);

				pClassID = Guid.Empty;
				return VSConstants.E_NOTIMPL;
			}

			private string _FileURL;
			private string _TemporaryFile;

			public int IsDocDataDirty(out int pfDirty)
			{ return (Buffer as Microsoft.VisualStudio.Shell.Interop.IVsPersistDocData).IsDocDataDirty(out pfDirty); }

			public int SetUntitledDocPath(string pszDocDataPath)
			{ return VSConstants.E_NOTIMPL; }

			public int LoadDocData(string pszMkDocument)
			{
				try
				{
					// The temporary name keeps the remote file's extension: a temp file ending in
					// .tmp and the document /src/main.c give a name ending in .c.
					_TemporaryFile = Path.ChangeExtension(AppHost.GetTempFileName(), Path.GetExtension(pszMkDocument));
					_AccessMgr.DownloadFile(pszMkDocument, _TemporaryFile);
					// After loading from the temporary file, the buffer is told to ignore changes
					// to that file, and the remote path is stored in its user data under the
					// IRemoteFileAccessManager GUID.
					ErrorHandler.ThrowOnFailure((Buffer as Microsoft.VisualStudio.Shell.Interop.IVsPersistDocData).LoadDocData(_TemporaryFile));
					(Buffer as IVsDocDataFileChangeControl).IgnoreFileChanges(1);
					var key = typeof(IRemoteFileAccessManager).GUID; 
					(Buffer as IVsUserData).SetData(ref key, pszMkDocument);
					// Set last, so if any step fails _FileURL keeps its old value and the failure
					// is reported with E_FAIL.
					_FileURL = pszMkDocument;
				}
				catch (System.Exception ex)
				{
					ErrorReporter.ReportException(ex);
					return VSConstants.E_FAIL;
				}

				return VSConstants.S_OK;
			}

			public int SaveDocData(VSSAVEFLAGS dwSave, out string pbstrMkDocumentNew, out int pfSaveCanceled)
			{
				if (_FileURL == null)
					throw new Exception("Cannot save a document without a valid URL");

				pfSaveCanceled = 0;
				pbstrMkDocumentNew = null;
				
				string savedDocument;
				int dirty = 0;
				
				// A clean buffer is not uploaded; if the dirty check itself fails, the save goes
				// ahead anyway.
				if (ErrorHandler.Succeeded(IsDocDataDirty(out dirty)) && dirty == 0)
					return VSConstants.S_OK;
				
				// A silent save writes the buffer back to the temporary file without changing the
				// document's moniker; the upload then copies that file to the remote path.
				var result = (Buffer as Microsoft.VisualStudio.Shell.Interop.IVsPersistDocData).SaveDocData(VSSAVEFLAGS.VSSAVE_SilentSave, out savedDocument, out pfSaveCanceled);
				
				if (ErrorHandler.Failed(result))
					return result;
					
				// The upload happens only after the silent save succeeded, so the remote file gets
				// the buffer's current text.
				_AccessMgr.UploadFile(_TemporaryFile, _FileURL);
				return VSConstants.S_OK;
			}

			public int Close()
			{ 
				try
				{
					// Errors while deleting the temporary file are swallowed so that the buffer is
					// still closed.
					if (_TemporaryFile != null && File.Exists(_TemporaryFile))
						File.Delete(_TemporaryFile);
				}
				catch { }
				
				(Buffer as Microsoft.VisualStudio.Shell.Interop.IVsPersistDocData).Close();
				
				return VSConstants.S_OK;
			}

			public int OnRegisterDocData(uint docCookie, IVsHierarchy pHierNew, uint itemidNew)
			{ return VSConstants.S_OK; }

			public int RenameDocData(uint grfAttribs, IVsHierarchy pHierNew, uint itemidNew, string pszMkDocumentNew)
			{
				// A rename is accepted only when it keeps the same remote path, as a no-op.
				if (_FileURL == pszMkDocumentNew)
					return VSConstants.S_OK;

				return VSConstants.E_NOTIMPL;
			}

			public int IsDocDataReloadable(out int pfReloadable)
			{ pfReloadable = 0; return VSConstants.E_NOTIMPL; }

			public int ReloadDocData(uint grfFlags)
			{ return VSConstants.E_NOTIMPL; }

			#endregion

			#region IVsTextBufferProvider Members

			public int GetTextBuffer(out IVsTextLines ppTextBuffer)
			{
				ppTextBuffer = Buffer; 
				return VSConstants.S_OK;
			}

			public int SetTextBuffer(IVsTextLines pTextBuffer)
			{ return VSConstants.E_NOTIMPL; }

			public int LockTextBuffer(int fLock)
			{ return VSConstants.E_NOTIMPL; }

			#endregion

			internal void SetLanguageServiceID(Guid guid)
			{
				ErrorHandler.Failed(Buffer.SetLanguageServiceID(ref guid));
			}
		}
	}
}
