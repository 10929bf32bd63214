/*
 * Maintains ESP-IDF components by editing Makefiles. Adding or removing a component edits the root
 * target's Makefile (EXTRA_COMPONENT_DIRS is read, SRCDIRS is written). Deleting, moving and
 * adding files updates COMPONENT_SRCDIRS in the owning component's component.mk. Makefiles are
 * parsed and cached through componentLoader, and every property edit goes through GetMakefile or
 * GetMakefileProperty. Directories of components added in this session are gathered in
 * selectedDirs, pushed onto xd2 groups by PrepareItems, and cleared by OnReset. Structural edits
 * end with f.e1(true) or f.x().
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using MeldeTia.Tools;
using Dravidor.PropertyEngine;
using VisualGDB.Backend.AdvancedProjectHelpers;
using VisualGDB.Common_GUI.WPF;
using VisualGDB.ExternalProjectSubsystems.Embedded.ESPIDF;
using VisualGDB.GUI.WPF;

internal class EspIdfComponentProject : of
{
	/// <summary>
	/// Holds component directory names recorded by AddComponent; they live until OnReset.
	/// </summary>
	HashSet<string> selectedDirs;
	er2 propertyCache;
	/// <summary>
	/// Creates one po3 per makefile on request; it is disposed in Dispose.
	/// </summary>
	wo2<po3, pj3, o32> componentLoader;
	/// <summary>
	/// Cached property rules, rebuilt by GetPropertyRules whenever their g flag is not true.
	/// </summary>
	n6 componentRules;

	public class ComponentInfo
	{
		public string ComponentName;
		public an3 ComponentRecord;
		public pp2 ComponentMakefile;
		public iv1.i Component;
	}

	/// <summary>
	/// Adds a component to the main target only. With createNew it creates a folder, a stub .cpp
	/// and an empty component.mk. Otherwise the user picks an existing component.mk, and cancelling
	/// that picker throws OperationCanceledException.
	/// </summary>
	public void AddComponent(cg g, bool createNew)
	{
		var rootMakefile = g.g?.a;
		if (rootMakefile == null)
			throw new System.Exception($"Failed to locate the primary makefile for the current target");
		var targetGroup = ((qr2)g).g as xd2 ?? throw new System.Exception("Not an ESP-IDF target group");
		if (!ReferenceEquals(g.g, targetGroup.d?.g))
			throw new System.Exception("Can only add new components to the main target");
		var settings = GetMakefile(f.x3(rootMakefile.f("Makefile")));
		var currentDirs = settings.a("EXTRA_COMPONENT_DIRS");
		var values = currentDirs.j();

		bi1 target;
		if (createNew)
		{
			//Select an initial directory for creating the component - the first exact existing entry from EXTRA_COMPONENT_DIRS or the default "components" directory.
			var srcRoot = values.Where(v => !v.Contains("$")).Select(v => f.x3(rootMakefile.f(v)).k).FirstOrDefault(DirectoryExists) ?? f.x3(rootMakefile.f("components")).k;

			var res = AddNewProjectItemWindow.Run(new AddNewProjectItemWindow.Item[]
			{
				new AddNewProjectItemWindow.Item{Name = "ESP-IDF Component", Type = AddNewProjectItemWindow.ItemType.StaticLibrary, FileNameBase = "Component"}
			}, srcRoot, new j52<ls1>(f));

			var componentRoot = Path.Combine(res.Location, res.FinalName);
			Directory.CreateDirectory(componentRoot);

			var newMakefile = Path.Combine(componentRoot, "component.mk");
			// The folder may already exist, but an existing component.mk is never overwritten.
			if (File.Exists(newMakefile))
				throw new System.Exception($"{newMakefile} already exists");

			//Create a stub source file
			var stubSourceFile = Path.Combine(componentRoot, res.FinalName + ".cpp");
			File.WriteAllText(stubSourceFile, "//TODO: add code for your component here");
			((v61)f).z1.i1(new k61(stubSourceFile), true);

			File.WriteAllText(newMakefile, "#Created by VisualGDB. Right-click on the component in Solution Explorer to edit properties using convenient GUI.\n\n");
			// The makefile path is made relative to the root makefile's directory, with forward
			// slashes.
			target = rootMakefile.c(makeRelative(f.x3(rootMakefile.b).k, newMakefile));
		}
		else
		{
			target = f.l3(f.x3(rootMakefile.f("components")),
				"ESP-IDF Component Makefiles|component.mk",
				f.x3(rootMakefile.b), out string[] existing)?.FirstOrDefault();

			if (target == null)
				throw new OperationCanceledException();
		}

		// ef3.e is applied twice, yielding containingDir from target.m and topDir from
		// containingDir. SRCDIRS gains containingDir unless topDir is "components" or is already
		// listed in EXTRA_COMPONENT_DIRS.
		var containingDir = ef3.e(target.m);
		string topDir = ef3.e(containingDir);

		if (topDir != "components" && !values.Contains(topDir))
		{
			var property = settings.b("SRCDIRS", yk1.d1.d, true, null, co3.b);
			currentDirs = property.k;
			property.k = currentDirs.g(new string[] { containingDir });
		}

		// Recorded so that PrepareItems can pass it to every xd2 group.
		selectedDirs.Add(ef3.n(containingDir));

		f.e1(true);
	}

	/// <summary>
	/// Without doDelete the component directory must be listed in SRCDIRS, or the call throws. With
	/// doDelete the directory is removed from disk first. In both cases the relative path is then
	/// passed to property.k.a.
	/// </summary>
	public void RemoveComponent(oo g, bool doDelete)
	{
		if (g.c())
			throw new System.Exception($"Cannot delete internal ESP-IDF components.");

		var rootMakefile = (g.g?.d?.g as jp1)?.a;
		if (rootMakefile == null)
			throw new System.Exception($"Failed to locate the primary makefile for the current target");

		var existing = GetMakefile(f.x3(rootMakefile.f("Makefile")));
		var currentMakefileDir = f.x3(g.b.a.b).k;

		var makefileRelativePath = makeRelative(f.x3(rootMakefile.b).k, currentMakefileDir);

		var currentDirs = existing.a("SRCDIRS");
		var values = currentDirs.j();

		if (!doDelete && !values.Contains(makefileRelativePath))
			throw new System.Exception($"SRCDIRS does not contain {makefileRelativePath}. Please try removing the component manually or delete it physically.");
		if (doDelete)
			cv1.m(currentMakefileDir);

		var property = existing.b("SRCDIRS", yk1.d1.d, true, null, co3.b);
		currentDirs = property.k;
		property.k = currentDirs.a(new string[] { makefileRelativePath });

		p(ResolveItemPath(g)).g = true;
		f.e1(true);
	}

	/// <summary>
	/// The kind defaults to d and the mode to a, and the loaded makefile is always asked with true.
	/// </summary>
	public pj3 GetMakefileProperty(pp2 makefile, string name, string condition = null, yk1.d1 kind = yk1.d1.d, co3 mode = co3.a) => GetMakefile(makefile).b(name, kind, true, condition, mode);

	public po3 GetMakefile(pp2 makefile) => componentLoader.c(makefile);

	public EspIdfComponentProject(ls1 root) : base(root)
	{
		selectedDirs = new HashSet<string>();
		propertyCache = new er2();
		f = root;
		componentLoader = new wo2<po3, pj3, o32>(root, (r, u) => new po3(r, u));
	}

	/// <summary>
	/// Prefers the FullPath of the component target behind a cg and falls back to the item's own
	/// FullPath.
	/// </summary>
	protected override string ResolveItemPath(qr2 a)
	{
		return (a as cg)?.g?.c?.FullPath ?? a?.FullPath;
	}

	/// <summary>
	/// A cg uses g.c and an oo falls back to its own c. Anything else yields null, which
	/// GetComponentOf turns into an exception.
	/// </summary>
	static iv1.i GetComponentTarget(qr2 a)
	{
		var result = (a as cg)?.g?.c;
		if (result == null && a is oo)
			result = a.c;
		return result;
	}

	public ComponentInfo GetComponentOf(qr2 a)
	{
		var component = GetComponentTarget(a);
		if (component == null)
			throw new System.Exception($"Failed to locate the component containing {a?.FullPath}");
		return GetComponentInfo(component);
	}

	public ComponentInfo GetComponentInfo(iv1.i component)
	{
		var record = component.g as an3 ?? throw new System.Exception("Could not locate an IDF component record");
		string componentDir = record.a.b;
		// ComponentName holds the component directory path taken from the record, and component.mk
		// is expected directly inside it.
		var makefile = f.x3(ef3.o(componentDir, "component.mk"));
		return new ComponentInfo { Component = component, ComponentRecord = record, ComponentName = componentDir, ComponentMakefile = makefile };
	}

	/// <summary>
	/// A non-null newPath is delegated to node.g and reported as handled. Otherwise the file is
	/// deleted only after confirmation, and handled stays false.
	/// </summary>
	protected override void DeleteItem(bu2<s12, w91.ImageIndex, qr2>.d1 node, string newPath, bool permanent, out bool handled)
	{
		if (newPath != null)
		{
			node.g(newPath, false);
			handled = true;
			return;
		}

		handled = false;
		var info = GetComponentOf(node.d as qr2);
		string dir = ef3.e(node.a);
		// Lists the component's other files in the same directory, compared case-insensitively.
		// For example, deleting src/a.c while src/b.c exists yields one entry, so no checkbox is
		// offered.
		var otherFiles = info.Component.c(iv1.k.a)
			.Select(t => t.c.b)
			.Where(item => StringComparer.InvariantCultureIgnoreCase.Compare(ef3.e(item.n), dir) == 0)
			.Select(item => item.n)
			.Except(new string[] { node.a }, StringComparer.InvariantCultureIgnoreCase)
			.ToArray();

		string checkBoxText = null;
		string relativeDir = null;
		string componentDir = info.ComponentName;
		if (otherFiles.Length == 0 && File.Exists(info.ComponentMakefile.k))
		{
			relativeDir = makeRelative(f.x3(componentDir).k, f.x3(dir).k);
			// "." means the file sits in the component root, which is never offered for removal.
			if (relativeDir != ".")
				checkBoxText = $"Remove '{relativeDir}' from source directory list in component.mk";
		}

		var messageBox = new AdvancedMessageBox($"'{node.a}' will be deleted permanently.", "VisualGDB", AdvancedMessageBox.MessageBoxImageType.Question, checkBoxText,
			new AdvancedMessageBox.ButtonDescription[] { (AdvancedMessageBox.ButtonDescription)DialogResult.OK, (AdvancedMessageBox.ButtonDescription)DialogResult.Cancel });
		messageBox.ShowDialog();
		// Any result other than OK, including closing the box, cancels the deletion.
		if (!(messageBox.PressedButtonResult is DialogResult result && result == DialogResult.OK))
			throw new OperationCanceledException();

		File.Delete(f.x3(node.a).k);
		if (checkBoxText != null)
		{
			if (messageBox.CheckBoxIsChecked)
			{
				var property = GetMakefileProperty(info.ComponentMakefile, "COMPONENT_SRCDIRS");
				property.k = property.k.a(new string[] { relativeDir });
				return;
			}
			// If the checkbox was offered but left unchecked, the directory is recorded in the
			// item's h list instead of being removed from COMPONENT_SRCDIRS.
			p(info.Component.FullPath).h.Add(new yj(componentDir, zi2.a).c(relativeDir));
		}
	}

	string makeRelative(string baseDir, string path)
	{
		string relativePath = qx2.h(baseDir, path, false);
		if (Path.IsPathRooted(relativePath))
			return f.b(relativePath);
		return relativePath.Replace('\\', '/');
	}

	protected override void MoveItem(bu2<s12, w91.ImageIndex, qr2>.t1 folder, string oldPath, string newPath, bi1[] items, bool b)
	{
		if (folder.e == "..")
			throw new System.Exception("Cannot remove directories outside the project directory. Please remove individual files instead.");

		var info = GetComponentOf(folder.d);
		var property = GetMakefileProperty(info.ComponentMakefile, "COMPONENT_SRCDIRS");
		string fullPath = f.x3(folder.g).k;
		// A null newPath deletes the directory. Otherwise it is moved to ef3.g(fullPath,
		// ef3.n(newPath)).
		if (newPath == null)
			cv1.m(fullPath);
		else
			Directory.Move(fullPath, ef3.g(fullPath, ef3.n(newPath)));

		string[] dirs = property.k.j();
		bool changed = false;
		// Entries are rewritten by prefix. With oldPath "src" and newPath "lib", "src" becomes
		// "lib", "src/x" becomes "lib/x", and "srcx" is left alone because of the "/" check. A
		// null newPath turns matching entries into null. The property is written back only when an
		// entry changed.
		for (int i = 0; i < dirs.Length; i++)
		{
			if (dirs[i] == oldPath)
				dirs[i] = newPath;
			else if (dirs[i].StartsWith(oldPath + "/"))
				dirs[i] = newPath == null ? null : newPath + dirs[i].Substring(oldPath.Length);
			else
				continue;
			changed = true;
		}

		if (changed)
			property.k = zp1.h(dirs);
	}

	/// <summary>
	/// A null input passes through. If the base returns the same array, a clone is returned
	/// instead, while the xd2 groups inside still receive selectedDirs.
	/// </summary>
	public override sh2[] PrepareItems(sh2[] items)
	{
		if (items == null)
			return items;
		var result = base.PrepareItems(items);
		if (result == items)
			result = (sh2[])items.Clone();
		foreach (var group in items.OfType<xd2>())
			group.a = selectedDirs.ToArray();
		return result;
	}

	protected override void OnReset()
	{
		base.OnReset();
		selectedDirs.Clear();
	}

	public override void AddFiles(qr2 target, bi1[] files, vn1 d, VirtualSourceFolder folder, yh flags = yh.c)
	{
		// Edits are refused while c is set.
		if (c)
			throw new System.Exception($"The code model project is currently being refreshed and cannot be edited");

		var root = target.a ?? throw new System.Exception($"Unknown root source directory for target: {target.FullPath}");
		var sourceFolders = target.q.EnsureNotNull().Select(s => f.x3(s.b.n).k).Select(s => Path.GetDirectoryName(s)).ToHashSet(StringComparer.InvariantCultureIgnoreCase);

		// Files are "outside" when their directory holds none of the target's existing sources.
		// For each such directory, its other source files (v61.n1) must be confirmed in
		// AddSideEffectsWindow, and declining throws OperationCanceledException. The directories
		// are then added to COMPONENT_SRCDIRS relative to component.mk.
		var outsidePaths = files.Where(item => !sourceFolders.Contains(Path.GetDirectoryName(item.n))).Select(item => item.n).ToArray();
		IEnumerable<string> pathsToAdd;
		if (outsidePaths.Length != 0)
		{
			var newDirs = outsidePaths.Select(path => Path.GetDirectoryName(path)).Distinct().ToArray();
			var addedFiles = files.Select(item => item.n).ToHashSet(null);
			// Files already being added are excluded, compared case-insensitively.
			var extraFiles = newDirs.SelectMany(dir => Directory.GetFiles(dir).Where(file => v61.n1(file))).Except(addedFiles, StringComparer.InvariantCultureIgnoreCase).ToArray();
			if (extraFiles.Length != 0)
			{
				if (vd.f3(new AddSideEffectsWindow { DataContext = extraFiles }) != true)
					throw new OperationCanceledException();
			}

			pathsToAdd = files.Select(item => item.n).Concat(extraFiles);
			var info = GetComponentOf(target);
			((dg2)((v61)f).z1).b_2(info.ComponentMakefile.l(), false);

			string componentDir = Path.GetDirectoryName(info.ComponentMakefile.k);
			var newRelativeDirs = newDirs.Select(dir => makeRelative(componentDir, dir)).ToArray();
			var structured = GetMakefileProperty(info.ComponentMakefile, "COMPONENT_SRCDIRS");
			structured.k = zp1.i(structured.k, newRelativeDirs);
		}
		else
		{
			pathsToAdd = files.Select(item => item.n);
		}

		string groupDir = ResolveItemPath(target);
		g(groupDir, pathsToAdd.Select(path => root.c(f.b(path))));

		// Adds within known folders end with f.e1(true), and adds that changed component.mk end
		// with f.x().
		if (outsidePaths.Length == 0)
		{
			f.e1(true);
			return;
		}
		f.x();
	}

	public override bool CanEditFile(bu2<s12, w91.ImageIndex, qr2>.d1 node, out e61 a)
	{
		if (!base.CanEditFile(node, out a))
			return false;

		string name = ef3.n(node.a).ToLower();
		// Makefile and any *.mk file are refused for editing regardless of case.
		if (name == "makefile" || name.EndsWith(".mk"))
			return false;

		return true;
	}

	public override void RefreshFiles(qr2 a)
	{
	}

	/// <summary>
	/// Rules exist only at component level, so per-file requests return null. They are loaded from
	/// component.prop, limited to the ESPIDF, STATIC_LIBRARY and GCC categories.
	/// </summary>
	protected override n6 GetPropertyRules(kb1<qr2> g, bi1 file, out wo tri)
	{
		tri = null;
		if (file != null)
			return null;

		if (componentRules?.g != true)
		{
			var categories = new string[] { "ESPIDF", "STATIC_LIBRARY", "GCC" }.ToHashSet(null);
			componentRules = new bd3(categories, new q73(), false).c(vd.o1(@"Rules\PropertyEngine\ESPIDF\component.prop"));
		}

		return componentRules;
	}

	protected override se2 GetStructuredProperties(kb1<qr2> g, bi1 file)
	{
		if (file != null)
			return null;

		var item = g.b_6;
		var data = p(ResolveItemPath(item));
		if (data.e?.g() != true)
		{
			var info = GetComponentOf(item);
			if (!info.ComponentMakefile.d)
				throw new System.Exception($"Could not locate component path for {item.FullPath}");

			var rules = GetPropertyRules(g, file, out wo _);
			var backtrace = new TargetBacktraceEntry { RawFilePath = info.ComponentMakefile.n, LineNumber = 0 };
			var vd = new e71 { f = new TargetBacktraceEntry[] { backtrace }, c = new rd { b = backtrace, e = true }, d = f.x3(info.ComponentName).k };

			data.e = rules.i<pj3, o32>(vd, componentLoader, null, propertyCache, this, hw1.a) ?? throw new System.Exception($"Failed to instantiate structured properties for {item.FullPath}");
		}
		return data.e;
	}

	/// <summary>
	/// Any exception counts as "missing", so the search in AddComponent simply moves on to the next
	/// candidate.
	/// </summary>
	private static bool DirectoryExists(string path)
	{
		try
		{
			return Directory.Exists(path);
		}
		catch
		{
			return false;
		}
	}

	public override void Dispose()
	{
		// The loader is disposed before the base class.
		componentLoader.Dispose();
		base.Dispose();
	}
}
