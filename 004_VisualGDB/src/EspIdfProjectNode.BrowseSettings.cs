/*
 * Represents an ESP-IDF project as a tree node whose name is kept in the root target's Makefile as
 * PROJECT_NAME. The constructor's useEspIdfBuild flag selects the helper object built into e_2.
 * The same flag decides whether the property grid gets the BrowseSettings object or the base
 * browse object. Reading the name parses the Makefile directly. Writing it goes through
 * EspIdfComponentProject, so n1.b_6 must be that type. Changing a setting in BrowseSettings writes
 * it through and triggers a refresh.
 */
using System.Collections.Generic;
using System.Linq;
using MeldeTia.Tools;
using VisualGDB.ExternalProjectSubsystems.Embedded.ESPIDF;

class EspIdfProjectNode : hd3, ho
{
	public cg ProjectGroup => (cg)g;
	public bool UsesEspIdfBuild => this.f;

	/// <summary>
	/// The flag is stored in both f and i_4; e_2 is built as hd3.f when it is set and as mi1
	/// otherwise.
	/// </summary>
	public EspIdfProjectNode(ls1 b, cg a, bool useEspIdfBuild = false) : base(b, a, true, true)
	{
		this.a = b;
		this.f = useEspIdfBuild;
		b_2(a);
		i_4 = useEspIdfBuild;

		if (UsesEspIdfBuild)
			e_2 = new hd3.f(b, a, default(xa2?));
		else
			e_2 = new mi1(b, a, null, xa2.w1);
	}

	public override bool IsEspIdfMode => UsesEspIdfBuild;

	public override string ProjectName
	{
		get
		{
			// Any failure, including a missing root makefile, falls back to i_2, as does an empty
			// PROJECT_NAME.
			try
			{
				var rootMakefile = ProjectGroup.g?.a;
				if (rootMakefile == null)
					throw new System.Exception($"Failed to locate the primary makefile for the current target");
				var ms = new yk1(n1.x3(rootMakefile.b).k + "\\Makefile", null);
				string result = ms.h2("PROJECT_NAME", 0, -1);

				if (!string.IsNullOrEmpty(result))
					return result;
			}
			catch
			{
			}
			return i_2;
		}
	}

	public override void SetProjectName(string newName)
	{
		var rootMakefile = ProjectGroup.g?.a;
		if (rootMakefile == null)
			throw new System.Exception($"Failed to locate the primary makefile for the current target");
		var path = n1.x3(rootMakefile.b + "/Makefile");
		// The new name is encoded with zp1.f before being stored in the structured property, and
		// then mirrored into the base node's a field.
		var structured = ((EspIdfComponentProject)n1.b_6).GetMakefileProperty(path, "PROJECT_NAME", null, yk1.d1.c, co3.b);
		structured.k = zp1.f(newName);
		((bu2<s12, w91.ImageIndex, qr2>)this).a = newName;
	}

	/// <summary>
	/// WhereNotNull drops ProjectGroup.h when it is null, leaving only the two wn2 nodes, which
	/// differ only by their bool flag.
	/// </summary>
	protected override ww2[] CreateRootItems() => new ww2[] { ProjectGroup.h, new wn2(ProjectGroup, false), new wn2(ProjectGroup, true) }.WhereNotNull().ToArray();

	protected override object CreateBrowseObject()
	{
		if (UsesEspIdfBuild)
			return new BrowseSettings(a, this);
		return base.CreateBrowseObject();
	}

	protected override void CollectTreeItems(List<a7> arr)
	{
		base.CollectTreeItems(arr);
	}

	private class BrowseSettings : hd3.BrowseObject
	{
		public BrowseSettings(ls1 b, hd3 a) : base(b, a) { f = b; }

		public string RootPath => ((qr2)((EspIdfProjectNode)dtx).ProjectGroup)?.a?.b;

		public bool GroupSourcesByPaths
		{
			get { return _Project.l.GroupSourcesByPaths; }
			set
			{
				// Returning early on an unchanged value avoids an unneeded r1_2 call.
				if (_Project.l.GroupSourcesByPaths == value)
					return;
				_Project.l.GroupSourcesByPaths = value;
				_Project.r1_2();
			}
		}

		public bool GroupSourcesByTypes
		{
			get { return _Project.l.GroupSourcesByTypes; }
			set
			{
				if (_Project.l.GroupSourcesByTypes == value)
					return;
				_Project.l.GroupSourcesByTypes = value;
				_Project.r1_2();
			}
		}

		public HeaderScanMode ScanMode
		{
			get => f.j.HeaderScanMode;
			set
			{
				// f is the ls1 passed to the constructor, so the scan mode is kept in its shared j
				// settings. Any change calls b4 and then x1(false, null).
				if (f.j.HeaderScanMode == value)
					return;
				f.j.HeaderScanMode = value;
				_Project.b4();
				_Project.x1(false, null);
			}
		}
	}
}
