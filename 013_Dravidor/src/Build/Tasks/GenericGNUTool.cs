/*
 * Runs a GNU-style tool over a set of source items by expanding a command template into one or
 * more tool invocations. BuildInvocations picks one invocation for all sources or one per source,
 * and DoBuildInvocation substitutes the make-style tokens $<, $@ and $^ into the command and the
 * two extra argument strings. It also builds the response file name and can attach a custom step
 * from item metadata. DoExecuteOrThrow can remove the old output before handing off to the base
 * execution.
 */
using Microsoft.Build.Framework;
using Dravidor;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Dravidor.Build.Tasks
{
    public class GenericGNUTool : VisualGDBSimpleTask
    {
        [Required]
        public string ToolExeNameBase { get; set; }

        protected override string ToolName
        {
            get
            {
                // The name is ToolchainPrefix followed by ToolExeNameBase. For example, prefix
                // "x-" and base "objcopy" give "x-objcopy", and when RemoteBuildMakefile is null
                // or empty the result is "x-objcopy.exe".
                string tool = ToolchainPrefix + ToolExeNameBase;
                if (string.IsNullOrEmpty(RemoteBuildMakefile))
                    tool += ".exe";
                return tool;
            }

        }

        [Required]
        public ITaskItem[] Sources { get; set; }

        [Required]
        public string PrimaryOutput { get; set; }

        [Required]
        public string CommandFormat { get; set; }

        [Required]
        public string ResponseFileTag { get; set; }

        public string ResponseFilePrefix { get; set; } = "@";
        public string NonRSPArguments { get; set; }

        public string PreRSPArguments { get; set; }

        public bool RemovePreviousOutput { get; set; }

        protected override void DoExecuteOrThrow(string tool)
        {
            if (RemovePreviousOutput && !string.IsNullOrEmpty(PrimaryOutput))        //Workaround for some buggy GNU tools (e.g. the one in SiFive) that ignore the write permissions on the output file and try to overwrite it.
            {
                if (File.Exists(PrimaryOutput))
                    File.Delete(PrimaryOutput);
                else if (Directory.Exists(PrimaryOutput))
                {
                    // A directory is deleted recursively only if its path contains a dot and is at
                    // least five characters long. For example, "out" only gets a warning, while
                    // "bin.dir" is removed with all its contents.
                    if ((!PrimaryOutput.Contains(".")) || PrimaryOutput.Length < 5)
                        OutputWarning(PrimaryOutput + " will not be automatically removed as it might have been misspelled");
                    else
                        Directory.Delete(PrimaryOutput, true);
                }
            }

            base.DoExecuteOrThrow(tool);
        }

        [Required]
        public bool RepeatForEachSource { get; set; }

        protected override SimpleToolInvocation[] BuildInvocations()
        {
            // Both modes need at least one source. The single-invocation mode takes
            // Sources.First() as $<, so an empty list would fail there anyway.
            if(Sources == null || Sources.Length == 0)
                throw new Exception("No sources provided for custom command");

            if (RepeatForEachSource)
            {
                // In per-source mode, PrimaryOutput is a ';'-separated list paired with Sources by
                // index. Two sources need exactly two outputs, and a null PrimaryOutput makes the
                // length check fail and throw.
                var outputs = PrimaryOutput?.Split(';');
                if(outputs?.Length != Sources.Length)
                    throw new Exception("Mismatching lengths of source/output lists");

                List<SimpleToolInvocation> invocations = new List<SimpleToolInvocation>();
                for (int i = 0; i < Sources.Length; i++)
                    invocations.Add(DoBuildInvocation(Sources[i], new[] { Sources[i] }, outputs[i]));
                return invocations.ToArray();
            }
            else
                return new[] { DoBuildInvocation(Sources.First(), Sources, PrimaryOutput) };

        }

        public string AdditionalOptions { get; set; }


        /// <summary>
        /// Each token is replaced at every occurrence, and each path goes through MakeGNUSafePath
        /// first. $&lt; becomes the given source, $@ the output, and $^ the space-joined ItemSpecs
        /// of all sources; $^ uses the raw ItemSpec, not the relativized source path.
        /// </summary>
        string DoExpandCommandLineTemplate(string expandedCommand, string source, ITaskItem[] allSources, string output)
        {
            if (expandedCommand.Contains("$<"))
                expandedCommand = expandedCommand.Replace("$<", VisualGDBTask.MakeGNUSafePath(source));
            if (expandedCommand.Contains("$@"))
                expandedCommand = expandedCommand.Replace("$@", VisualGDBTask.MakeGNUSafePath(output));
            if (expandedCommand.Contains("$^"))
                expandedCommand = expandedCommand.Replace("$^", string.Join(" ", allSources.Select(s => VisualGDBTask.MakeGNUSafePath(s.ItemSpec)).ToArray()));
            return expandedCommand;
        }

        private SimpleToolInvocation DoBuildInvocation(ITaskItem source, ITaskItem[] allSources, string output)
        {
            string wd = Environment.CurrentDirectory;

            // A rooted output is made relative to the current directory, so $@, the response file
            // path and the custom step arguments all see the relative form.
            if (Path.IsPathRooted(output))
                output = VisualGDBTask.GetRelativeFilePath(Environment.CurrentDirectory, output);

            string pathToSource = VisualGDBTask.ReplaceAbsoluteWindowsPathWithRelativePath(source.ItemSpec, wd);

            string commandExpanded = DoExpandCommandLineTemplate(CommandFormat, pathToSource, allSources, output);
            string nonRspExpanded = null, preRspExpanded = null;
            if (NonRSPArguments != null)
                nonRspExpanded = DoExpandCommandLineTemplate(NonRSPArguments, pathToSource, allSources, output);
            if (PreRSPArguments != null)
                preRspExpanded = DoExpandCommandLineTemplate(PreRSPArguments, pathToSource, allSources, output);

            // AdditionalOptions goes only onto the main command. The NonRSP and PreRSP strings do
            // not get it, though the custom step's $* does.
            if (!string.IsNullOrEmpty(AdditionalOptions))
                commandExpanded += " " + AdditionalOptions;

            // The response file sits beside the output, with its extension replaced by the tag.
            // For example, output "obj/app.elf" and tag "link" give "obj/app.link.rsp".
            var invocation = new SimpleToolInvocation(commandExpanded, output, Path.ChangeExtension(output, "." + ResponseFileTag + ".rsp"), allSources.Select(s => s.ItemSpec), ResponseFilePrefix, SuppressRSPFiles)
            {
                NonRSPArguments = nonRspExpanded,
                PreRSPArguments = preRspExpanded,
            };

            var customTool = source.GetMetadata("CustomTool");
            if (!string.IsNullOrEmpty(customTool))
            {
                var args = source.GetMetadata("CustomToolArguments") ?? "";

                // In CustomToolArguments, both $< and $@ become the output path, not the source.
                // $* becomes the expanded NonRSP, PreRSP and AdditionalOptions strings joined by
                // spaces, and a null part contributes an empty string.
                args = args.Replace("$<", output).Replace("$@", output).Replace("$*", (nonRspExpanded + " " + preRspExpanded + " " + AdditionalOptions));
                invocation.CustomStep = new VisualGDBTask.CustomStep { Executable = customTool, Arguments = args };
            }
            return invocation;
        }
    }
}
