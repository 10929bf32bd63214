/*
 * Command-line tool that configures and builds ESP-IDF sample projects for one toolchain and
 * stores a code-model snapshot for each. Main finds the managed toolchain whose location matches
 * args[1], obtains sample entries and the IDF checkout from mr.k, and by default builds each entry
 * for esp32; with "/testalltargets" it builds only blink samples, but for every MCU listed in the
 * toolchain's BSP. For each entry and target it copies the sample under args[2], writes CMake
 * file-API queries, runs the configure command from args[3] in an environment prepared by
 * GetStartInfoForBuildEnvironment, and on success runs ninja and converts the CMake reply into
 * ProjectSnapshot.xml.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using BSPEngine;
using CppEngine;
using MeldeTia.Settings;
using Dravidor.ProjectSystems.CMake.Session;
using ZalmeZa.Commands;
using VisualGDB.Backend.NewToolchainEngine;
using VisualGDB.ExternalProjectSubsystems.Embedded.ESPIDF;
using VisualGDB.WPF.Embedded;

internal class EspIdfCheckoutBuilder
{
    public static int Main(string[] args)
    {
        string toolchainDir = args[1];
        // Locations are compared case-insensitively, so a differently cased path still matches; no
        // match aborts with an exception before any work is done.
        ManagedToolchain managedToolchain = (from toolchain in AppHost.FrameworkCatalog.Toolchains.m
                      where StringComparer.OrdinalIgnoreCase.Compare(toolchain.Location, toolchainDir) == 0
                      select toolchain).FirstOrDefault<ManagedToolchain>() ?? throw new Exception("No toolchain for " + toolchainDir);
        string[] targets = new string[]
        {
            "esp32"
        };
        IDFCheckoutDatabase.IDFCheckout idfCheckout;
        SourceEntry[] entries = mr.k(managedToolchain, out idfCheckout);
        // The switch can sit at any argument position, since it is searched with Contains.
        bool testAllTargets = args.Contains("/testalltargets");
        if (testAllTargets)
        {
            // Entry names use backslashes, so this keeps only samples whose last path component is
            // "blink".
            entries = (from entry in entries
            	     where entry.Name.EndsWith("\\blink")
            	     select entry).ToArray<SourceEntry>();
            // Targets become the lower-cased MCU IDs from esp32-bsp\BSP.xml, for example an ID of
            // "ESP32S2" gives "esp32s2" for IDF_TARGET.
            targets = (from mcu in XmlTools.LoadObject<BoardSupportPackage>(Path.Combine(toolchainDir, "esp32-bsp\\BSP.xml"), new Type[0]).SupportedMCUs
                       select mcu.ID.ToLower()).ToArray<string>();
        }
        ClangEngineTuningInfo tuningInfo = ClangEngineTuningInfo.Load(null);
        CppProjectEngine.Settings.CFLAGSFilters flagFilter = new CppProjectEngine.Settings.CFLAGSFilters(tuningInfo.RelevantCFLAGS, tuningInfo.RelevantCFLAGSWithArg, tuningInfo.RelevantCFLAGPrefixes, tuningInfo.LanguageStandardSubstitutions, tuningInfo);
        int counter = 0;
        foreach (SourceEntry entry in entries)
        {
            foreach (string target in targets)
            {
                // The counter advances once per entry and target pair and is printed before it is
                // incremented, so the first line shows 0.
                Console.WriteLine(string.Format("{0} ({1}/{2})", entry.Name, counter++, entries.Length));
                string projectDir;
                if (testAllTargets)
                {
                    // Outputs are separated per target so the same sample built for several
                    // targets does not overwrite itself.
                    projectDir = Path.Combine(args[2], target + "\\" + entry.Name);
                }
                else
                {
                    projectDir = Path.Combine(args[2], entry.Name);
                }
                Directory.CreateDirectory(projectDir);
                Cleaner.CopyDirectoryTree(entry.Path, projectDir, null);
                string queryDir = Path.Combine(projectDir, "build\\.cmake\\api\\v1\\query");
                Directory.CreateDirectory(queryDir);
                // Empty files in the CMake file-API query directory ask CMake to write cache,
                // cmakeFiles and codemodel replies during configure; they must exist before
                // configure runs.
                File.WriteAllText(Path.Combine(queryDir, "cache-v2"), "");
                File.WriteAllText(Path.Combine(queryDir, "cmakeFiles-v1"), "");
                File.WriteAllText(Path.Combine(queryDir, "codemodel-v2"), "");
                ProcessStartInfo startInfoForBuildEnvironment = GetStartInfoForBuildEnvironment(args, managedToolchain, idfCheckout, projectDir);
                // Overrides the esp32 default set in GetStartInfoForBuildEnvironment with the
                // target of this iteration.
                startInfoForBuildEnvironment.EnvironmentVariables["IDF_TARGET"] = target;
                Process process = Process.Start(startInfoForBuildEnvironment);
                process.WaitForExit();
                int configureExitCode = process.ExitCode;
                process.Dispose();
                if (configureExitCode == 0)
                {
                    // The same environment is reused for ninja, only the working directory,
                    // program and arguments change.
                    startInfoForBuildEnvironment.WorkingDirectory = Path.Combine(projectDir, "build");
                    startInfoForBuildEnvironment.FileName = "ninja.exe";
                    startInfoForBuildEnvironment.Arguments = "";
                    Process process2 = Process.Start(startInfoForBuildEnvironment);
                    process2.WaitForExit();
                    if (process2.ExitCode != 0)
                    {
                        // A failed build leaves a marker file but does not skip the snapshot,
                        // since the reply came from the configure step.
                        File.WriteAllText(Path.Combine(projectDir, "build.failed"), "build failed");
                    }
                    process2.Dispose();
                    string path = Path.Combine(Path.GetDirectoryName(queryDir), "reply");
                    // CMake names reply indexes by time, so the descending sort puts the newest
                    // index first; an empty reply directory makes indexFiles[0] throw.
                    string[] indexFiles = (from file in Directory.GetFiles(path)
                                           where Path.GetFileName(file).StartsWith("index-", StringComparison.InvariantCultureIgnoreCase)
                                           orderby file descending
                                           select file).ToArray<string>();
                    CMakeFileAPIModel.Index index;
                    XmlTools.SaveObject(ProjectSnapshotBuilder.CreateProjectSnapshot(
                        from pair in CodeModelBuilder.e(CMakeReplyLoader.b1(path, indexFiles[0], out index).ToExtendedCodeModel(default(rj2)), flagFilter)
                        select new KeyValuePair<string, CodeModelEntry>(pair.Key, (CodeModelEntry)pair.Value),
                        flags => CompilerSpecsProvider.ExpandFlagSet(toolchainDir, string.Join(" ", flags)).Split(new char[] { ';' })),
                        Path.Combine(projectDir, "ProjectSnapshot.xml"), new Type[0]);
                }
            }
        }
        return 0;
    }

    private static ProcessStartInfo GetStartInfoForBuildEnvironment(string[] args, ManagedToolchain toolchain, IDFCheckoutDatabase.IDFCheckout checkout, string workingDirectory)
    {
        // Runs args[3] through cmd with stdout and stderr redirected to config.log, which lands in
        // the working directory; UseShellExecute must be false for the environment edits below to
        // apply.
        ProcessStartInfo startInfo = new ProcessStartInfo("cmd", "/c " + args[3] + " > config.log 2>&1")
        {
            WorkingDirectory = workingDirectory,
            UseShellExecute = false
        };
        // Toolchain-defined variables go in first so the IDF-specific values set below take
        // precedence over any of the same name.
        foreach (ModifiedEnvirionment.Record record in toolchain.Evaluate(null, default(EvaluationContext2)).f().Records)
        {
            startInfo.EnvironmentVariables[record.VariableName] = record.Value;
        }
        string gitDir = Path.GetDirectoryName(GitPathLocator.c(GitPathLocator.a.b));
        PythonClientSubsystem.IdfCheckoutSource checkoutSource = new PythonClientSubsystem.IdfCheckoutSource(checkout);
        PythonEnvironment python = PythonLocator.Instance.EnsurePython(checkoutSource);
        EspressifToolchainInfo idfInfo = EspressifToolchainInfo.FromToolchain(toolchain);
        string idfPath = Path.Combine(toolchain.Location, checkout.Subdirectory);
        PythonEnvironment pythonEnvironment = VisualGDB.WPF.Embedded.IDFCheckoutManager.ProvideVirtualPythonEnvironment(idfInfo, idfPath, YesNoAsk.Ask, checkoutSource, false);
        startInfo.EnvironmentVariables["IDF_GIT_DIR"] = gitDir;
        startInfo.EnvironmentVariables["IDF_PYTHON_DIR"] = python.RootPath;
        // IDF_PATH is given with forward slashes, for example "C:\tc\esp-idf" becomes
        // "C:/tc/esp-idf".
        startInfo.EnvironmentVariables["IDF_PATH"] = idfPath.Replace('\\', '/');
        // Defaults to esp32; the caller sets the target actually being built.
        startInfo.EnvironmentVariables["IDF_TARGET"] = "esp32";
        string scriptsPath = "";
        if (pythonEnvironment != null)
        {
            startInfo.EnvironmentVariables["IDF_PYTHON_ENV_PATH"] = pythonEnvironment.RootPath;
            // Scripts of the virtual environment are added to PATH only when one was provided.
            scriptsPath = ";" + pythonEnvironment.RootPath + "\\Scripts";
        }
        // The resulting order is git directory, virtual-environment Scripts if any, Python root,
        // then the previous PATH, so these tools are found before any other copies.
        startInfo.EnvironmentVariables["PATH"] = gitDir + scriptsPath + ";" + python.RootPath + ";" + startInfo.EnvironmentVariables["PATH"];
        return startInfo;
    }
}
