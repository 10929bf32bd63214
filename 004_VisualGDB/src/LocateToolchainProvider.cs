/*
 * Lets the user pick a vendor compiler binary and imports its installation as a toolchain. Known
 * Win32 toolchain definitions are indexed by the file name of their validity test file, and the
 * picked file's name selects a prototype. The installation root is found from that file, a clone
 * of the prototype is tested to record a version, and the result is saved and linked under local
 * app data before its key is returned.
 */
using BSPEngine;
using MeldeTia.Tools;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using VisualGDB.Backend.NewToolchainEngine;
using Dravidor.GUI.Portable.Services;

public class LocateToolchainProvider : BasicToolchainProviderBase
{
    public LocateToolchainProvider() : base(ToolchainProviderIcon.OpenFile, "Locate an IAR/Keil/CXSTM8 compiler installation...")
    {
    }

    public override ToolchainKey Run()
    {
        Dictionary<string, Toolchain> validationMap = new Dictionary<string, Toolchain>(StringComparer.InvariantCultureIgnoreCase);
        foreach (var tc in KnownDataFiles.KnownToolchainsWin32.Load().OfType<Toolchain>())
        {
            // Only definitions with a non-default subtype and a validity test file can be
            // recognised. Names compare case-insensitively, and a later definition with the same
            // file name replaces an earlier one.
            if (tc.Subtype == default(ToolchainSubtype) || tc.ValidityTestFile == null)
                continue;

            validationMap[Path.GetFileName(tc.ValidityTestFile)] = tc;
        }

        string fileName = AppHost.GUIService.CommonDialogs.ShowFileDialog(new Dravidor.GUI.Portable.Services.FileBrowseRequest(Dravidor.GUI.Portable.Services.FileDialogType.Open,
            "Locate an IAR/Keil/CXSTM8 toolchain",
            "Keil/IAR/CXSTM8 binaries|" + string.Join(";", validationMap.Keys.ToArray())));
        // A null result means the dialog was dismissed, so it is reported as cancellation.
        if (fileName == null)
            throw new OperationCanceledException();

        var prototype = validationMap.GetOrDefault(Path.GetFileName(fileName)) ?? throw new Exception("Could not determine the toolchain type for " + Path.GetFileName(fileName));

        var dir = Path.GetDirectoryName(fileName);
        // Each separator in the relative validity test path is one directory level. For example,
        // bin/x.exe has one separator, so the folder holding the picked file is stepped up once to
        // reach the installation root.
        for (int level = 0; level < prototype.ValidityTestFile.Count(c => c == '\\' || c == '/'); level++)
            dir = Path.GetDirectoryName(dir);

        var toolchain = prototype.ShallowClone();
        var fake = new ManagedToolchain(new LoadedToolchain(new ToolchainSource.Imported(dir), toolchain, false)).Evaluate(null, default(EvaluationContext2));

        var t = BspContext.RunToolchainTest(new ConfigureOptions(null, null, new BuildLogSink(), fake, null, null, null, null, null, false), null, null);
        toolchain.GCCVersion = t?.GccResult?.Version ?? "unknown";

        bool useAppData = false;
        try
        {
            string dest = Path.Combine(dir, "toolchain.xml");
            XmlTools.SaveObject(toolchain, dest);
        }
        catch (Exception ex)
        {
            if (ex is IOException || ex is UnauthorizedAccessException)
                useAppData = true;
        }

        var imported = new ManagedToolchain(new LoadedToolchain(new ToolchainSource.Imported(dir), toolchain, false));
        imported.CreateLinkUnderLocalAppData(useAppData);
        return imported.Key;
    }
}
