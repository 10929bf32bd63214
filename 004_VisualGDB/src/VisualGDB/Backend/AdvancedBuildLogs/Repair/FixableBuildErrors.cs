using System.Collections.Generic;

namespace VisualGDB.Backend.AdvancedBuildLogs.Repair
{
	/// <summary>
	/// The errors of a failed build that fixes can be offered for: the symbols the linker did not
	/// find, with the fixes that the analyses (LibraryResolver, FrameworkFixProvider) assign to
	/// each, and the project and target the build was for.
	/// </summary>
	internal class FixableBuildErrors
	{
		public PathSegments Context;
		public BspContext EmbeddedProjectSubsystem;
		public BuildTarget3 Project;
		/// <summary>
		/// The target that was built; null for the whole project.
		/// </summary>
		public string SpecificTargetName;
		public UndefinedSymbol[] UndefinedSymbols;

		public class UndefinedSymbol
		{
			public string Name;
			/// <summary>
			/// Null or empty while no analysis found a fix.
			/// </summary>
			public FixAction[] AvailableFixes;
		}

		/// <summary>
		/// One change that would resolve errors. Key tells fixes apart: two fixes with equal keys
		/// do the same.
		/// </summary>
		public abstract class FixAction
		{
			public readonly object Key;
			public string Summary;

			protected FixAction(object key)
			{
				Key = key;
			}

			/// <summary>
			/// The settings the fix would change, for the user to review.
			/// </summary>
			public abstract FixDetail[] ComputeDetails();

			/// <summary>
			/// Applies the fix to the project; a fix that applies others of the set with it (all
			/// of its kind in one project update) removes them from fixes.
			/// </summary>
			internal abstract void Apply(PathSegments context, BuildTarget3 target, HashSet<FixAction> fixes);
		}

		public class FixDetail
		{
			public string Name;
			public string Value;
			public bool IsBoolean;
			public bool BooleanValue;
		}
	}
}
