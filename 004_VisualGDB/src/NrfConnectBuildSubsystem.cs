/*
 * Turns a CMake build model into an SDK-specific project tree. CreateTargetModel sends the model
 * through ParseTargets, which sorts targets into a kernel group, an application group and the two
 * key targets. It then reuses the current main model if that model accepts the new targets, and
 * builds a new one otherwise. Restoring state records the build directory and wraps the
 * overwritten files; ReleaseBoardFiles later releases them. Board selection, board-directory
 * copying and overlay-file editing run from dialogs and tree items, and the factory maps each
 * target kind to its model class.
 */
using CppProjectEngine.Interfaces;
using GardaTec.Dialogs;
using MeldeTia.Tools;
using Dravidor.ProjectSystems.BaseTypes;
using VisualGDB;
using VisualGDB.CMakeClient;
using VisualGDB.Common_GUI.WPF;
using VisualGDB.ExternalProjectSubsystems.Embedded.NRFConnect;
using static VisualGDB.Backend.Subsystems.Build.CMake.CMakeBuildSubsystemSettings;
using BSPEngine;
using ZalmeZa.CodeModel;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

partial class NrfConnectBuildSubsystem : BoardKey, IHighLevelHeaderDiscoveryTipProvider, IBuildSettingsAccesor
{
	public NrfConnectBuildSubsystem(oy1 sp, VisualGDBProjectSettings2 so, NRFConnectSettings s) : base(sp, so, null)
	{
		o = s;
		a4 = true;
		// Installs the factory that turns build targets, k2 items and board items into the models
		// defined further down.
		o3 = new NrfConnectModelFactory();
	}
	public l35 CurrentTargetModel { get => w; private set => w = value; }
	protected override CMakeTargetItem CreateTargetModel(BuildModel b, bool d, ResolutionStatus a, kk5 c)
	{
		try
		{
			// ParseTargets only sorts the targets; b() may throw on an unusable result, which
			// sends control to the catch and the generic base model.
			var cca = ParseTargets(b);
			cca.b();
			// Only a yi3 status carries the value copied into the application group; any other
			// status sets it to null, so an older resolution is not kept.
			var dt = a as yi3;
			if (dt != null)
			{
				cca.d.a = dt.a;
			}
			else
			{
				cca.d.a = null;
			}
			// A null t_2, a model of another type or a failed rebind each produce a new main
			// model; a successful rebind keeps the same tree object.
			if (!((t_2 as NrfConnectMainModel)?.TryBindMainModel(cca) == true))
			{
				t_2 = new NrfConnectMainModel(this, cca);
			}
			CurrentTargetModel = cca;
			(t_2 as NrfConnectMainModel)?.SetDebugMode(d);
			return (NrfConnectMainModel)t_2;
		}
		catch (Exception ex)
		{
			Diagnostics.i.d(ex, "Failed to build ESP-IDF-specific CMake target model");
			return base.CreateTargetModel(b, d, a, c);
		}
	}
	/// <summary>
	/// Walks every project in the model. A project whose f matches the kernel pattern feeds group a
	/// and any other feeds group d; the first project of each kind supplies that group's e. The
	/// first non-kernel static library matching the app pattern becomes f, and the first kernel
	/// executable matching the output pattern becomes c; neither is added to a group. Other static
	/// libraries join their project's group, and every remaining target goes to e.
	/// </summary>
	static l35 ParseTargets(BuildModel a)
	{
		var cc = new l35();
		var r = SdkServices.n2.l2.v.a_2;
		foreach (var t in a.z)
		{
			bool ds = r.ZephyrKernelProject.IsMatch(t.f ?? "");
			if (ds && cc.a.e == null)
				cc.a.e = t.d;
			else if (!ds && cc.d.e == null)
				cc.d.e = t.d;
			foreach (var v in t.b)
			{
				// Every target gets a fresh xt in gck, which TryBindMainModel later reads back.
				var wv = new xt();
				v.gck = wv;
				if (cc.f == null && !ds && v.g?.type == "STATIC_LIBRARY" && r.MainAppTarget.IsMatch(v.g?.name ?? ""))
				{
					cc.f = v;
					continue;
				}
				else if (cc.c == null & ds && v.g?.type == "EXECUTABLE" && r.MainOutputTarget.IsMatch(v.g?.name ?? ""))
				{
					cc.c = v;
					continue;
				}
				else if (v.g?.type == "STATIC_LIBRARY")
				{
					// For a library declared with zephyr_library, the name zw2.g returns for b1 is
					// stored only when the target name ends in "_" plus that name. For example,
					// "gpio" is stored for the target "drivers_gpio".
					if (v.g.name != null && v.b1 != null && (v.n1?.FirstOrDefault(ad => ad.StatementName == "zephyr_library") != null))
						{
							string u = zw2.g(v.b1);
							if (v.g.name.EndsWith("_" + u))
							 wv.a = u;
						}
					if (ds)
						cc.a.d(v);
					else
						cc.d.d(v);
				}
				else
					cc.e.d(v);
			}
		}
		return cc;
	}
	public static PropertyDictionary CreateDefaultProperties()
	{
		return new PropertyDictionary() { Entries = new PropertyDictionary.KeyValue[] { new PropertyDictionary.KeyValue() { Key = "DEBUG_OPTIMIZATIONS", Value = "y" }, new PropertyDictionary.KeyValue() { Key = "THREAD_MONITOR", Value = "y" } } };
	}
	protected override TargetSubsystemBase CreateSettingsAccessor()
	{
		return new ag2(this);
	}
	protected override void RestoreProjectState(kk5 a, ql4 b)
	{
		base.RestoreProjectState(a, b);
		i = a.f;
		// Records the build directory in i for ReleaseBoardFiles, and wraps each listed
		// overwritten file, resolved under that directory.
		r = SdkServices.n2.l2.v.a_2.ExcessivelyOverwrittenFiles.Select(af => new i75.afw(Path.Combine(a.f, af))).ToArray();
	}
	protected override void ReleaseBoardFiles(jj3 a)
	{
		// Interlocked.Exchange reads the array and clears the field in one step, so each wrapped
		// file is released by at most one call.
		foreach (var file in Interlocked.Exchange(ref r, null).EnsureNotNull())
			file.c();
		base.ReleaseBoardFiles(a);
		ya2.c(i, dax);
	}
	/// <summary>
	/// A model is buildable only if it exists, j_2 accepts it, and its targets parse and pass the
	/// same b() check that CreateTargetModel uses.
	/// </summary>
	protected override bool IsModelBuildable(jj3 b, kk5 c, ij2 a)
	{
		bool d;
		if (b != null && j_2(false, a))
		{
			try
			{
				ParseTargets(b.d).b();
				d = true;
			}
			catch
			{
				d = false;
			}
		}
		else
			return false;
		return d;
	}
	public CachedProjectInfo CachedInfo { get => v; private set => v = value; }
	protected override void SaveProjectState(ResourcePathBuilder b, kk5 c, fr2 a)
	{
		base.SaveProjectState(b, c, a);
		try
		{
			// A failure here is logged only; the base save has already run.
			CachedInfo = new CachedProjectInfo() { b = c.f, a = c.e };
		}
		catch (Exception ex)
		{
			Diagnostics.i.d(ex, "failed to save cached NRFConnect project info");
		}
	}
	/// <summary>
	/// Shows the board dialog, seeded with the boards already configured, then rebuilds the
	/// configuration list. b reports whether anything was dropped or added. Cancelling the dialog
	/// or hitting an error returns null with b false.
	/// </summary>
	protected override List<VisualGDBConfiguration> SelectBoardConfigurations(gn3 a, out bool b)
	{
		try
		{
			var boardList = k.Configurations.Where(v => v.PlatformName != null).Select(cj => (cj.ProjectSettingsExtension as NRFConnectProjectSubsystemSettingsExtension)?.BoardName).WhereNotNull().ToArray();
			var nordicSDKDirectory = ya2.a(dax).b;
			if (nordicSDKDirectory == null)
				throw new Exception("Could not locate the NRFConnect SDK directory");
			var boardDirectory = (string)null;
			var overlaySettings = dax.g.m as NRFConnectProjectSubsystemSettings;
			// A configured BoardRoot, expanded and combined with dax.b1, is passed to the dialog
			// as an extra board directory.
			if (overlaySettings != null && !string.IsNullOrEmpty(overlaySettings.BoardRoot))
				boardDirectory = Path.Combine(dax.b1, dax.y3.b_2_2_2_2_2(overlaySettings.BoardRoot));
			var window = new EmbeddedPlatformsWindow(new lp3(nordicSDKDirectory, boardList, boardDirectory));
			if (SdkServices.u2(window) != true)
			{
				b = false;
				return null;
			}

			var targetSettings = new List<VisualGDBConfiguration>();
			var selection = window.CheckedPlatforms.ToHashSet(null);
			var set = new HashSet<string>();
			b = false;
			foreach (var s in k.Configurations)
			{
				if (s.PlatformName == null)
				{
					targetSettings.Add(s);
					continue;
				}

				if (s.ProjectSettingsExtension is NRFConnectProjectSubsystemSettingsExtension sk)
				{
					if (selection.Contains(sk.BoardName ?? ""))
					{
						targetSettings.Add(s);
						set.Add(sk.BoardName);
						continue;
					}
				}
				// Any configuration with a platform that is not a still-checked board, including
				// one with another extension type, is dropped and counts as a change.
				b = true;
			}
			var dd = k.Configurations.Select(tq => tq.DebugSettingsOverride).WhereNotNull().FirstOrDefault();
			// Each checked board with no existing configuration gets a new one that shares the
			// first debug override found. With {A, B} checked and only A configured, B is added.
			foreach (var ok in selection.Except(set))
			{
				targetSettings.Add(new VisualGDBConfiguration()
				{
					PlatformName = ok,
					ProjectSettingsExtension = new NRFConnectProjectSubsystemSettingsExtension() { BoardName = ok },
					DebugSettingsOverride = dd,
				});
				b = true;
			}
			return targetSettings;
		}
		catch (Exception ex)
		{
			Notifier.n1(ex);
		}
		b = false;
		return null;
	}

	public override IEnumerable<ExtraTargets> GetProjectItems()
	{
		var cce = base.GetProjectItems();
		// The overlay page is prepended only when the extension has the board type; the board item
		// is prepended after it, so it appears first.
		if ((dax?.g.m.Extension as NRFConnectProjectSubsystemSettingsExtension) is var dq && dq != null)
			cce = cce.PrependSlow(new OverlayFilesPage(this, dq));
		var dt = a_16?.a_2("BOARD_DIR");
		if (!string.IsNullOrEmpty(dt))
		{
			var kk = new BoardItem(dt, a_16?.a_2("BOARD") ?? "Board", !PathComparer2.p(dt, a_16.a_2("ZEPHYR_BASE")));
			y1(kk, true);
			cce = cce.PrependSlow(kk);
		}
		return cce;
	}

	/// <summary>
	/// Offers a tip only when a missing header's name, lowercased, is syscall_list.h; the tip
	/// object is created once and then reused.
	/// </summary>
	public IHighLevelHeaderDiscoveryTip TryGetHighLevelHeaderDiscoveryTip(MissingHeaderFile[] b, bool a) => b?.FirstOrDefault(n => zw2.g(n.Name).ToLower() == "syscall_list.h") != null ? (x ?? (x = new ProjectHost.o(this))) : null;

	public void CopyBoardDirectory(BoardItem a)
	{
		var settings = dax?.g.m as NRFConnectProjectSubsystemSettings ?? throw new Exception("Undefined project settings extension");
		// The SDK root is taken as three levels above the board directory. A board at
		// root\boards\arm\x therefore gives boards\arm\x, which is recreated under the board root,
		// or under the project directory when no root is set.
		var sdkRoot = Path.GetDirectoryName(Path.GetDirectoryName(Path.GetDirectoryName(a.p.o)));
		var relativePath = PathComparer2.q(sdkRoot, a.p.o, false);
		if (!relativePath.StartsWith("boards\\"))
			throw new Exception("The board directory (" + relativePath + " under " + sdkRoot + ") doesn't start with 'boards'");
		var targetDirectory = Path.Combine(dax.b1, dax.y3.b_2_2_2_2_2(settings.BoardRoot ?? "$(ProjectDir)"), relativePath);
		if (Directory.Exists(targetDirectory) && !Notifier.c(targetDirectory + " already exists. Overwrite it?"))
			throw new OperationCanceledException();
		Directory.CreateDirectory(targetDirectory);
		oc.x(a.p.o, targetDirectory, null);
		// Set only after the copy, so the project finds the copied board; u1 is then called.
		if (settings.BoardRoot == null)
			settings.BoardRoot = "$(ProjectDir)";
		this.u1(true);
		Notifier.y("Board directory copied to " + targetDirectory + ".\nYou can now edit its contents to apply changes specific to your board.");
	}

	static NrfConnectBuildSubsystem()
	{
		// Selects GCC with either of the two listed target prefixes for every instance.
		u = new nb(ToolchainType.GCC, "arm-none-eabi;arm-eabi", (ToolchainSubtype[])null);
	}

	public partial class OverlayFilesPage : tv2<NrfConnectBuildSubsystem>
	{
		/// <summary>
		/// Sets the file filter and dialog title used when adding overlays; f is the extension
		/// whose OverlayFiles list the page edits.
		/// </summary>
		public OverlayFilesPage(NrfConnectBuildSubsystem a, NRFConnectProjectSubsystemSettingsExtension b) : base(a)
		{
			h = new f64();
			h.b = "DTC overlay files (*.overlay)|*.overlay";
			h.a = "Add Device Tree Overlay Files";
			f = b;
		}
		public override Enum ImageIndex => CMakeImageIndex.File_Generic;
		public override string UniqueID => "nrfconnect://overlay_files";
		public override string DisplayName => "DTC Overlay Files";
		public override f64 Template => h;
		/// <summary>
		/// The new overlay is named after the project file and seeded with a sample that enables
		/// spi0.
		/// </summary>
		public override AddNewProjectItemWindow.Item[] NewItems => new AddNewProjectItemWindow.Item[] { new AddNewProjectItemWindow.Item() { Name = "Device Tree Overlay File", FileNameBase = Path.GetFileNameWithoutExtension(dam.j) + ".overlay", Type = AddNewProjectItemWindow.ItemType.GenericFile, Tag = new vo3() { a = "/* This is a sample DTC overlay file.\r\n   See https://docs.zephyrproject.org/latest/guides/dts/howtos.html#set-devicetree-overlays for more details */\r\n\r\n&spi0 {\r\n\tstatus = \"okay\";\r\n};" } } };
		/// <summary>
		/// Setting the list stores it in the extension, then calls dam.x and then dam.n3(h1.f), the
		/// same n3 call that the k1 command makes.
		/// </summary>
		protected override string[] OverlayFiles { get => f.OverlayFiles; set { f.OverlayFiles = value; dam.x(); dam.n3(h1.f, null); } }
	}
	public partial class CachedProjectInfo
	{
	}
}

class NrfConnectModelFactory : ItemFactoryBase
{
	public override ProjectItem CreateComponentModel(BoardKey b, ExtraTargets a)
	{
		var k = (NrfConnectBuildSubsystem)b;
		// Only static-library build targets get component models; other targets fall through to
		// the base factory.
		if (a is BuildTarget bn)
			if (bn.g.type == "STATIC_LIBRARY")
				return new NrfConnectComponentModel(k, bn);
		if (a is k2 jk)
			return new xr5(k, jk);
		if (a is BoardItem cg)
			return new ay1(b, this, cg);
		return base.CreateComponentModel(b, a);
	}
}
class NrfConnectComponentModel : CMakeTargetItem
{
	public NrfConnectComponentModel(NrfConnectBuildSubsystem c, BuildTarget a, bool b = false) : base(c, a, b)
	{
		if (a.g.type == "STATIC_LIBRARY")
			m_2 = CMakeImageIndex.Package;
	}
	protected override void FilterComponentItems(ref IEnumerable<ExtraTargets> a)
	{
		base.FilterComponentItems(ref a);
		// Drops BuildModel.a items and prepends GetExtraItem's result, with nulls removed by
		// WhereNotNull.
		a = a.Where(n => !(n is BuildModel.a)).PrependSlow(GetExtraItem()).WhereNotNull();
	}
	public override bool HasBacktrace => false;
	public override z15 BacktraceStatus => z15.e;
	ExtraTargets GetExtraItem() => null;
	protected partial class ComponentPropertyProvider : CMakeTargetItem.TargetPropertyProvider
	{
		NrfConnectBuildSubsystem Subsystem => (NrfConnectBuildSubsystem)c.dap;
		public ComponentPropertyProvider(NrfConnectComponentModel a) : base(a) => c = a;
	}
	/// <summary>
	/// After the base binding succeeds, copies into h the name stored during ParseTargets; h is
	/// left unchanged when none was stored.
	/// </summary>
	public override bool TryBindMainModel(object a)
	{
		if (!base.TryBindMainModel(a))
			return false;
		var f = (a as BuildTarget)?.gck as xt;
		if (f != null)
			if (f.a != null)
				this.h = f.a;
		return true;
	}
}
partial class NrfConnectMainModel : NrfConnectComponentModel, mb
{
	/// <summary>
	/// Needs both the main executable c and the app library f; a missing one throws, and
	/// CreateTargetModel catches that and falls back to the base model.
	/// </summary>
	public NrfConnectMainModel(NrfConnectBuildSubsystem b, l35 a) : base(b, a.c ?? throw new Exception("Missing main ELF target"), false)
	{
		this.g = new NrfConnectComponentModel(b, a.f ?? throw new Exception("Missing app component"), false);
		((IndexedItems<BoardKey, CMakeImageIndex, BuildTarget>)this).d1 = true;
		this.c = a;
		m_2 = CMakeImageIndex.Nordic;
		TryBindMainModel(a);
	}
	public override b74 TargetInfo => new b74(dap.j);
	protected override void AddDebugSettings(List<ez3> a)
	{
		base.AddDebugSettings(a);
		// Removes the base per-target debug entries, stepping s back after each removal so no
		// entry is skipped, then puts the subsystem's s1 entries first.
		for (int s = 0; s < a.Count; s++)
		{
			if (a[s].b is CMakeTargetItem.TargetDebugSettingsObject)
				a.RemoveAt(s--);
		}
		a.InsertRange(0, dap.s1());
	}
	public override bool TryBindMainModel(object a)
	{
		var c = a as l35;
		if (c == null)
			return false;
		// c is stored before validation, so even a failed bind updates the groups that
		// FilterComponentItems reads.
		this.c = c;
		if (c.c == null || c.f == null)
			return false;
		if (!g.TryBindMainModel(c.f) || !base.TryBindMainModel(c.c))
			return false;
		// Replaces the h value that the base binding may have set.
		h = zw2.f(dap.j);
		return true;
	}
	protected override void FilterComponentItems(ref IEnumerable<ExtraTargets> a)
	{
		base.FilterComponentItems(ref a);
		// Discards the base list. The tree order is the kernel group, the app group, the app
		// library's children, the remaining targets, then the subsystem's project items.
		a = new ExtraTargets[] { c.a, c.d }.Concat(g.d1(false)).Concat(new[] { c.e }).Concat(dap.GetProjectItems());
	}
	public bool IsDebugEnabled { get => b; private set => b = value; }
	public void SetDebugMode(bool a)
	{
		this.IsDebugEnabled = a;
		// The icon shows the debug or release mode passed in by CreateTargetModel.
		m_2 = a ? CMakeImageIndex.NordicDebug : CMakeImageIndex.NordicRelease;
	}
	protected override CMakeTargetItem.TargetPropertyProvider CreateDebugHandler()
	{
		return new MainDebugActionHandler(this);
	}
	protected partial class MainDebugActionHandler : NrfConnectComponentModel.ComponentPropertyProvider
	{
		public MainDebugActionHandler(NrfConnectMainModel a) : base(a) => this.a = a;
		/// <summary>
		/// States depend on das.b_4.c: q1 is enabled only at fr2.c, h2 only at fr2.b, and k1, d2
		/// and p2 whenever it is not fr2.c. i and c2 are always enabled, and other commands go to
		/// base.
		/// </summary>
		public override bool? QueryEnabledState(object a)
		{
			if (a is ak4 nh)
			{
				switch (nh)
				{
					case ak4.q1:
						return das.b_4.c == fr2.c;
					case ak4.i:
						return true;
					case ak4.c2:
						return true;
					case ak4.h2:
						return das.b_4.c == fr2.b;
					case ak4.k1:
					case ak4.d2:
					case ak4.p2:
						return !(das.b_4.c == fr2.c);
				}
			}
			return base.QueryEnabledState(a);
		}
		public override void ExecuteCommand(cm2 b, object a)
		{
			if (a is ak4 nh)
			{
				switch (nh)
				{
					case ak4.q1:
						das.d_8_2_2_2_2();
						return;
					case ak4.k1:
						das.n3(BoardKey.h1.f, null);
						return;
					case ak4.h2:
						das.n3(BoardKey.h1.e, null);
						return;
					case ak4.i:
						SdkServices.o1.d_2?.m2_2(a43.c, true)?.Dispose();
						return;
					case ak4.t:
						// Acts on the application library model's target rather than the
						// executable.
						das.a.s(this.a.g.Target);
						return;
					case ak4.d2:
					case ak4.p2:
						// d2 and p2 share one call, and the flag tells them apart.
						das.m1(nh == ak4.p2, null);
						return;
					case ak4.c2:
						das.m6();
						return;
				}
			}
			else if (a is zw5)
			{
				return;
			}
			base.ExecuteCommand(b, a);
		}
	}
}
