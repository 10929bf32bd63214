using System;
using System.Collections.Generic;
using System.Linq;
using CppProjectEngine.Interfaces;

namespace Dravidor.ProjectSystems.CodeModel.Reconstructed
{
	/// <summary>
	/// The per-file flag model: the kept arguments of a compiler command line split into the
	/// options that name a path (grouped by option, so that a caller can map each path, e.g. from
	/// the build machine to this computer, or drop it) and the other flags, and the flag set that
	/// code sense takes for the file.
	/// </summary>
	public partial class CodeModelEntry
	{
		/// <summary>
		/// The options whose value is a path, longest first so that "-isystem" is not read as
		/// "-i" followed by "system".
		/// </summary>
		static readonly string[] PathOptions = { "-isystem", "-iquote", "-idirafter", "-imacros", "-include", "-I" };

		List<FlagChunk> _Chunks;
		readonly List<string> _OtherFlags = new List<string>();

		/// <summary>
		/// The path-valued options of the kept arguments, one chunk an option ("-I", "-isystem",
		/// ...) in the order they first appear; made from Arguments on first use and kept, so
		/// that changes to a chunk's arguments go into BuildCompilerFlagChunk.
		/// </summary>
		public List<FlagChunk> Chunks
		{
			get
			{
				if (_Chunks == null)
					SplitArguments();
				return _Chunks;
			}
		}

		void SplitArguments()
		{
			_Chunks = new List<FlagChunk>();
			for (int i = 0; i < Arguments.Count; i++)
			{
				string arg = Arguments[i];
				string option = PathOptions.FirstOrDefault(o => arg.StartsWith(o, StringComparison.Ordinal));
				if (option == null)
				{
					_OtherFlags.Add(arg);
					continue;
				}

				FlagArgument value;
				if (arg.Length > option.Length)
					value = new FlagArgument(option, arg.Substring(option.Length), true);
				else if (i + 1 < Arguments.Count)
					value = new FlagArgument(option, Arguments[++i], false);
				else
				{
					_OtherFlags.Add(arg);
					continue;
				}

				var chunk = _Chunks.FirstOrDefault(c => c.Option == option);
				if (chunk == null)
					_Chunks.Add(chunk = new FlagChunk { Option = option });
				chunk.Arguments.Add(value);
			}
		}

		/// <summary>
		/// The file's flag set: the other flags, then each chunk's options, then the extra flags
		/// (null: none). Through the pipeline, equal flag sets of different files are one object.
		/// A command line that kept no argument gives a suspicious chunk.
		/// </summary>
		public CompilerFlagChunk BuildCompilerFlagChunk(FlagPipeline pipeline, IEnumerable<string> extraFlags)
		{
			var chunks = Chunks;
			var flags = new List<string>(_OtherFlags);
			var seen = new HashSet<string>();
			foreach (var chunk in chunks)
				foreach (var arg in chunk.Arguments)
				{
					if (!pipeline.KeepDuplicates && !seen.Add(arg.Key + "\n" + arg.Value))
						continue;
					if (arg.Joined)
						flags.Add(arg.Key + arg.Value);
					else
					{
						flags.Add(arg.Key);
						flags.Add(arg.Value);
					}
				}
			if (extraFlags != null)
				flags.AddRange(extraFlags);

			return new CompilerFlagChunk(pipeline.Take(flags), Arguments.Count == 0);
		}

		/// <summary>
		/// The arguments of one path-valued option.
		/// </summary>
		public class FlagChunk
		{
			public string Option;
			public List<FlagArgument> Arguments = new List<FlagArgument>();
		}

		/// <summary>
		/// One option and its value, written as one argument ("-Iinc") or as two ("-I", "inc").
		/// </summary>
		public class FlagArgument
		{
			public readonly string Key;
			public readonly string Value;
			public readonly bool Joined;

			public FlagArgument(string key, string value, bool joined)
			{
				Key = key;
				Value = value;
				Joined = joined;
			}

			public FlagArgument WithValue(string value, bool joined) => new FlagArgument(Key, value, joined);
		}

		/// <summary>
		/// Shared by the files of one import: gives files with equal flags the same flag set and,
		/// unless duplicates are kept, keeps a path option that a command line repeats (the same
		/// include directory twice) once.
		/// </summary>
		public class FlagPipeline : IDisposable
		{
			public readonly bool KeepDuplicates;
			Dictionary<CompilerFlagChunkForCodeSense, CompilerFlagChunkForCodeSense> _Known = new Dictionary<CompilerFlagChunkForCodeSense, CompilerFlagChunkForCodeSense>();

			public FlagPipeline(bool keepDuplicates)
			{
				KeepDuplicates = keepDuplicates;
			}

			internal CompilerFlagChunkForCodeSense Take(List<string> flags)
			{
				var chunk = new CompilerFlagChunkForCodeSense(flags);
				if (_Known.TryGetValue(chunk, out var known))
					return known;
				_Known[chunk] = chunk;
				return chunk;
			}

			public void Dispose()
			{
				_Known.Clear();
			}
		}

		/// <summary>
		/// A file's flag set as BuildCompilerFlagChunk makes it.
		/// </summary>
		public class CompilerFlagChunk
		{
			public readonly CompilerFlagChunkForCodeSense Flags;

			/// <summary>
			/// The command line gave nothing to go by; the file is better left with the defaults.
			/// </summary>
			public readonly bool IsSuspicious;

			public CompilerFlagChunk(CompilerFlagChunkForCodeSense flags, bool isSuspicious)
			{
				Flags = flags;
				IsSuspicious = isSuspicious;
			}

			/// <summary>
			/// The file's flags that the defaults do not have, in their order: what a per-file
			/// configuration adds on top of the defaults (no set where it adds nothing). A path
			/// option written as two arguments ("-I", "inc") is compared and kept as one.
			/// </summary>
			public CompilerFlagsForCodeSense GetText(CompilerFlagChunkForCodeSense defaults)
			{
				var known = new HashSet<string>(Units(defaults?.Flags ?? new string[0]).Select(u => string.Join("\n", u)));
				var extra = Units(Flags.Flags).Where(u => !known.Contains(string.Join("\n", u))).SelectMany(u => u).ToArray();
				return extra.Length == 0 ? new CompilerFlagsForCodeSense() : new CompilerFlagsForCodeSense(new CompilerFlagChunkForCodeSense(extra));
			}

			static IEnumerable<string[]> Units(string[] flags)
			{
				for (int i = 0; i < flags.Length; i++)
				{
					if (PathOptions.Contains(flags[i]) && i + 1 < flags.Length)
						yield return new[] { flags[i], flags[++i] };
					else
						yield return new[] { flags[i] };
				}
			}
		}
	}
}
