/*
 * Builds the child list of a folder node in a Vitis workspace tree and handles the folder's
 * remove, rename and add-file actions. For folders whose payload is a ParsedApp, GetChildNodes
 * merges the existing children with the app's out-of-tree sources and pending changes. It then
 * orders the result as folders, then files, then other nodes. Remove and Rename defer to the base
 * class and, when an app or folder reference is involved, call byy.t2. The nested
 * ProjectItemAction records new or added files on the app's PendingChanges or as Eclipse
 * resources, then calls byy.c1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MeldeTia.Tools;
using VisualGDB.Backend;
using VisualGDB.Common_GUI.WPF;
using VisualGDB.ExternalProjectSubsystems;
using VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx.Backend.ParsedVitisWorkspace;
using FolderNodeBase = td<cu, hw.ImageIndex, VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx.Backend.ParsedVitisWorkspace.ParsedTarget>;
using FolderNode = uy<cu, hw.ImageIndex, VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx.Backend.ParsedVitisWorkspace.ParsedTarget>.t1;
using FileNode = uy<cu, hw.ImageIndex, VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx.Backend.ParsedVitisWorkspace.ParsedTarget>.o;

class VitisTargetFolderNode : FolderNodeBase
{
	public VitisTargetFolderNode(cu context, gd2 parent, sg2 reference) : base(context, parent, reference, hw.ImageIndex.Folder_Normal_Open, hw.ImageIndex.Folder_Normal_Closed)
	{
		addFilesAction = new ProjectItemAction(this);
	}

	protected override IWorkspaceNode[] GetChildNodes(FolderNode t)
	{
		// Folders not backed by a ParsedApp return their existing children unchanged, or an empty
		// array when there are none.
		if(!((t.h as object) is ParsedApp m_app))
			return t.i ?? new IWorkspaceNode[0];

		List<FolderNode> projects = new List<FolderNode>();
		List<FileNode> files = new List<FileNode>();
		List<IWorkspaceNode> headers = new List<IWorkspaceNode>();

		// Children are split three ways so folders and files can be sorted separately, while other
		// node kinds keep their original order at the end.
		foreach(IWorkspaceNode ch in t.i.EnsureNotNull())
		{
			if(ch is FolderNode foundTarget)
				projects.Add(foundTarget);
			else if(ch is FileNode foundFile)
				files.Add(foundFile);
			else
				headers.Add(ch);
		}

		string appFolder = Path.GetFullPath(t.g.o);

		jd bsp = new jd(m_app.BaseDirectory, ff1.d);
		HashSet<string> addedResources = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);

		// Names from PendingChanges.a become resources with a null RelativePath, so they take the
		// branch that uses the t.o icon rather than the linked-file branch.
		foreach(EclipseResource res in m_app.OutOfTreeSources.Concat(m_app.PendingChanges.a.Select(f => new EclipseResource { Name = f, RelativePath = null } )))
		{
			try
			{
				string absPath = Path.GetFullPath(Path.Combine(m_app.BaseDirectory, res.Name));
				// A resource is handled only when PathUtils.o passes for its absolute path and
				// this folder's path, and t.d?.c_2 accepts its file name; with t.d null, the name
				// check passes.
				if(PathUtils.o(absPath, appFolder) && (t.d?.c_2(t, Path.GetFileName(res.Name), false) ?? true))
				{
					var pkg = ij1.q(PathUtils.q(appFolder, absPath, false), '\\', null, null);
					// A null Key places the resource directly in this folder as a file; otherwise
					// the key is collected and later turned into a child folder by t.b.
					if(pkg.Key == null)
					{
						if(res.RelativePath == null)
							files.Add(new FileNode(bsp.b(res.Name), m_app, vf2.c) { c = (int)t.o.Value });
						else
						{
							hw.ImageIndex icon = ((t.d as object) as mq2)?.c ?? hw.ImageIndex.File_Generic;

							files.Add(new FileNode(bsp.b(res.RelativePath), m_app, vf2.c) { c = (int)icon, a = new qd1 { b = absPath, a = res } });
						}
					}
					else
						addedResources.Add(pkg.Key);
				}

			}
			catch{}
		}

		// The lookup repeats after each files[i].d call until no entry matches or a null entry is
		// found. A null entry drops the file, and i-- keeps the following file from being skipped.
		for(int i = 0;i  < files.Count; i++)
		{
			while(m_app.PendingChanges.d.TryGetValue(files[i].a_2.o, out var tgt))
			{
				if(tgt == null)
				{
					files.RemoveAt(i--);
					break;
				}
				else
					files[i].d(tgt, false);
			}
		}

		foreach(string addedFile in m_app.PendingChanges.f)
		{
			// Appending the separator keeps a sibling that shares a prefix from matching; for
			// example, C:\app2\x.c does not match under C:\app.
			if(addedFile.StartsWith(appFolder + "\\", StringComparison.InvariantCultureIgnoreCase))
			{
				var rel = addedFile.Substring(appFolder.Length + 1).TrimStart('\\');
				string key = ij1.q(rel, '\\', rel, null).Key;
				if(!string.IsNullOrEmpty(key))
					addedResources.Add(key);
			}
		}

		// Folders that already exist are removed from the key set, so t.b creates only the missing
		// ones.
		foreach(var p in projects)
			addedResources.Remove(p.g.f);

		foreach(string key in addedResources)
			projects.Add(t.b(key));

		projects.Sort((a, b) => ex.a.Compare(a.g.f, b.g.f));
		files.Sort((a, b) => ex.a.Compare(a.a_2.f, b.a_2.f));
			
		return projects.Cast<IWorkspaceNode>().Concat(files.Cast<IWorkspaceNode>()).Concat(headers).ToArray();
	}

	/// <summary>
	/// Nodes carrying a PhysicalFolderReference report om1.c instead of the base state.
	/// </summary>
	public override om1 ChildrenState => ((c as object) as sg2)?.a == null ? base.ChildrenState : om1.c;

	#region UI support

	public override void Remove(bool deleteContents)
	{
		bool removedReference = false;
		PhysicalFolderReference reference = ((c as object) as sg2)?.a;
		if(reference != null)
		{
			removedReference = true;
			byy.t.ProjectModeSettings.ResourceDirectories.Remove(reference);
			byy.q2();
		}
		// The base removal runs only when the directory still exists, so a reference to a missing
		// folder can be removed without touching the disk.
		if(Directory.Exists(c.g.o))
			base.Remove(deleteContents);

		if((c.h as object) is ParsedApp || removedReference)
			byy.t2(cu.bam.e);
	}

	public override void Rename(string newPath)
	{
		string oldPath = c.g.o;

		base.Rename(newPath);
		if((c.h as object) is ParsedApp)
			byy.t2(cu.bam.e);
	}

	#endregion

	public class ProjectItemAction : FolderNodeBase.asd
	{
		readonly VitisTargetFolderNode folder;

		public ProjectItemAction(VitisTargetFolderNode parent) : base(parent)
		{
			folder = parent;
		}

		/// <summary>
		/// Items are filled by byy.a2_2 before the dialog opens; a missing item Tag yields an empty
		/// fileType.
		/// </summary>
		protected override string CreateNewItem(out string fileType)
		{
			List<AddNewProjectItemWindow.Item> items = new List<AddNewProjectItemWindow.Item>();
			folder.byy.a2_2(null, items);

			AddNewProjectItemWindow.RunResult res = AddNewProjectItemWindow.Run(items.ToArray(), folder.c.g.o, new g61<cu>(folder.byy));
			fileType = res.Item.Tag as string ?? "";

			string finalPath = Path.Combine(res.Location, res.FinalName);

			if(!((folder.c.h as object) is ParsedApp m_app))
				return finalPath;

			m_app.PendingChanges?.e(finalPath);

			return finalPath;
		}

		protected override bool CanAddFiles => (folder.c?.h as object) is ParsedApp;

		protected override void AddFiles()
		{
			var ownerTarget = (folder.c.h as object) as ParsedApp ?? throw new Exception("Failed to locate the app object");

			Microsoft.Win32.OpenFileDialog dialog = new Microsoft.Win32.OpenFileDialog { Title = "Add Files to Target", Filter = "Sources and Headers|*.c;*.cpp;*.S;*.h;*.hpp;*.ld", Multiselect = true };
			if(dialog.ShowDialog() != true)
				return;

			string srcFolder = ownerTarget.BaseDirectory;
			string targetFolder = folder.c.g.o;

			foreach(string p in dialog.FileNames)
			{
				string relative = PathUtils.q(srcFolder, p, false);
				// A file outside the app's BaseDirectory, whose relative path starts with "..\" or
				// is rooted, is linked as an Eclipse resource named as if it sat in this folder.
				// Files inside the base directory are only recorded in PendingChanges.
				if(relative.StartsWith("..\\") || Path.IsPathRooted(relative))
				{
					string dest = Path.Combine(targetFolder, Path.GetFileName(p));

					qv1.d(
						ownerTarget.EclipseProjectFile,
						new EclipseResource
						{
							Name = PathUtils.q(srcFolder, dest, false),
							Type = "1",
							RelativePath = relative,
						});

					// The out-of-tree list is reloaded after each link, so the new resource is
					// seen by GetChildNodes.
					ownerTarget.LoadOutOfTreeSources();
				}
				else
					ownerTarget.PendingChanges?.e(p);
			}

			OnExecuted(FolderNodeBase.asd.b.b, dialog.FileNames.ArraySelect<string, string>(Path.GetFileName));
		}

		protected override void OnExecuted(FolderNodeBase.asd.b type, params string[] arguments)
		{
			var ownerTarget = (folder.c.h as object) as ParsedApp;
			// Only type asd.b.a with an app records each name under this folder's path through
			// PendingChanges.c; byy.c1 runs for every type.
			if(type == FolderNodeBase.asd.b.a && ownerTarget != null)
			{
				foreach(string name in arguments)
					ownerTarget.PendingChanges.c(folder.c.g.o, name);
			}
			folder.byy.c1();
		}
	}
}
