/*
 * Checks whether a configured toolchain can be used and reports each stage through an itemized
 * progress reporter. DetectToolchain sends the Keil3, ARMClang, IAR and CXSTM8 subtypes to their
 * own probes. Those probes run the compiler and the linker, match the output against a version
 * pattern, and never build anything. Every other subtype goes through the inherited TestToolchain
 * and then RunTrivialProgramTest. That test imports raw specs, compiles a one-function C program
 * and, unless skipLinking is set, links it. All stages share ToolFlags, which come from the base
 * constructor and may then get Keil CPU flags or merged sysroot flags.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

using ZalmeZa.Commands;
using MeldeTia.Tools;
using VisualGDB.Backend;
using VisualGDB.Backend.NewToolchainEngine;
using BSPEngine;
using Dravidor.GUI.Portable.Legacy;

public class ConfigurationResult : CompilerSpecsProvider, System.IDisposable
{
    /// <summary>
    /// reportSpecErrors is true only when flags were passed in. Keil CPU flags are applied only
    /// when the MCU has a Keil extension and the base class exposes non-null ToolFlags.
    /// </summary>
    public ConfigurationResult(ToolchainInfo toolchain, BSPEngine.ToolFlags toolFlags, string[] additionalLinkerInputs, string workingDirectory, BuildEnvironment environment, BSPEngine.LoadedBSP.ConfiguredMCU mcu, bool skipLinking) : base(CommandRunner2.CreateLocal(), environment, toolchain, toolFlags, false)
    {
        this.additionalLinkerInputs = additionalLinkerInputs;
        this.workingDirectory = workingDirectory;
        this.skipLinking = skipLinking;
        this.mcu = mcu;
        this.reportSpecErrors = toolFlags != null;

        if (mcu?.ExpandedMCU?.KeilExtension != null && this.ToolFlags != null)
            BspContext.ApplyKeilCpuFlags(this.ToolFlags, mcu.ExpandedMCU, mcu.ExpandedMCU.KeilExtension, toolchain.Subtype);
    }

    public static string[] CombinedSpecs
    {
        get
        {
            // Builds a new array on each call, with the base step labels first and then
            // ProgressMessages. For example, two base labels give five entries, and the three
            // messages sit at indices 2 to 4.
            string[] ak = new string[CompilerSpecsProvider.ProgressStepLabels.Length + ProgressMessages.Length];
            Array.Copy(CompilerSpecsProvider.ProgressStepLabels, ak, CompilerSpecsProvider.ProgressStepLabels.Length);
            Array.Copy(ProgressMessages, 0, ak, CompilerSpecsProvider.ProgressStepLabels.Length, ProgressMessages.Length);
            return ak;
        }
    }

    public class ProbeState : CompilerSpecsProvider.ToolchainTestResult
    {
    }
    /// <summary>
    /// One label for each step that RunTrivialProgramTest reports, in its order: specs, compile,
    /// link.
    /// </summary>
    public static string[] ProgressMessages = new string[] { "Importing specs...", "Compiling test program...", "Linking test program..." };

    /// <summary>
    /// A failure to obtain specs is thrown as an exception. Compile and link failures are not
    /// thrown: they come back through error with a false task completion. The method only writes
    /// Error, so RawSpecs and the availability flags must already be set on state.
    /// </summary>
    public void RunTrivialProgramTest(ProbeState state, IItemizedProgressReporter reporter, out Exception error)
    {
        Exception specsError = null;
        try
        {
            // Makes up to three attempts and stops at the first non-null result. An exception
            // leaves the loop at once and goes to the catch block.
            for (int attempt = 0; (attempt < 3) && (state.RawSpecs == null); attempt++)
                state.RawSpecs = this.GetRawGccSpecs("c++");
        }
        catch (Exception ex)
        {
            // Only a BuildCommandException is kept for rethrowing; any other exception leads to
            // the generic message if the specs are still null. The null check below decides
            // whether RetryWithoutUnsupportedStd was enough.
            specsError = ex as BuildCommandException;
            this.RetryWithoutUnsupportedStd(state, ex);
        }
        // The specs step is marked successful before the null check, so the throw below comes
        // after a step that already reads as done.
        reporter.ReportTaskCompletion(true);

        if (state.RawSpecs == null)
            throw specsError ?? new Exception("Failed to parse compiler specs");

        // Every key of IncludedHeaders is added to the parsed specs as a forced include.
        state.RawSpecs.ForcedIncludeFiles.AddRange(IncludedHeaders.Keys);
        error = null;

        // The MCU can rename the entry point. For example, MainFunctionName "app_main" gives "int
        // app_main() {return 0;}".
        string mainFunction = "main";
        if (!string.IsNullOrEmpty(this.mcu?.ExpandedMCU?.MainFunctionName))
            mainFunction = this.mcu.ExpandedMCU.MainFunctionName;

        string programText = "int " + mainFunction + "() {return 0;}";
        // Extra MCU lines are joined with newlines and placed before the function.
        if (this.mcu?.ExpandedMCU?.AdditionalTestProgramLines?.IsNullOrEmpty() == false)
            programText = string.Join("\n", this.mcu.ExpandedMCU.AdditionalTestProgramLines) + "\n" + programText;

        using (CommandRunner2 runner = CommandRunner2.CreateLocal())
        {
            // Empty object and binary files are uploaded as well, so that runner paths exist for
            // the -o arguments below.
            string sourceFile = runner.UploadTextFile("VisualGDB_TrivialCProgram.c", programText, false);
            string objectFile = runner.UploadTextFile("VisualGDB_TrivialProgram.o", "", false);
            string binaryFile = runner.UploadTextFile("VisualGDB_TrivialProgram.bin", "", false);
            string cflags = this.ToolFlags.GetEffectiveCFLAGS(false);

            string compileArgs = string.Format("-c \"{0}\" -o \"{1}\" {2}", sourceFile, objectFile, cflags);
            string compilerPath = Toolchain.GetToolPath(KnownToolchainTool.GCC, true);

            reporter.AppendLogLine(compilerPath + " " + compileArgs);
            ProgressBridge bridge = new ProgressBridge(reporter);

            // Only exitCode decides success. On a non-zero code the method returns before the link
            // step is reported at all.
            error = this.RunGccCommand(runner, compileArgs, this.workingDirectory, out string[] outputLines, out int exitCode, bridge, 10000, null);
            if (exitCode != 0)
            {
                reporter.ReportTaskCompletion(false);
                return;
            }

            reporter.ReportTaskCompletion(true);

            if (this.skipLinking == false)
            {
                // StartGroup and EndGroup are used only when ToolFlags is a
                // ToolFlagsExtendedLinkerGroups. Otherwise they are null, and string.Format writes
                // null as an empty string.
                string linkArgs = string.Format("{0} \"{1}\" -o \"{2}\" {3} {4}", (this.ToolFlags as ToolFlagsExtendedLinkerGroups)?.StartGroup, objectFile, binaryFile, this.ToolFlags.EffectiveLDFLAGS, (this.ToolFlags as ToolFlagsExtendedLinkerGroups)?.EndGroup);
                // Each listed symbol is defined as zero. For example, "_estack" becomes
                // "-Wl,--defsym,_estack=0".
                if (this.mcu?.ExpandedMCU?.SymbolsRequiredByLinkerScript != null)
                    linkArgs = linkArgs + " " + string.Join(" ", this.mcu.ExpandedMCU.SymbolsRequiredByLinkerScript.Select(s => "-Wl,--defsym," + s + "=0").ToArray());

                string linkerPath = Toolchain.GetToolPath(KnownToolchainTool.EffectiveLD, true);
                reporter.AppendLogLine(linkerPath + " " + linkArgs);
                error = this.RunGccCommand(runner, linkArgs, this.workingDirectory, out outputLines, out exitCode, bridge, 10000, linkerPath);

                // Retries only when the first link failed and extra inputs exist. The retry
                // appends each input in quotes and then the C flags, passes 60000 instead of
                // 10000, and overwrites error and exitCode.
                if (exitCode != 0 && this.additionalLinkerInputs != null && this.additionalLinkerInputs.Length > 0)
                {
                    foreach (string input in this.additionalLinkerInputs)
                        linkArgs += string.Format(" \"{0}\"", input);
                    linkArgs += " " + cflags;

                    reporter.AppendLogLine(linkerPath + " " + linkArgs);
                    error = this.RunGccCommand(runner, linkArgs, this.workingDirectory, out outputLines, out exitCode, bridge, 60000, linkerPath);
                }

                if (exitCode != 0)
                {
                    reporter.ReportTaskCompletion(false);
                    return;
                }
                reporter.ReportTaskCompletion(true);
            }
            else
                reporter.SkipCurrentTask();
        }
    }

    /// <summary>
    /// Probes the compiler and then the linker, both with the MDK-ARM version pattern: the compiler
    /// uses its primary index and the linker uses index 2. Only the compiler result is kept, with
    /// its target fixed to arm-none-eabi. No specs are collected.
    /// </summary>
    ProbeState DetectKeilToolchain(IItemizedProgressReporter reporter)
    {
        ModifiedEnvirionment environment = this.Toolchain.GetEnvironment();
        var bridge = new ProgressBridge(reporter);
        var compilerResult = ToolVersionProbe.RunAndMatchVersion(Executor, Toolchain.GetToolPath(KnownToolchainTool.GCC, true), environment, null, RegularExpressionCollection.Instance.BuildMessages.Keil.MDKARMProductVersion, RegularExpressionCollection.Instance.BuildMessages.Keil.MDKARMProductVersion.PrimaryIndex, new OutputLineHandler(bridge.Log), true, "", false, RegularExpressionCollection.Instance.BuildMessages.Keil.MDKARMFallbackProductID);
        if (compilerResult == null)
            throw new Exception("Failed to query ARMCC version");
        reporter.ReportTaskCompletion(true);
        compilerResult.Target = "arm-none-eabi";

        if (ToolVersionProbe.RunAndMatchVersion(Executor, Toolchain.GetToolPath(KnownToolchainTool.EffectiveLD, true), environment, null, RegularExpressionCollection.Instance.BuildMessages.Keil.MDKARMProductVersion, 2, new OutputLineHandler(bridge.Log), true, "", false, RegularExpressionCollection.Instance.BuildMessages.Keil.MDKARMFallbackProductID) == null)
            throw new Exception("Failed to query LD version");
        reporter.ReportTaskCompletion(true);

        return new ProbeState() { GccResult = compilerResult };
    }

    /// <summary>
    /// The compiler and the linker are matched with the same IAR pattern, and both results get the
    /// toolchain's GNU target id. The linker result is only checked for null.
    /// </summary>
    ProbeState DetectIarToolchain(IItemizedProgressReporter reporter)
    {
        ModifiedEnvirionment environment = this.Toolchain.GetEnvironment();
        var bridge = new ProgressBridge(reporter);
        var versionRegex = RegularExpressionCollection.Instance.BuildMessages.IAR.IARToolProductVersion;

        var compilerResult = ToolVersionProbe.RunAndMatchVersion(Executor, Toolchain.GetToolPath(KnownToolchainTool.GCC, true), environment, null, versionRegex, versionRegex.PrimaryIndex, new OutputLineHandler(bridge.Log), true, "", false, null);
        if (compilerResult == null)
            throw new Exception("Failed to query IAR compiler version");
        reporter.ReportTaskCompletion(true);
        compilerResult.Target = this.Toolchain.GnuTargetId;

        var linkerResult = ToolVersionProbe.RunAndMatchVersion(Executor, Toolchain.GetToolPath(KnownToolchainTool.EffectiveLD, true), environment, null, versionRegex, versionRegex.PrimaryIndex, new OutputLineHandler(bridge.Log), true, "", false, null);
        if (linkerResult == null)
            throw new Exception("Failed to query IAR linker version");
        linkerResult.Target = this.Toolchain.GnuTargetId;

        reporter.ReportTaskCompletion(true);

        return new ProbeState() { GccResult = compilerResult };
    }

    /// <summary>
    /// Same shape as the IAR probe. It passes "-vers" and true where the other probes pass an empty
    /// string and false.
    /// </summary>
    ProbeState DetectCosmicToolchain(IItemizedProgressReporter reporter)
    {
        ModifiedEnvirionment environment = this.Toolchain.GetEnvironment();
        var bridge = new ProgressBridge(reporter);
        var versionRegex = RegularExpressionCollection.Instance.BuildMessages.CXSTM8.CosmicToolVersion;

        var compilerResult = ToolVersionProbe.RunAndMatchVersion(Executor, Toolchain.GetToolPath(KnownToolchainTool.GCC, true), environment, null, versionRegex, versionRegex.PrimaryIndex, new OutputLineHandler(bridge.Log), true, "-vers", true, null);
        if (compilerResult == null)
            throw new Exception("Failed to query CXSTM8 compiler version");
        reporter.ReportTaskCompletion(true);
        compilerResult.Target = this.Toolchain.GnuTargetId;

        var linkerResult = ToolVersionProbe.RunAndMatchVersion(Executor, Toolchain.GetToolPath(KnownToolchainTool.EffectiveLD, true), environment, null, versionRegex, versionRegex.PrimaryIndex, new OutputLineHandler(bridge.Log), true, "-vers", true, null);
        if (linkerResult == null)
            throw new Exception("Failed to query CXSTM8 linker version");
        linkerResult.Target = this.Toolchain.GnuTargetId;

        reporter.ReportTaskCompletion(true);

        return new ProbeState() { GccResult = compilerResult };
    }

    /// <summary>
    /// The compiler is queried with "--version --target=arm-none-eabi" against the ARMClang
    /// pattern. The linker is checked with the Keil MDK-ARM pattern. Unlike the other probes, this
    /// one then tries to collect specs.
    /// </summary>
    ProbeState DetectArmClangToolchain(IItemizedProgressReporter reporter)
    {
        ModifiedEnvirionment environment = this.Toolchain.GetEnvironment();
        var bridge = new ProgressBridge(reporter);
        var compilerResult = ToolVersionProbe.RunAndMatchVersion(Executor, Toolchain.GetToolPath(KnownToolchainTool.GCC, true), environment, null, RegularExpressionCollection.Instance.BuildMessages.Keil.ARMClangProductVersion, 2, new OutputLineHandler(bridge.Log), true, "--version --target=arm-none-eabi", false, null);

        if (compilerResult == null)
            throw new Exception("Failed to query ARMCC version");
        reporter.ReportTaskCompletion(true);
        compilerResult.Target = "arm-none-eabi";

        if (ToolVersionProbe.RunAndMatchVersion(Executor, Toolchain.GetToolPath(KnownToolchainTool.EffectiveLD, true), environment, null, RegularExpressionCollection.Instance.BuildMessages.Keil.MDKARMProductVersion, RegularExpressionCollection.Instance.BuildMessages.Keil.MDKARMProductVersion.PrimaryIndex, new OutputLineHandler(bridge.Log), true, "", false, RegularExpressionCollection.Instance.BuildMessages.Keil.MDKARMFallbackProductID) == null)
            throw new Exception("Failed to query LD version");
        reporter.ReportTaskCompletion(true);
        var result = new ProbeState { GccResult = compilerResult };

        try
        {
            // ToolFlags is replaced by the merge with the sysroot compilation flags, and the
            // merged set stays on this object after the probe returns.
            this.ToolFlags = this.ToolFlags.Merge(this.Toolchain.SysrootConfig.CompilationFlags);

            for (int attempt = 0; (attempt < 3) && (result.RawSpecs == null); attempt++)
                result.RawSpecs = this.GetRawGccSpecs("c++");
        }
        catch (Exception ex)
        {
            // A specs failure never aborts the probe. It is logged, and it is stored in Error only
            // when flags were supplied to the constructor.
            Diagnostics2.Log.Error(ex, "failed to detect ARMClang specs");
            if (this.reportSpecErrors)
                result.Error = ex;
        }

        return result;
    }

    public ProbeState DetectToolchain(IItemizedProgressReporter reporter)
    {
        // Any subtype not listed here falls through to the generic GCC path below.
        switch (Toolchain.Subtype)
        {
            case ToolchainSubtype.Keil3:
                return this.DetectKeilToolchain(reporter);
            case ToolchainSubtype.ARMClang:
                return this.DetectArmClangToolchain(reporter);
            case ToolchainSubtype.IAR:
                return this.DetectIarToolchain(reporter);
            case ToolchainSubtype.CXSTM8:
                return this.DetectCosmicToolchain(reporter);
        }

        var initialResult = this.TestToolchain(reporter);
        // TestToolchain returns the base result type, so its fields are copied into a ProbeState
        // before the trivial program test fills RawSpecs and Error.
        var result = new ProbeState { GccResult = initialResult.GccResult, CpAvailable = initialResult.CpAvailable, GxxAvailable = initialResult.GxxAvailable, DelAvailable = initialResult.DelAvailable };
        // A specs failure inside the test propagates to the caller as an exception, while a
        // compile or link failure lands in result.Error.
        this.RunTrivialProgramTest(result, reporter, out result.Error);
        return result;
    }

    /// <summary>
    /// Owns nothing to release; the runner used by RunTrivialProgramTest is disposed by its own
    /// using block.
    /// </summary>
    public void Dispose()
    {
    }

    /// <summary>
    /// Read only when the first link attempt fails.
    /// </summary>
    private string[] additionalLinkerInputs;
    protected string workingDirectory;
    private readonly bool skipLinking;
    bool reportSpecErrors;
    BSPEngine.LoadedBSP.ConfiguredMCU mcu;
}
