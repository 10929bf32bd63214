/*
 * Serializes per-file compiler flag sets into three byte tables and reads file names back from
 * those tables. Codec appends each file to Entries as int32 values, following BitConverter's
 * native byte order. Each distinct string and flag chunk is stored once, and entries refer to it
 * by its byte offset. ToTables hands the three lists out as arrays. ReadSourceFiles walks an
 * Entries table against a Strings table and recovers only the file names.
 */
using System;
using System.Collections.Generic;
using System.Text;
using MeldeTia.Tools;
using Dravidor.ProjectSystems.CodeModel.Reconstructed;
using CppProjectEngine.Interfaces;
using ZalmeZa.Documents;

public class ProjectDataCodec
{
    public class Codec
    {
        public List<byte> Entries = new List<byte>();
        /// <summary>
        /// Starts with a single zero byte so offset 0 stands for a null string. The first real
        /// string therefore lands at offset 1.
        /// </summary>
        public List<byte> Strings = new List<byte> { 0 };
        /// <summary>
        /// The leading zero byte reserves offset 0 for a null chunk.
        /// </summary>
        public List<byte> FlagChunks = new List<byte> { 0 };

        Dictionary<string, int> stringOffsets = new Dictionary<string, int>();
        Dictionary<CompilerFlagChunkForCodeSense, int> chunkOffsets = new Dictionary<CompilerFlagChunkForCodeSense, int>();

        /// <summary>
        /// Stores strings as NUL-terminated UTF-8 and returns the start offset of each. For
        /// example, "ab" on a fresh codec gets offset 1, and Strings grows to 4 bytes, so the next
        /// new string starts at 4. A repeated string returns its first offset.
        /// </summary>
        int AddString(string str)
        {
            if (str == null)
                return 0;

            int offset;
            if (stringOffsets.TryGetValue(str, out offset))
                return offset;

            offset = Strings.Count;
            Strings.AddRange(Encoding.UTF8.GetBytes(str));
            Strings.Add(0);
            return stringOffsets[str] = offset;
        }

        /// <summary>
        /// Writes an int32 flag count, then one int32 string offset per flag. A null Flags array is
        /// stored as count 0. A chunk found equal in chunkOffsets reuses its earlier offset.
        /// </summary>
        int AddFlagChunk(CompilerFlagChunkForCodeSense chunk)
        {
            if (chunk == null)
                return 0;

            int offset;
            if (chunkOffsets.TryGetValue(chunk, out offset))
                return offset;

            offset = FlagChunks.Count;
            FlagChunks.AddRange(BitConverter.GetBytes(chunk.Flags == null ? 0 : chunk.Flags.Length));
            foreach (string flag in chunk.Flags.EnsureNotNull())
                FlagChunks.AddRange(BitConverter.GetBytes(AddString(flag)));

            return chunkOffsets[chunk] = offset;
        }

        /// <summary>
        /// Each entry is an int32 name offset, an int32 chunk count, and then that many int32 chunk
        /// offsets. Null args write a count of 0.
        /// </summary>
        public void WriteEntry(string fileName, CompilerFlagsForCodeSense args)
        {
            Entries.AddRange(BitConverter.GetBytes(AddString(fileName)));
            if (args == null)
            {
                Entries.AddRange(BitConverter.GetBytes(0));
                return;
            }

            Entries.AddRange(BitConverter.GetBytes(args.Sets.Length));
            foreach (CompilerFlagChunkForCodeSense chunk in args.Sets)
                Entries.AddRange(BitConverter.GetBytes(AddFlagChunk(chunk)));
        }

        public CppSession.CompilationBuffers ToTables()
        {
            return new CppSession.CompilationBuffers
            {
                Contents = Entries.ToArray(),
                Metadata = FlagChunks.ToArray(),
                Symbols = Strings.ToArray()
            };
        }

        public static SourceFileRegistry ReadSourceFiles(byte[] entries, byte[] strings)
        {
            SourceFileRegistry result = new SourceFileRegistry();
            if (entries == null || strings == null)
                return result;

            int index = 0;
            int count = entries.Length / 4;
            // Index counts 4-byte words, and each pass needs two words: the name offset and the
            // chunk count.
            while (index < count - 1)
            {
                int nameOffset = BitConverter.ToInt32(entries, index++ * 4);
                int chunkCount = BitConverter.ToInt32(entries, index++ * 4);
                if (nameOffset >= 0 && nameOffset < strings.Length)
                {
                    int length = 0;
                    // Scans for the terminating zero, stopping at the table end if none is found.
                    for (; nameOffset + length < strings.Length; length++)
                    {
                        if (strings[nameOffset + length] == 0)
                            break;
                    }

                    result.AddFile(new DocumentPath(Encoding.UTF8.GetString(strings, nameOffset, length)), true);
                    if (chunkCount < 0)
                        break;
                    // Skips the chunk offsets, since only names are read.
                    index += chunkCount;
                }
            }

            return result;
        }
    }
}
