internal partial class EspIdfAndZephyrFolder : vc4
{
    protected override s74 CreateNrfConnectSettings()
    {
        // The settings point at the "nrfconnect" subfolder of b.s5.b.d, and the base settings
        // object is passed in as the last argument.
        return new s74(System.IO.Path.Combine(b.s5.b.d, "nrfconnect"), ik1.a, base.CreateNrfConnectSettings());
    }

    public override void ResolveMainComponent(ref wt.BuildTarget containingImportFolder, vc4.k1 member)
    {
        // This is a reference comparison, so only the exact object n.d is swapped for n.e. If n is
        // null and the folder passed in is also null, the two sides match and the swap throws,
        // because n?.e is null too.
        if ((object)containingImportFolder == (object)this.b.n?.d)
        {
            containingImportFolder = this.b.n?.e ?? throw new System.Exception("Failed to locate main ESP-IDF component");
        }
    }

    public void AddZephyrLibrary()
    {
        // The method throws before any dialog is shown when k or its a is null.
        string sourceFolder = this.b.k?.a ?? throw new System.Exception("Unknown main source directory");
        r8 buildInfo = new r8(sourceFolder, px4.c);
        GardaTec.Dialogs.AddNewProjectItemWindow.Item[] items = new GardaTec.Dialogs.AddNewProjectItemWindow.Item[] { new GardaTec.Dialogs.AddNewProjectItemWindow.Item() { Name = "Zephyr Library", Type = GardaTec.Dialogs.AddNewProjectItemWindow.ItemType.StaticLibrary, FileNameBase = "Library" } };
        GardaTec.Dialogs.AddNewProjectItemWindow.RunResult result = GardaTec.Dialogs.AddNewProjectItemWindow.Run(ShellHost.b3, items, buildInfo.g, new ms3<aj3>(b), null);
        // A cancelled dialog returns a null Item, and nothing is recorded or generated.
        if (result.Item == null)
            return;

        // Names collected in e make HasAddedLibraries true, are cleared by ResetAddedLibraries and
        // are emitted by OutputAddedSources.
        this.e.Add(result.FinalName);
        // The CMake text uses the $$TARGETNAME$$ and $$TARGETSOURCES$$ placeholders, and one
        // starter file "$$TARGETNAME$$.cpp" is supplied; the flags l.a and l.d are combined.
        this.d3(this.b.n1(System.IO.Path.Combine(result.Location, result.FinalName)), result.FinalName, "zephyr_library($$TARGETNAME$$)" + System.Environment.NewLine + "zephyr_library_sources($$TARGETNAME$$ $$TARGETSOURCES$$)" + System.Environment.NewLine + "zephyr_link_libraries(${ZEPHYR_CURRENT_LIBRARY})", new vc4.y1[] { new vc4.y1() { a = "$$TARGETNAME$$.cpp", b = "//TODO: add your library code here" } }, null, vc4.l.a | vc4.l.d);
    }

    protected override bool HasAddedLibraries
    {
        get
        {
            return base.HasAddedLibraries || this.e.Count > 0;
        }
    }

    protected override void ResetAddedLibraries()
    {
        base.ResetAddedLibraries();
        this.e.Clear();
    }

    public override vc4.akp OutputAddedSources(wt project, out x82 settings)
    {
        vc4.akp result = base.OutputAddedSources(project, out settings);
        // The settings produced by the base call are replaced with a p14 holding an array snapshot
        // of e, while the base result is still returned.
        settings = new p14() { a = System.Linq.Enumerable.ToArray<string>(this.e) };
        return result;
    }

    protected override System.Collections.Generic.HashSet<string> GetTargetTypes(wt.BuildTarget folder)
    {
        System.Collections.Generic.HashSet<string> results = base.GetTargetTypes(folder);
        // Only a folder whose a1.name is "app" swaps STATIC_LIBRARY for EXECUTABLE; a null folder
        // or a null a1 leaves the base set unchanged.
        if (folder?.a1?.name == "app")
        {
            results.Add("EXECUTABLE");
            results.Remove("STATIC_LIBRARY");
        }

        return results;
    }
}
