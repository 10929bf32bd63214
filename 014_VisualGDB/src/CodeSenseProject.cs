/*
 * Wraps one project's code-sense backend, which the constructor obtains from the language
 * service's inner service, and forwards most calls straight to it: compiler flags, file options,
 * file flags and state, file listing and settings. HookOpenFiles adds the given files to the
 * backend. It then walks the documents already open in the editor and claims those the backend
 * owns: documents served by the VC++ or VisualGDB language service are switched to this service,
 * and other documents get their source backend rebuilt when it is bound to a different project
 * backend. Dispose releases the backend and clears the service wrapper's assignment for this
 * project's path.
 */
using System;
using System.Collections.Generic;
using CppLanguageService;
using CppProjectEngine.Interfaces;
using Dravidor.ProjectSystems.CodeModel.Reconstructed;

class CodeSenseProject : CodeSenseProjectBase, IDisposable
{
	private readonly CppLanguageServiceObject _Service;
	public readonly IClangCodeSenseCompatibleProject CompatibleProject;
	public readonly ProjectCodeSenseBackend Backend;
	private readonly bool _IsVCPPBased;

	public CppLanguageServiceObject Service
	{
		get { return _Service; }
	}

	private string BackendProjectPath
	{
		get { return Backend.GetProjectPath(); }
	}

	public IRemoteFSServerStatisticsObject Statistics
	{
		get { return Backend.RemoteFSStatistics; }
	}

	public bool ContainsFile(string file)
	{
		return Backend.ContainsFile(file);
	}

	public CodeSenseProject(CppLanguageServiceObject service, ProjectHandle project, ProjectOptionsContext options, CodeSenseProfile profile)
	{
		// The `as` cast and `?.` leave CompatibleProject null when the frontend is not an
		// ICppProjectFrontend.
		CompatibleProject = (project.GetFrontend() as ICppProjectFrontend)?.AdvancedProject;
		_IsVCPPBased = profile.IsVCPPBased;
		_Service = service;
		Backend = service.InnerService.CreateProjectBackend(project, options, profile);
	}

	public void UpdateCompilerFlags(CompilerFlagChunkForCodeSense oldFlags, CompilerFlagChunkForCodeSense newFlags)
	{
		Backend.UpdateCompilerFlags(oldFlags, newFlags);
	}

	public void ResetCodeSense()
	{
		Backend.ResetCodeSense();
	}

	public void UpdateFileOptions(List<KeyValuePair<string, FileSettings>> fileSettings)
	{
		Backend.UpdateFileOptions(fileSettings);
	}

	public void SetFileFlag(string file, bool flag)
	{
		Backend.SetFileFlag(file, flag);
	}

	public void RemoveFile(string file)
	{
		Backend.RemoveFile(file);
	}

	public void HookOpenFiles(List<string> files)
	{
		try
		{
			// The files are added before the scan below, which then skips every open document that
			// OwnsFile does not claim for this backend.
			Backend.AddFiles(files);
			foreach (DocumentKey doc in _Service.ServiceWrapper.DocumentTracker.GetOpenDocuments())
			{
				if (!Backend.OwnsFile(doc.GetFilePath().FullPath))
					continue;

				if (doc.GetLanguageService() is VcLanguageServiceType)
				{
					Backend.Logger.Log(string.Format("Replacing VC++ language service for {0}", doc.GetFilePath()), LogCategory.Info);
					IDocumentHost host = doc as IDocumentHost;
					if (host != null)
						host.LanguageService = _Service;
				}
				else if (doc.GetLanguageService() is VisualGdbLanguageServiceType)
				{
					Backend.Logger.Log(string.Format("Replacing VisualGDB language service for {0}", doc.GetFilePath()), LogCategory.Info);
					IDocumentHost host = doc as IDocumentHost;
					if (host != null)
						host.LanguageService = _Service;
				}
				else
				{
					// Documents using neither language service are handled through their backend
					// host; documents without a host are left untouched.
					DocumentBackendHost backendHost = doc.GetBackendHost();
					if (backendHost != null)
					{
						// A backend that is not a DocumentSourceBackend yields null here, which
						// never equals Backend, so it is rebuilt as well; only a source backend
						// already bound to this project backend is kept.
						if ((backendHost.GetBackend() as DocumentSourceBackend)?.ProjectBackend != Backend)
						{
							Backend.Logger.Log(string.Format("Recreating source backend for {0}", doc.GetFilePath()), LogCategory.Info);
							backendHost.RecreateBackend(BackendRecreateMode.Full);
						}
					}
				}
			}
		}
		catch (Exception ex)
		{
			// Any failure is logged and swallowed, so documents after the failing one are not
			// processed and the caller sees no exception.
			Backend.Logger.LogException(ex, "while trying to hook previously open files belonging to " + BackendProjectPath, LogSeverity2.Error);
		}
	}

	public DocumentInfo[] OpenDocuments
	{
		get { return Backend.GetOpenDocuments(); }
	}

	public void Dispose()
	{
		Backend.Dispose();
		// The project path is passed with a null project to remove this project's entry in the
		// service wrapper.
		_Service.ServiceWrapper.AssignProject(ProjectPath, null);
	}

	public void SetFileState(string file, bool state)
	{
		Backend.SetFileState(file, state);
	}

	public string ProjectPath
	{
		// The path is fetched from the backend on every read and is not cached.
		get { return BackendProjectPath; }
	}

	public bool IsVCPPBased
	{
		get { return _IsVCPPBased; }
	}

	public string[] SourceFiles
	{
		get { return Backend.GetSourceFiles(); }
	}

	public List<string> ListFiles()
	{
		return Backend.ListFiles();
	}

	public bool ApplySettings(PerProjectCodeSenseSettings settings)
	{
		return Backend.ApplySettings(settings);
	}
}
