/*
 * Defines the model that the parser fills and the three-valued condition engine that decides which
 * files apply. Components, bundles and APIs hold FileSets. A BuildContext supplies macro values
 * and the list of selected components, and an EvaluationContext carries it through
 * ConditionDefinition.Evaluate. That method combines Requirements, Alternatives and Exclusions
 * into true, false or null for undecided. Results are cached per condition id in the BuildContext,
 * and VisitedConditions cuts cycles. FileSet.SelectActive uses those results to list resolved file
 * paths.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.IO;
using BSPEngine;
using MeldeTia.Tools;
using VisualGDB.Backend.Embedded.Keil;

public partial class PackageDescription	// CMSIS package parser
{
	//http://www.keil.com/dd2/Packs/SchemaDocumentation/cdefault.htm
	public readonly string PortableRoot;	//Possibly with macros
	/// <summary>
	/// Absolute package directory; ResolvePath compares it with EvaluationContext.BasePath to
	/// choose between a BSP-relative path and a PortableRoot path.
	/// </summary>
	public readonly string FullPath;
	public readonly string PackageName;
	/// <summary>
	/// Fourth and last hierarchy level the parser reads.
	/// </summary>
	public const string VariantKey = "Cvariant";

	/// <summary>
	/// Holds a component's C-attributes by name. A default instance has a null Values, which is why
	/// callers check for null; when keys repeat, the last pair wins.
	/// </summary>
	public struct ComponentAttributes
	{
		public Dictionary<string, string> Values;

		public ComponentAttributes(IEnumerable<KeyValuePair<string, string>> attrs)
		{
			Values = new Dictionary<string, string> ();
			foreach (var kv in attrs)
				Values [kv.Key] = kv.Value;
		}
	}

	public struct ComponentKey
	{
		public readonly string ClassName, GroupName;

		public ComponentKey(string cls, string group)
		{
			ClassName = cls;
			GroupName = group;
			// An empty group is stored as null, so IsComplete treats a missing group and an empty
			// one alike; ToString then gives "Class/".
			if (GroupName == "")
				GroupName = null;
		}

		public bool IsComplete => !string.IsNullOrEmpty(ClassName) && !string.IsNullOrEmpty(GroupName);

		//https://developer.arm.com/open-source/cmsis-pack/web/keil-rte/, https://github.com/ARM-software/CMSIS-Driver/blob/master/ARM.CMSIS.pdsc, https://www.keil.com/pack/doc/compiler/RteComponent/html/group__rte__pack__use.html
		public override string ToString() => ClassName + "/" + GroupName;
	}


	public class ApiDefinition			// <api> element
	{
		public ComponentKey Key;
		public readonly FileSet Files;
		public string Version2;
		public bool Exclusive;
		public ApiDefinition(PackageDescription owner) => Files = new FileSet(owner);
		public override string ToString() => Key.ToString();
	}

	/// <summary>
	/// Fields shared by &lt;component&gt; and &lt;bundle&gt;; Hierarchy, Name, Attributes and
	/// Condition are filled by ParseCommon.
	/// </summary>
	public class ComponentBase					// Common part of <component> and <bundle>
	{
		public string[] Hierarchy;
		public ComponentAttributes Attributes;
		public ConditionDefinition Condition;
		public string Name;

		public string Version { get; set; }
		public string Description { get; set; }
		public string URL { get; set; }

		public readonly PackageDescription Owner;

		public ComponentBase(PackageDescription owner) => this.Owner = owner;
		public override string ToString() => Name;
	}

	public struct FileEntry
	{
		public string FileName;
		public string Category;
		public string Select;
		public ConditionDefinition Condition;

		public bool IsTemplate => Category == "template";
		public bool IsConfig => Category == "config";

		/// <summary>
		/// True only when a condition exists and evaluates to false. SelectActive drops such
		/// entries, so entries with no condition, a true result or an undecided null result stay
		/// in.
		/// </summary>
		public bool IsEnabled(EvaluationContext context) => Condition != null && Condition.Evaluate(context) == false;
	}

	public class FileSet
	{
		public readonly PackageDescription Owner;
		public List<FileEntry> SourceFiles = new List<FileEntry>(), HeaderFiles = new List<FileEntry>(), LibraryFiles = new List<FileEntry>();
		public FileSet(PackageDescription owner) => this.Owner = owner;

		public string ResolvePath(string path, EvaluationContext context)
		{
			// When the build's base path is this package's own directory, files are addressed
			// under $$SYS:BSP_ROOT$$: "Src\a.c" becomes "$$SYS:BSP_ROOT$$/Src/a.c". Otherwise they
			// go under PortableRoot. A null BasePath never compares equal, so PortableRoot is used
			// for it.
			if (StringComparer.InvariantCultureIgnoreCase.Compare(Owner.FullPath, context.BasePath) == 0)
				return "$$SYS:BSP_ROOT$$/" + path.Replace('\\', '/');
			else
				return (Owner.PortableRoot + "/" + path).Replace('\\', '/');
		}

		/// <summary>
		/// Template and config files are never returned, whatever their condition.
		/// </summary>
		public IEnumerable<string> SelectActive(IEnumerable<FileEntry> list, EvaluationContext context) => list.Where(d => !d.IsTemplate && !d.IsConfig && !d.IsEnabled (context)).Select(d => ResolvePath(d.FileName, context));
	}

	public class SingleComponent : ComponentBase				// Complete component/subcomponent definition from the <component> element
	{
		public readonly ComponentBundle Bundle;
		public FileSet Files;
		public ApiDefinition Api;
		public string RteComponentsHeader;
		public bool IsDefaultVariant;
		public int MaxInstances;
		public string HierarchyPath => string.Join("->", Hierarchy ?? new string[0]);
		/// <summary>
		/// Read from the component's own attribute dictionary, which already includes values
		/// inherited from its bundle.
		/// </summary>
		public ComponentKey ComponentKey => new ComponentKey(Attributes.Values?.GetOrDefault("Cclass"), Attributes.Values?.GetOrDefault("Cgroup"));

		public SingleComponent(PackageDescription owner, ComponentBundle bundle) : base(owner)
		{
			Bundle = bundle;
			Files = new FileSet(owner);
		}
	}

	public class ComponentBundle : ComponentBase				// Component grouping element
	{
		public List<SingleComponent> Components = new List<SingleComponent>();
		public ComponentBundle(PackageDescription owner) : base(owner) { }
	}

	/// <summary>
	/// Carries the BuildContext into condition evaluation. Inverted is set for deny rows and
	/// reaches ComponentMatch.IsExclusive.
	/// </summary>
	public struct EvaluationContext
	{
		public readonly BuildContext Evaluator;
		public readonly bool Inverted;
		public readonly string BasePath;

		/// <summary>
		/// BasePath is normalised with GetFullPath; a path that can't be normalised leaves it null.
		/// </summary>
		public EvaluationContext(BuildContext evaluator, string basePath = null) : this(evaluator, false)
		{
			try
			{
				if (basePath != null)
					BasePath = Path.GetFullPath(basePath);
			}
			catch
			{ }
		}
		private EvaluationContext(BuildContext evaluator, bool inverted)
		{
			Evaluator = evaluator;
			Inverted = inverted;
			BasePath = null;
		}
		/// <summary>
		/// The copy keeps Evaluator and flips Inverted; BasePath comes out null.
		/// </summary>
		public EvaluationContext Invert() => new EvaluationContext(Evaluator, !Inverted);
	}

	public abstract class Condition2					// 'require', 'accept' or 'deny' element
	{
		//http://www.keil.com/pack/doc/CMSIS/Pack/html/pdsc_family_pg.html#pdsc_allow
		public class ConditionReference : Condition2	//Pure nested condition reference
		{
			public string Name;
			public ConditionDefinition Target;
			/// <summary>
			/// An unresolved reference is logged and yields null, undecided, rather than false.
			/// </summary>
			public override bool? Evaluate(EvaluationContext context)
			{
				if (Target == null)
				{
					context.Evaluator.LogMessage("Missing nested condition: " + Name);
					return null;
				}
				return Target.Evaluate(context);
			}

			public override string ToString() => "=> " + Name;
		}

		public class CompoundCondition : Condition2	//Component/API Condition: specifies values of the Cclass, Cgroup, Csub, Cvariant or Capiversion attribute of a component or subcomponent.
		{
			public struct AttributeCondition
			{
				public string AttributeName, AttributeValue;
				public Regex Pattern;
				public override string ToString() => AttributeName + " = " + (AttributeValue ?? Pattern?.ToString());
				/// <summary>
				/// A null value fails. An exact AttributeValue needs ordinal equality; otherwise
				/// the regex must match; an entry with neither fails.
				/// </summary>
				public bool IsSatisfiedBy(string value)
				{
					if (value == null)
						return false;
					if (AttributeValue != null)
					{
						if (AttributeValue != value)
							return false;
					}
					else if (Pattern != null)
					{
						if (!Pattern.IsMatch(value))
							return false;
					}
					else
						return false;
					return true;
				}
			}
			public readonly AttributeCondition[] Classifiers;
			public readonly AttributeCondition[] Filters;
			/// <summary>
			/// Names starting with C, such as Cclass or Cvariant, become Classifiers matched
			/// against components; the rest, such as Tcompiler, become Filters resolved as macros.
			/// </summary>
			public CompoundCondition(List<AttributeCondition> attributes)
			{
				Classifiers = attributes.Where(a => a.AttributeName.StartsWith("C")).ToArray();
				Filters = attributes.Where(a => !a.AttributeName.StartsWith("C")).ToArray();
			}
			public override string ToString() => string.Join(" && ", Classifiers.Concat(Filters).Select(a => a.ToString()).ToArray());

			/// <summary>
			/// Every filter must resolve to a value that satisfies it, or the result is false; a
			/// row that has only filters is then true.
			/// </summary>
			public override bool? Evaluate(EvaluationContext context)
			{
				foreach (var a in Filters)
				{
					var val = context.Evaluator.ResolveMacro(a.AttributeName);
					if (val == null)
						return false;
					if (!a.IsSatisfiedBy(val))
						return false;
				}
				//Component/API conditions (Cclass, Cgroup, Csub, Cvariant or Capiversion attributes) get applied to the Selected component configuration
				if (Classifiers.Length > 0)
				{
					if (context.Evaluator.TryMatchComponent(Classifiers, context))
						return true;
					else
						return null;	//Not false, but undecided
				}
				return true;
			}
		}
		public abstract bool? Evaluate(EvaluationContext context);
	}

	public class ConditionDefinition 	// <condition> element
	{
		//http://www.keil.com/pack/doc/CMSIS/Pack/html/pdsc_family_pg.html#element_condition
		public List<Condition2> Requirements = new List<Condition2>();

		public List<Condition2> Alternatives = new List<Condition2>();
		public List<Condition2> Exclusions = new List<Condition2>();

		public string Id;
		public string Description2;

		public override string ToString() => Id;

		/// <summary>
		/// Alternatives are OR-ed, starting from false. Unless that gives false, Requirements and
		/// inverted Exclusions are then AND-ed into the result. A null Id or a cycle yields null.
		/// </summary>
		public bool? Evaluate(EvaluationContext context)
		{
			BuildContext settings = context.Evaluator;
			if (Id == null)
				return null;
			// Meeting an id already on the current evaluation path means a cycle, so null is
			// returned instead of recursing without end.
			if (settings.VisitedConditions.Contains(Id))
			{
				settings.LogMessage("Circular condition loop: " + string.Join(" => ", settings.VisitedConditions.ToArray()));
				return null;
			}
			bool? result;

			// Cached results, null included, are reused unless IsEvaluating is set.
			if (!settings.IsEvaluating && settings.ConditionCache.TryGetValue(Id, out result))
				return result;

			try
			{
				settings.VisitedConditions.Add(Id);

				if (Alternatives.Count > 0)
				{
					result = false;
					foreach (var expr in Alternatives)
					{
						var prev = result;
						var val = expr.Evaluate(context);
						// Three-valued OR: any true wins, else null if any row was null, else
						// false. Example: rows false, null, false give null.
						result = prev == true || (val != true && prev == null) ? prev : val; 
						if (result == true)
							break;
					}
				}
				else
					result = true;

				if (result != false)	//Undecided | true
				{
					foreach (var a in Requirements)
					{
						var prev = result;
						var val = a.Evaluate(context);
						// Three-valued AND: any false wins, else null if any row was null, else
						// true. Example: starting from true, rows true then null give null.
						result = prev == true || (val != true && prev == null) ? val : prev;
						if (result == false)
							break;
					}
					foreach (var d in Exclusions)
					{
						var prev = result;
						// Each deny row is evaluated in the inverted context and negated; negating
						// null keeps null, so a single deny row that holds makes the whole result
						// false.
						var val = !d.Evaluate(context.Invert());
						result = prev == true || (val != true && prev == null) ? val : prev;
						if (result == false)
							break;
					}
				}

				settings.ConditionCache[Id] = result;
				return result;
			}
			finally
			{
				// Removing the id on exit lets sibling branches evaluate the same condition again
				// without a false cycle report.
				settings.VisitedConditions.Remove(Id);
			}
		}
	}

	public class BuildContext
	{
		private bool isEvaluating;
		public bool IsEvaluating { get=>isEvaluating; private set=>isEvaluating=value; }
		/// <summary>
		/// With trackSelections, component lookups are recorded in ResolvedSelections; without it
		/// that list stays null and nothing is recorded.
		/// </summary>
		internal BuildContext(KeilComponentTree.ComponentConfiguration source, ToolchainSubtype subtype, bool trackSelections = false)
		{
			this.source = source;
			this.subtype = subtype;
			if (trackSelections)
				ResolvedSelections = new List<ComponentMatch>();
		}
		public HashSet<string> VisitedConditions = new HashSet<string>();
		public Dictionary<string, bool?> ConditionCache = new Dictionary<string, bool?>();

		public EvaluationContext CreateContext() => new EvaluationContext(this, null);

		/// <summary>
		/// The copy shares the same ConditionCache dictionary and source configuration but gets its
		/// own VisitedConditions. Its subtype stays at the default, and ResolvedSelections is null.
		/// </summary>
		public BuildContext(BuildContext other)
		{
			ConditionCache = other.ConditionCache;
			source = other.source;
		}

		public void LogMessage(string error) => Diagnostics2.Log.Info(error);

		/// <summary>
		/// Tcompiler always resolves to ARMCC, and Toptions to AC5 or AC6 by toolchain subtype.
		/// Every other name, including Toptions for another subtype, goes to the component
		/// configuration.
		/// </summary>
		public string ResolveMacro(string name)
		{
			if (name == null)
				return null;

			if (name == "Tcompiler")
				return "ARMCC";
			
			if (name == "Toptions")
			{
				if (subtype == ToolchainSubtype.ArmCc5)
					return "AC5";
				if (subtype == ToolchainSubtype.ArmCc6)
					return "AC6";
			}

			return source.GetMCUMacro(name);
		}

		readonly KeilComponentTree.ComponentConfiguration source;
		readonly ToolchainSubtype subtype;

		/// <summary>
		/// Candidates for classifier matching; when null, no component matches.
		/// </summary>
		public SingleComponent[] ComponentsArray;
		public bool SkipUnmatched;

		internal bool TryMatchComponent(Condition2.CompoundCondition.AttributeCondition [] selectors, EvaluationContext context)
		{
			// The inverted flag marks a lookup made while evaluating a deny row.
			var cond = new ComponentMatch(selectors, context.Inverted);
			var matched = ComponentsArray?.FirstOrDefault(cond.Matches);
			bool ok = matched != null;
			// Matched selections are always recorded. Unmatched ones are recorded only when
			// SkipUnmatched is false.
			if (ok || !SkipUnmatched)
				ResolvedSelections?.Add(cond);
			return ok;
		}

		public readonly List<ComponentMatch> ResolvedSelections;

		/// <summary>
		/// Clears recorded selections and cached results so conditions are evaluated again;
		/// VisitedConditions is left as it is.
		/// </summary>
		public void Reset()
		{
			ResolvedSelections?.Clear();
			ConditionCache?.Clear();
		}

		public struct ComponentMatch
		{
			public readonly Condition2.CompoundCondition.AttributeCondition[] Criteria;
			public readonly bool IsExclusive;
			public ComponentMatch(Condition2.CompoundCondition.AttributeCondition[] selectors, bool exclusive)
			{
				Criteria = selectors;
				IsExclusive = exclusive;
			}

			/// <summary>
			/// Only exact Cclass and Cgroup values count. A missing one, or one given as a mask,
			/// yields the default key with both names null.
			/// </summary>
			public ComponentKey ToComponentKey()
			{
				string cls = Criteria.FirstOrDefault(s => s.AttributeName == "Cclass").AttributeValue;
				string group = Criteria.FirstOrDefault(s => s.AttributeName == "Cgroup").AttributeValue;
				if (cls != null && group != null)
					return new ComponentKey(cls, group);
				return default(ComponentKey);
			}

			public bool Matches(SingleComponent cmp)
			{
				var options = cmp.Attributes.Values;
				if (options == null)
					return false;
				foreach (var sel in Criteria)
				{
					string val = options.GetOrDefault(sel.AttributeName);
					// For Capiversion and Cversion, an exact required value is checked through
					// VersionComparer as a minimum rather than for equality; a masked version
					// falls through to IsSatisfiedBy.
					if (sel.AttributeName == "Capiversion" || sel.AttributeName == "Cversion")
					{
						if(sel.AttributeValue != null)
						{
							if (VersionComparer.Compare(val, sel.AttributeValue, false) >= 0)
								continue;
							else
								return false;
						}
					}
					if (!sel.IsSatisfiedBy(val))
						return false;
				}
				return true;
			}
		}
	}
}
