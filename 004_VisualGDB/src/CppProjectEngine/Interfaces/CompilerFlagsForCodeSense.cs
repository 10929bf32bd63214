/*
 * Holds compiler flags as ordered chunks (CompilerFlagChunkForCodeSense) and as ordered groups of
 * chunks (CompilerFlagsForCodeSense). Both types have value equality and cached hashes. A chunk
 * owns one string array, built from a sequence or by joining an array with another chunk's flags.
 * A group holds an array of chunks, can append a chunk into a new group, and can flatten all its
 * flags back into one chunk. Equality in both types depends on order, rejects early when hashes
 * differ, and treats an empty object as equal to null.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CppProjectEngine.Interfaces
{
	public class CompilerFlagChunkForCodeSense
	{
		public readonly string[] Flags;

		/// <summary>
		/// Two null arrays are equal to each other and to nothing else; otherwise the lengths are
		/// compared, then each position with ordinal string equality.
		/// </summary>
		public static bool ArraysEqual(string[] left, string[] right)
		{
			if (left == null || right == null)
				return left == null && right == null;
			if (left.Length != right.Length)
				return false;
			for (int i = 0; i < left.Length; i++)
				if (left[i] != right[i])
					return false;
			return true;
		}

		/// <summary>
		/// Whichever side is non-null runs the instance Equals, so an empty chunk compared with
		/// null gives true.
		/// </summary>
		public static bool Equals(CompilerFlagChunkForCodeSense left, CompilerFlagChunkForCodeSense right)
		{
			if (left == null && right == null)
				return true;
			if (left != null)
				return left.Equals(right);
			return right.Equals(left);
		}

		/// <summary>
		/// A null sequence becomes an empty array, so Flags is never null after this constructor.
		/// </summary>
		public CompilerFlagChunkForCodeSense(IEnumerable<string> flags)
		{
			Flags = (flags != null) ? flags.ToArray() : null;
			if (Flags == null)
				Flags = new string[0];
		}

		/// <summary>
		/// The array's flags come before the chunk's, and a null on either side adds nothing:
		/// {"-O2"} joined with a chunk of {"-g"} gives {"-O2","-g"}.
		/// </summary>
		public CompilerFlagChunkForCodeSense(string[] left, CompilerFlagChunkForCodeSense right)
		{
			var leftArray = left;
			if (left == null)
				leftArray = new string[0];

			var rightArray = right?.Flags;
			if (rightArray == null)
				rightArray = new string[0];

			Flags = leftArray.Concat(rightArray).ToArray();
		}

		/// <summary>
		/// Same as the previous constructor but with the chunk's flags first.
		/// </summary>
		public CompilerFlagChunkForCodeSense(CompilerFlagChunkForCodeSense left, string[] right)
		{
			var leftArray = left?.Flags;
			if (leftArray == null)
				leftArray = new string[0];
			Flags = leftArray.Concat(right ?? new string[0]).ToArray();
		}

		int? _CachedHashCode;

		public override int GetHashCode()
		{
			if (!_CachedHashCode.HasValue)
			{
				// Each flag's hash is multiplied by a factor that grows sevenfold per position
				// (91, 637, 4459, ...) and XOR-ed in, so reordered flags usually hash differently;
				// products wrap on overflow and an empty chunk hashes to 0.
				int acc = 0;
				int shift = 13;
				if (Flags != null)
					foreach (var f in Flags)
						acc ^= f.GetHashCode() * (shift = (shift * 7));
				_CachedHashCode = acc;
			}
			return _CachedHashCode.Value;
		}

		public bool IsEmpty
		{
			get
			{
				return Flags == null || Flags.Length == 0;
			}
		}

		public override bool Equals(object obj)
		{
			if (this == obj)
				return true;
			// Null counts as equal to a chunk with no flags.
			if (obj == null)
				return IsEmpty;
			var rs = obj as CompilerFlagChunkForCodeSense;
			if (rs != null)
			{
				if (GetHashCode() != rs.GetHashCode())
					return false;
				if (!ArraysEqual(Flags, rs.Flags))
					return false;
				return true;
			}
			return false;
		}

		public CompilerFlagsForCodeSense ToFlagCollection()
		{
			return new CompilerFlagsForCodeSense(this);
		}
	}

	public class CompilerFlagsForCodeSense
	{
		public readonly CompilerFlagChunkForCodeSense[] Sets;

		int? _CachedHashCode;

		public bool IsEmpty
		{
			get
			{
				// Only chunks are counted, so a group holding one flagless chunk is not empty.
				return Sets.Length == 0;
			}
		}

		public CompilerFlagsForCodeSense(params CompilerFlagChunkForCodeSense[] sets)
		{
			// Keeps the passed array itself rather than a copy; null becomes an empty array.
			Sets = sets ?? new CompilerFlagChunkForCodeSense[0];
		}

		public string[] AllFlags
		{
			get
			{
				var rs = new List<string>();
				foreach (var set in Sets)
					rs.AddRange(set.Flags);
				return rs.ToArray();
			}
		}

		public override int GetHashCode()
		{
			if (!_CachedHashCode.HasValue)
			{
				// The running value is multiplied by 123 and XOR-ed with each chunk hash times
				// 456, so chunk order changes the result.
				int acc = 0;
				if (Sets != null)
					foreach (var set in Sets)
						acc = (acc * 123 ^ set.GetHashCode() * 456);
				_CachedHashCode = acc;
			}
			return _CachedHashCode.Value;
		}

		public override bool Equals(object obj)
		{
			if (this == obj)
				return true;
			if (obj == null)
				return IsEmpty;
			var rs = obj as CompilerFlagsForCodeSense;
			if (rs != null)
			{
				if (GetHashCode() != rs.GetHashCode())
					return false;
				// Chunks are compared position by position with the chunk Equals.
				if (Sets.Length != rs.Sets.Length)
					return false;
				for (int i = 0; i < Sets.Length; i++)
					if (!Sets[i].Equals(rs.Sets[i]))
						return false;
				return true;
			}
			return false;
		}

		public CompilerFlagsForCodeSense Concat(CompilerFlagChunkForCodeSense right)
		{
			// Builds a new array one slot longer, so this group stays unchanged.
			var rs = new CompilerFlagChunkForCodeSense[Sets.Length + 1];
			for (int i = 0; i < Sets.Length; i++)
				rs[i] = Sets[i];
			rs[Sets.Length] = right;
			return new CompilerFlagsForCodeSense(rs);
		}

		public CompilerFlagChunkForCodeSense MergeToSingleSet()
		{
			return new CompilerFlagChunkForCodeSense(AllFlags);
		}
	}
}
