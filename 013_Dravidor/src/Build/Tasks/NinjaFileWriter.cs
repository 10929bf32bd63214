/*
 * Holds one Ninja rule and its build statement. NinjaRuleInstance writes a "rule" block with the
 * command, depfile, description and response file settings, followed by a matching "build" line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;

namespace Dravidor.Build.Tasks
{
    class NinjaFileWriter
    {
        public struct NinjaRuleInstance
        {
            public readonly string Name;
            public readonly string Output;

            public IEnumerable<string> Inputs;
            public IEnumerable<string> Commands;
            public string DependencyFile;
            public string Description;
            public string ResponseFile;
            public string ResponseFileContents;
            public string[] ExtraDependencies;

            public NinjaRuleInstance(string output, string explicitName = null)
                : this()
            {
                Output = output;
                // Without an explicit name, the rule name comes from the output, so each output
                // gets its own rule.
                Name = explicitName ?? ("build_" + VisualGDBTask.ReplaceNonIdentifierCharacters(output));
            }
            /// <summary>
            /// The method scans each '$' and copies the text between them unchanged. "${" becomes
            /// "$${", a literal dollar in Ninja. With translateMakeTokens, "$&lt;" and "$*" become
            /// "$in", "$@" becomes "$out", and any other '$' is doubled. For example, "gcc $&lt; -o
            /// $@" becomes "gcc $in -o $out", and "$(CC)" becomes "$$(CC)". Without translation, a
            /// '$' not followed by '{' is left in place: copyStart points at it, so the next copy
            /// includes it.
            /// </summary>
            static string EscapeCommand(string cmd, bool translateMakeTokens)
            {
                int next = 0, copyStart = 0;
                var sb = new StringBuilder() { Capacity = cmd.Length };
                for (next = cmd.IndexOf('$'); next != -1; next = cmd.IndexOf('$', next + 1))
                {
                    sb.Append(cmd.Substring(copyStart, next - copyStart));
                    var nextChar = (next + 1 < cmd.Length) ? cmd[next + 1] : '\0';
                    if (nextChar == '{')
                    {
                        sb.Append("$$");
                        copyStart = next + 1;
                    }
                    else if (translateMakeTokens)
                    {
                        if (nextChar == '<' || nextChar == '*')
                        {
                            sb.Append("$in");
                            copyStart = next + 2;
                        }
                        else if (nextChar == '@')
                        {
                            sb.Append("$out");
                            copyStart = next + 2;
                        }
                        else
                        {
                            sb.Append("$$");
                            copyStart = next + 1;
                        }
                    }
                    else
                        copyStart = next;
                }
                sb.Append(cmd.Substring(copyStart));
                return sb.ToString();
            }

            public void OutputToFile(StreamWriter sw, bool translateMakeTokens = false)
            {
                sw.WriteLine("rule " + Name);
                // Several commands are joined with " && ", so each runs only if the one before it
                // succeeds. With no commands, the command line is empty.
                string[] commands = (Commands ?? (new string[0])).Select(c => EscapeCommand(c, translateMakeTokens)).ToArray();
                sw.WriteLine("  command = " + string.Join(" && ", commands));
                if (DependencyFile != null)
                    sw.WriteLine("  depfile = " + DependencyFile);
                if (Description != null)
                    sw.WriteLine("  description = " + Description);
                if (ResponseFile != null)
                    sw.WriteLine("  rspfile = " + ResponseFile);
                if (ResponseFileContents != null)
                    sw.WriteLine("  rspfile_content = " + ResponseFileContents);

                sw.WriteLine();

                string TranslatedDependencies = "";
                // Ninja treats names after " | " as implicit dependencies, which trigger rebuilds
                // but do not appear in $in.
                if(ExtraDependencies!=null && ExtraDependencies.Length>0)
                    TranslatedDependencies = " | " + string.Join(" ", ExtraDependencies);

                // The build line always names this rule. For example, output "a.o", inputs "a.c"
                // and extra "a.h" give "build a.o: build_x a.c | a.h", where build_x is the rule's
                // name.
                sw.WriteLine("build " + Output + ": " + Name + " " + string.Join(" ", (Inputs ?? (new string[0])).ToArray()) + TranslatedDependencies);
                sw.WriteLine();
            }

            public override string ToString()
            {
                return Name;
            }
        }
    }
}
