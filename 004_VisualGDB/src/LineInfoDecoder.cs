/*
 * Decodes a DWARF line-number program into rows that pair an address with a source file and a
 * line. RunStateMachine walks the opcode bytes from the program's ProgramStart to its End and
 * updates the registers of a LineStateMachine. It reports a Start event, one Row event per emitted
 * row and a final End event to a handler. ReadLines attaches an EntryCollector as that handler,
 * which turns each row into a LineEntry, creates one SourceFile per file register value on first
 * use and records which file indices were used. The LineProgram must already carry the header and
 * file table filled in by the line-table reader.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

public static class LineInfoDecoder
{
    /// <summary>
    /// Runs the state machine over the whole section data with a caller-supplied handler and
    /// discards the returned end offset.
    /// </summary>
    public static void RunProgram(LineProgram program, ElfBase.ElfSectionStream stream, LineProgramInterpreter.LineEventHandler handler)
    {
        LineProgramInterpreter.RunStateMachine(program, new LineProgramInterpreter.ByteReader(stream.GetData()), handler);
    }

    /// <summary>
    /// Returns null when no row resolved to a known file, or when collect is false.
    /// requiredLoadedHeaders is updated before the collect check and may be replaced by a larger
    /// array through the ref parameter.
    /// </summary>
    public static LineSequence ReadLines(LineProgram program, ElfBase.ElfSectionStream stream, bool collect, ref bool[] requiredLoadedHeaders)
    {
        EntryCollector rowCollector = new EntryCollector();
        rowCollector.Program = program;
        rowCollector.Collect = collect;
        rowCollector.Files = new List<SourceFile>();
        rowCollector.Entries = new List<LineEntry>();
        rowCollector.HasRows = false;

        LineProgramInterpreter.RunStateMachine(rowCollector.Program, new LineProgramInterpreter.ByteReader(stream.GetData()), rowCollector.OnEvent);

        if (!rowCollector.HasRows)
            return null;

        if (requiredLoadedHeaders != null)
        {
            // Resizing keeps the existing flags; each file index that produced at least one row is
            // then marked true, and no flag is ever cleared here.
            if (rowCollector.Files.Count > requiredLoadedHeaders.Length)
                Array.Resize(ref requiredLoadedHeaders, rowCollector.Files.Count);

            for (int i = 0; i < rowCollector.Files.Count; i++)
            {
                if (rowCollector.Files[i] != null)
                    requiredLoadedHeaders[i] = true;
            }
        }

        if (!rowCollector.Collect)
            return null;

        // The sequence is named after the first created SourceFile in the list, which belongs to
        // the lowest file index used by any row.
        return new LineSequence(rowCollector.Entries, rowCollector.Files?.FirstOrDefault(f => f != null));
    }

    /// <summary>
    /// Returns the cached SourceFile for a file register value and creates it on first use.
    /// Accepted indices run below FileCount plus the number of DW_LNE_define_file entries: with 3
    /// table files and 1 defined file, 0 to 3 resolve and 4 returns null.
    /// </summary>
    private static SourceFile checkedGetFile(LineProgram program, List<SourceFile> files, ushort fileRegIdx)
    {
        int index = fileRegIdx;
        if (index >= program.FileTable.FileCount + (program.DefinedFiles?.Count ?? 0))
            return null;

        // Pads the cache with nulls so that the index can be stored directly.
        while (index >= files.Count)
            files.Add(null);

        if (files[index] == null)
            files[index] = new SourceFile(program.GetFilePath(fileRegIdx));

        return files[index];
    }

    public static class LineProgramInterpreter
    {
        //DWARF specification 6.2.5
        public static long RunStateMachine(LineProgram program, ByteReader reader, LineEventHandler handler)
        {
            // Returns End rather than the position reached. The loop also stops at the data
            // length, and reads past the data yield zeros.
            long position = program.ProgramStart;
            long end = program.End;
            LineStateMachine state = new LineStateMachine(program, handler);

            while (position < end && position < reader.GetLength())
            {
                byte opcode = reader.ReadByte(ref position);
                // An extended opcode is a ULEB128 length followed by the sub-opcode and its
                // operands.
                if (opcode == 0)
                {
                    long lengthStart = position;
                    // remaining is the length minus the bytes of the length field itself. For
                    // example, a 4-byte address arrives with length 5 encoded in one LEB byte,
                    // which gives 4 and selects ReadUInt32 below.
                    long remaining = (long)reader.ReadUnsignedLeb(ref position) - (position - lengthStart);
                    byte extendedOpcode = reader.ReadByte(ref position);
                    switch (extendedOpcode)
                    {
                        case 1: //DW_LNE_end_sequence
                            // The end-of-sequence row is emitted with EndSequence set, and then
                            // every register returns to its initial value for the next sequence.
                            state.EndSequence = true;
                            state.EmitRow(position);
                            state.ResetState();
                            continue;
                        case 2: //DW_LNE_set_address
                            if (remaining == 4)
                                state.Address = reader.ReadUInt32(ref position);
                            else
                                state.Address = reader.ReadUInt64(ref position);
                            continue;
                        case 3: //DW_LNE_define_file
                            FileDescriptor file;
                            file.Name = reader.ReadString(ref position);
                            file.DirectoryIndex = reader.ReadUnsignedLeb(ref position);
                            file.ModificationTime = reader.ReadUnsignedLeb(ref position);
                            file.Length = reader.ReadUnsignedLeb(ref position);
                            // Defined files extend the file table; checkedGetFile counts them when
                            // it validates a file register.
                            LineProgram owner = state.Program;
                            (owner.DefinedFiles ?? (owner.DefinedFiles = new List<FileDescriptor>())).Add(file);
                            continue;
                        default:
                            // Unknown extended opcodes are skipped by their remaining byte count.
                            position += remaining;
                            continue;
                    }
                }

                // Opcodes from 1 up to OpcodeBase-1 are standard opcodes; any value at or above
                // OpcodeBase is a special opcode, handled after this block.
                if (opcode < program.Header.OpcodeBase)
                {
                    switch (opcode)
                    {
                        case 1: //DW_LNS_copy
                            state.EmitRow(position);
                            continue;
                        case 2: //DW_LNS_advance_pc
                            // The operand is scaled by MinimumInstructionLength: an operand of 3
                            // with a length of 4 moves the address by 12.
                            state.Address += reader.ReadUnsignedLeb(ref position) * program.Header.MinimumInstructionLength;
                            continue;
                        case 3: //DW_LNS_advance_line
                            state.Line += (int)reader.ReadSignedLeb(ref position);
                            continue;
                        case 4: //DW_LNS_set_file
                            // The value is stored as is; checkedGetFile validates it only when a
                            // row is emitted.
                            state.File = (ushort)reader.ReadUnsignedLeb(ref position);
                            continue;
                        case 5: //DW_LNS_set_column
                            state.Column = (ushort)reader.ReadUnsignedLeb(ref position);
                            continue;
                        case 6: //DW_LNS_negate_stmt
                            state.IsStmt = !state.IsStmt;
                            continue;
                        case 7: //DW_LNS_set_basic_block
                            state.BasicBlock = true;
                            continue;
                        case 8: //DW_LNS_const_add_pc
                            // Adds the address advance of special opcode 255 without changing the
                            // line: with OpcodeBase 13, LineRange 14 and MinimumInstructionLength
                            // 1, this is 242/14 = 17.
                            int delta = (byte)(255 - program.Header.OpcodeBase) / program.Header.LineRange * program.Header.MinimumInstructionLength;
                            state.Address += (ulong)delta;
                            continue;
                        case 9: //DW_LNS_fixed_advance_pc
                            // Unlike the other advances, this 2-byte operand is not scaled by
                            // MinimumInstructionLength.
                            state.Address += reader.ReadUInt16(ref position);
                            continue;
                        case 10: //DW_LNS_set_prologue_end
                            state.PrologueEnd = true;
                            continue;
                        case 11: //DW_LNS_set_epilogue_begin
                            state.EpilogueBegin = true;
                            continue;
                        case 12: //DW_LNS_set_isa
                            state.Isa = (uint)reader.ReadUnsignedLeb(ref position);
                            continue;
                        default:
                            // Standard opcodes this switch doesn't know are skipped using their
                            // operand counts from the header, which requires StandardOpcodeLengths
                            // to have been filled when the header was read.
                            for (byte argCount = program.StandardOpcodeLengths[opcode - 1], i = 0; i < argCount; i++)
                                reader.SkipSignedLeb(ref position);
                            continue;
                    }
                }

                // With OpcodeBase 13, LineBase -5 and LineRange 14, special opcode 75 gives an
                // adjusted value of 62, an address advance of 62/14 = 4 units and a line advance
                // of -5 + 62%14 = 1; a row is then emitted.
                byte adjustedOpcode = (byte)(opcode - program.Header.OpcodeBase);
                int addressAdvance = adjustedOpcode / program.Header.LineRange * program.Header.MinimumInstructionLength;
                int lineAdvance = program.Header.LineBase + adjustedOpcode % program.Header.LineRange;
                state.Line += lineAdvance;
                state.Address += (ulong)addressAdvance;
                state.EmitRow(position);
            }

            // End is reported once, whether the loop stopped at End or at the data length.
            state.EmitEnd(position);
            return end;
        }

        /// <summary>
        /// Reads values from a byte array at a position the caller holds. A read that would run
        /// past the end returns 0 and leaves the position unchanged; multi-byte integers are
        /// decoded by BitConverter in host byte order.
        /// </summary>
        public class ByteReader
        {
            private readonly byte[] data;
            private readonly int length;

            /// <summary>
            /// Advances only when size bytes remain; start holds the old position either way.
            /// </summary>
            private bool TryAdvance(ref long position, int size, out int start)
            {
                start = (int)position;
                if (position + size > length)
                    return false;

                position += size;
                return true;
            }

            public ByteReader(byte[] data)
            {
                this.data = data;
                length = data.Length;
            }

            /// <summary>
            /// Sign-extends from bit 6 of the last byte, assembling the value in 32 bits: the
            /// single byte 0x7f gives 0x7f, whose bit 6 is set, so every higher bit is filled and
            /// the result is -1.
            /// </summary>
            public long ReadSignedLeb(ref long position)
            {
                int result = 0;
                int shift = 0;
                while (true)
                {
                    // At the end of the data ReadByte returns 0, which has no continuation bit and
                    // so ends the loop.
                    byte b = ReadByte(ref position);
                    result |= (b & 0x7f) << shift;
                    if ((b & 0x80) == 0)
                        break;
                    shift += 7;
                }

                if ((result & (1 << (shift + 6))) != 0)
                    result |= ~((1 << (shift + 6)) - 1);

                return result;
            }

            /// <summary>
            /// Takes 7 bits per byte, lowest group first, into a 32-bit value until a byte has no
            /// high bit: 0xE5 0x8E 0x26 gives 0x65 + (0x0E &lt;&lt; 7) + (0x26 &lt;&lt; 14) =
            /// 624485.
            /// </summary>
            public ulong ReadUnsignedLeb(ref long position)
            {
                uint result = 0;
                int shift = 0;
                while (true)
                {
                    byte b = ReadByte(ref position);
                    result |= (b & 0x7fu) << shift;
                    if ((b & 0x80) == 0)
                        break;
                    shift += 7;
                }

                return result;
            }

            public ushort ReadUInt16(ref long position)
            {
                int start;
                if (TryAdvance(ref position, 2, out start))
                    return BitConverter.ToUInt16(data, start);
                return 0;
            }

            /// <summary>
            /// Consumes one LEB128 value; the sign handling doesn't matter here because only the
            /// consumed length is used.
            /// </summary>
            public void SkipSignedLeb(ref long position)
            {
                ReadSignedLeb(ref position);
            }

            public byte ReadByte(ref long position)
            {
                int start;
                if (TryAdvance(ref position, 1, out start))
                    return data[start];
                return 0;
            }

            /// <summary>
            /// Consumes bytes through the NUL terminator, or to the end of the data if there is
            /// none, and strips the terminator from the decoded UTF-8 text.
            /// </summary>
            public string ReadString(ref long position)
            {
                long start = position;
                while (position < length)
                {
                    if (data[position++] == 0)
                        break;
                }

                return Encoding.UTF8.GetString(data, (int)start, (int)(position - start)).TrimEnd('\0');
            }

            public ulong ReadUInt64(ref long position)
            {
                int start;
                if (TryAdvance(ref position, 8, out start))
                    return BitConverter.ToUInt64(data, start);
                return 0;
            }

            public uint ReadUInt32(ref long position)
            {
                int start;
                if (TryAdvance(ref position, 4, out start))
                    return BitConverter.ToUInt32(data, start);
                return 0;
            }

            public int GetLength()
            {
                return length;
            }
        }

        /// <summary>
        /// Registers of the DWARF line state machine; Line and File start at 1, as the standard
        /// prescribes.
        /// </summary>
        public class LineRegisters
        {
            public ulong Address;
            public int Line;
            public ushort Column;
            public ushort File;
            public bool IsStmt;
            public bool BasicBlock;
            public bool EndSequence;
            public bool PrologueEnd;
            public bool EpilogueBegin;
            public uint Isa;

            public LineRegisters(bool defaultIsStmt = false)
            {
                Line = 1;
                File = 1;
                IsStmt = defaultIsStmt;
            }

            /// <summary>
            /// These three flags describe only the row just emitted, so they are cleared after each
            /// row while the other registers carry over.
            /// </summary>
            public void ClearFlags()
            {
                BasicBlock = false;
                PrologueEnd = false;
                EpilogueBegin = false;
            }

            /// <summary>
            /// Restores every register to its starting value, taking IsStmt from the header's
            /// default_is_stmt.
            /// </summary>
            public void Reset(bool defaultIsStmt)
            {
                Address = 0;
                Line = 1;
                Column = 0;
                File = 1;
                IsStmt = defaultIsStmt;
                BasicBlock = false;
                EndSequence = false;
                PrologueEnd = false;
                EpilogueBegin = false;
                Isa = 0;
            }
        }

        /// <summary>
        /// Holds the registers together with the program and the event handler. The handler
        /// receives this object itself, so it must read any register it needs during the call,
        /// before ClearFlags or later opcodes change it.
        /// </summary>
        public class LineStateMachine : LineRegisters
        {
            public LineProgram Program;
            private LineEventHandler handler;
            private int rowCount;

            /// <summary>
            /// Start is reported from the constructor, before any opcode is read.
            /// </summary>
            public LineStateMachine(LineProgram program, LineEventHandler handler)
                : base(program.Header.DefaultIsStmt != 0)
            {
                Program = program;
                this.handler = handler;
                rowCount = 0;
                if (handler != null)
                    handler(LineEventKind.Start, 0L, this);
            }

            public void EmitRow(long addressOfCommand)
            {
                rowCount++;
                handler?.Invoke(LineEventKind.Row, addressOfCommand, this);
                ClearFlags();
            }

            public void EmitEnd(long addressOfCommand)
            {
                rowCount = -1;
                handler?.Invoke(LineEventKind.End, addressOfCommand, this);
            }

            public void ResetState()
            {
                Reset(Program.Header.DefaultIsStmt != 0);
            }

            /// <summary>
            /// Text for debugging: the full path, the line and the address in hex, followed by each
            /// flag that is set.
            /// </summary>
            public override string ToString()
            {
                string result = string.Format("{0}:{1}  => {2:x8}", PathUtil2.ToFullPath(Program.GetFilePath(File)), Line, Address);
                if (IsStmt)
                    result += " [stmt]";
                if (BasicBlock)
                    result += " [block]";
                if (EndSequence)
                    result += " [eseq]";
                if (PrologueEnd)
                    result += " [endprol]";
                if (EpilogueBegin)
                    result += " [epilog]";
                return result;
            }
        }

        public enum LineEventKind
        {
            Start = 0,
            Row = 1,
            End = 2
        };

        public delegate void LineEventHandler(LineEventKind command, long addressOfCommand, LineStateMachine state);
    }

    public class SourceFile
    {
        public readonly string RawPath;
        public readonly string FullPath;

        /// <summary>
        /// FullPath equals the raw path when that path is null, contains '&lt;', or fails to
        /// normalize; paths starting with '/' go through PathUtil2 rather than Path.GetFullPath.
        /// </summary>
        public SourceFile(string path)
        {
            RawPath = path;
            try
            {
                if (path == null || path.IndexOf('<') != -1)
                    FullPath = path;
                else if (RawPath.StartsWith("/"))      //WSL path
                    FullPath = PathUtil2.NormalizePath(RawPath);
                else
                    FullPath = Path.GetFullPath(RawPath);
            }
            catch
            {
                FullPath = path;
            }
        }

        public override string ToString()
        {
            return RawPath;
        }
    }

    public struct LineEntry
    {
        public readonly SourceFile File;
        public readonly int Line;
        public readonly ulong Address;
        public readonly LineEntryFlags Flags;

        /// <summary>
        /// The lines must be equal; the files then match by reference, or else by lower-cased full
        /// path. If Path.GetFullPath throws, for instance when one side has no path, the
        /// lower-cased strings are compared directly, so a null path matches only another null
        /// path.
        /// </summary>
        public bool MatchesLocation(LineEntry l)
        {
            if (Line != l.Line)
                return false;

            try
            {
                if (File == l.File)
                    return true;
                return Path.GetFullPath(File?.FullPath?.ToLower()) == Path.GetFullPath(l.File?.FullPath?.ToLower());
            }
            catch
            {
                return File?.FullPath?.ToLower() == l.File?.FullPath?.ToLower();
            }
        }

        public bool HasFile => File != null;

        public bool HasFlag(LineEntryFlags f)
        {
            return (Flags & f) != 0;
        }

        public LineEntry(SourceFile f, int l, ulong a, LineEntryFlags fl)
        {
            Flags = fl;
            File = f;
            Line = l;
            Address = a;
        }

        public override string ToString()
        {
            return string.Format("{0}:{1} => 0x{2:x8} [{3}]", File, Line + 1, Address, Flags);
        }
    }

    public class LineSequence
    {
        /// <summary>
        /// Rows in the order the program emitted them.
        /// </summary>
        public LineEntry[] Entries;

        public readonly string FileName;

        public override string ToString()
        {
            return FileName ?? "???";
        }

        public LineSequence(List<LineEntry> lines, SourceFile path)
        {
            Entries = lines.ToArray();
            FileName = path?.RawPath;
        }
    }

    /// <summary>
    /// Handler that keeps only Row events; rows whose file register doesn't resolve are dropped and
    /// don't count toward HasRows.
    /// </summary>
    private sealed class EntryCollector
    {
        public LineProgram Program;
        public List<SourceFile> Files;
        public bool HasRows;
        public bool Collect;
        public List<LineEntry> Entries;

        internal void OnEvent(LineProgramInterpreter.LineEventKind command, long addressOfCommand, LineProgramInterpreter.LineStateMachine state)
        {
            if (command == LineProgramInterpreter.LineEventKind.Row)
            {
                SourceFile file = checkedGetFile(Program, Files, state.File);
                if (file != null)
                {
                    LineEntryFlags flags = LineEntryFlags.None;
                    if (state.IsStmt)
                        flags |= LineEntryFlags.IsStatement;
                    if (state.BasicBlock)
                        flags |= LineEntryFlags.BasicBlock;
                    if (state.EndSequence)
                        flags |= LineEntryFlags.EndSequence;
                    if (state.PrologueEnd)
                        flags |= LineEntryFlags.PrologueEnd;
                    if (state.EpilogueBegin)
                        flags |= LineEntryFlags.EpilogueBegin;

                    HasRows = true;
                    if (Collect)
                        Entries.Add(new LineEntry(file, state.Line - 1, state.Address, flags));
                }
            }
        }
    }

    /// <summary>
    /// Bit set built from the state machine's boolean registers for each collected row.
    /// </summary>
    [Flags]
    public enum LineEntryFlags
    {
        None = 0,
        IsStatement = 1 << 0,       // The current instruction is a recommended breakpoint location. A source-level single-step action should stop at such a location
        BasicBlock = 1 << 1,        // The current instruction is the beginning of a basic block
        EndSequence = 1 << 2,       // The current address is the first byte after the end of a sequence of target instructions
        PrologueEnd = 1 << 3,       // The current instruction is a good place to put a breakpoint in or right after the body prologue (stack setup, etc.)
        EpilogueBegin = 1 << 4,     // The current instruction is a good place to put a breakpoint in or right before the body epilogue (stack teardown, etc.)
    }

    /// <summary>
    /// Operands of DW_LNE_define_file as read; DirectoryIndex is not resolved against the directory
    /// table here.
    /// </summary>
    public struct FileDescriptor
    {
        public string Name;
        public ulong DirectoryIndex;
        public ulong ModificationTime;
        public ulong Length;
    }
}
