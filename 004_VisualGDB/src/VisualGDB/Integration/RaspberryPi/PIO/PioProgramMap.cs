using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using VisualGDBExtensibility;

namespace VisualGDB.Integration.RaspberryPi.PIO
{
    /// <summary>
    /// The PIO programs of a project's .pio files, so that a state machine's program counter can be
    /// shown as a source line. The PIO's instruction memory cannot be read back, so the program that
    /// a state machine runs is found by its wrap bounds (SMx_EXECCTRL's WRAP_BOTTOM and WRAP_TOP are
    /// the load offset plus the program's .wrap_target and .wrap) and the kind of the instruction at
    /// its program counter.
    /// </summary>
    public class PioProgramMap
    {
        public class Program
        {
            public string Name, File;
            /// <summary>
            /// The zero-based line of each instruction, in program order.
            /// </summary>
            public readonly List<int> Lines = new List<int>();
            /// <summary>
            /// The opcode (bits 15:13) of each instruction; -1 for a raw .word.
            /// </summary>
            public readonly List<int> Opcodes = new List<int>();
            public int WrapTarget;
            public int? Wrap, Origin;

            public int LastInstruction => Wrap ?? Lines.Count - 1;
        }

        public readonly List<Program> Programs = new List<Program>();

        static readonly Dictionary<string, int> Opcodes = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
        {
            { "jmp", 0 }, { "wait", 1 }, { "in", 2 }, { "out", 3 }, { "push", 4 }, { "pull", 4 }, { "mov", 5 }, { "nop", 5 }, { "irq", 6 }, { "set", 7 },
        };

        /// <summary>
        /// The programs of every .pio file under the directory (none if it is null or missing).
        /// </summary>
        public static PioProgramMap LoadFromDirectory(string directory)
        {
            var map = new PioProgramMap();
            try
            {
                if (directory != null && Directory.Exists(directory))
                    foreach (var file in Directory.GetFiles(directory, "*.pio", SearchOption.AllDirectories))
                        map.AddFile(file, File.ReadAllLines(file));
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                // A folder that cannot be read: the programs found so far are kept.
            }
            return map;
        }

        /// <summary>
        /// Reads the programs of one .pio file: '.program' starts one, each instruction line (after an
        /// optional label) or '.word' is one instruction, '.wrap_target', '.wrap' and '.origin' are
        /// kept; comments (';', '//') and '% lang {' ... '%}' blocks are skipped.
        /// </summary>
        public void AddFile(string file, string[] lines)
        {
            Program program = null;
            bool inCodeBlock = false;
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i];
                if (inCodeBlock)
                {
                    inCodeBlock = !line.TrimStart().StartsWith("%}");
                    continue;
                }
                if (line.TrimStart().StartsWith("%"))
                {
                    inCodeBlock = true;
                    continue;
                }
                int comment = line.IndexOf(';');
                if (comment >= 0)
                    line = line.Substring(0, comment);
                comment = line.IndexOf("//", StringComparison.Ordinal);
                if (comment >= 0)
                    line = line.Substring(0, comment);
                line = Regex.Replace(line, @"^\s*(public\s+)?[A-Za-z_][A-Za-z0-9_]*\s*:", "").Trim();
                if (line.Length == 0)
                    continue;

                var words = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                string first = words[0].ToLowerInvariant();
                if (first == ".program")
                {
                    program = new Program { Name = words.Length > 1 ? words[1] : null, File = file };
                    Programs.Add(program);
                }
                else if (program == null)
                    continue;
                else if (first == ".wrap_target")
                    program.WrapTarget = program.Lines.Count;
                else if (first == ".wrap")
                    program.Wrap = program.Lines.Count - 1;
                else if (first == ".origin" && words.Length > 1 && int.TryParse(words[1], out int origin))
                    program.Origin = origin;
                else if (first == ".word")
                {
                    program.Lines.Add(i);
                    program.Opcodes.Add(-1);
                }
                else if (!first.StartsWith(".") && Opcodes.TryGetValue(first, out int opcode))
                {
                    program.Lines.Add(i);
                    program.Opcodes.Add(opcode);
                }
            }
        }

        /// <summary>
        /// The source line of the instruction at pc of the program whose wrap bounds are wrapBottom and
        /// wrapTop and whose instruction there has instruction's opcode; no location when no program fits.
        /// </summary>
        public FileAndLine Locate(uint pc, uint wrapBottom, uint wrapTop, uint instruction)
        {
            foreach (var p in Programs)
            {
                int offset = p.Origin ?? (int)wrapBottom - p.WrapTarget;
                int index = (int)pc - offset;
                if (offset < 0 || offset + p.Lines.Count > 32 || offset + p.WrapTarget != wrapBottom || offset + p.LastInstruction != wrapTop)
                    continue;
                if (index < 0 || index >= p.Lines.Count)
                    continue;
                if (p.Opcodes[index] >= 0 && p.Opcodes[index] != (int)(instruction >> 13))
                    continue;
                return new FileAndLine(p.File, p.Lines[index]);
            }
            return new FileAndLine(null, -1);
        }
    }
}
