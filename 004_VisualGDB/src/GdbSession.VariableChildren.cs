/*
 * Lists the children of a GDB/MI variable object and counts them lazily. When a parent has more
 * children than MaxChildren, a slice expression "(*(path + start))@size" is made into a variable,
 * cached per start index on the parent, and its children are listed with numeric names shifted
 * back by the start. Otherwise an index range is passed. If the ranged listing fails, the listing
 * is retried without a range and the session is flagged so later calls omit it.
 */
using MeldeTia.Tools;

public partial class GdbSession : GdbDebugger
{
	public System.Collections.Generic.List<GdbSession.VariableObject> ListChildren(GdbSession.VariableObject parent, ref int StartingIndexForArrays, int SizeForArrays, bool simpleValues = true, int MaxChildren = 0)
	{
		string Flags = "";
		if (simpleValues)
		{
			if (this.settings.Features.SimpleValuesFlagSupported)
				Flags = " --simple-values";
		}
		// The range runs from start to start plus size, so start 10 with size 5 gives " 10 15".
		string StartingIndex = string.Format(" {0} {1}", StartingIndexForArrays, StartingIndexForArrays + SizeForArrays);
		if (this.evaluationOptions.HasModernArraySlices)
			StartingIndex = "";
		MiOutput.MiRecord list = null;
		bool CorrectIndices = false;
		// An unknown count of -1 never exceeds a positive cap, so this path needs a known child
		// count.
		if (MaxChildren > 0 && parent.Cache.NumberOfChildren > MaxChildren)
		{
			string path = this.GetPathExpression(parent);
			if (path != null)
			{
				string MacroPath = string.Format("(*(({0}) + {1}))@{2}", path, StartingIndexForArrays, SizeForArrays);
				if (parent.m_CachedSliceChildren == null)
					parent.m_CachedSliceChildren = new System.Collections.Generic.Dictionary<int, GdbSession.VariableObject>();
				// The slice variable for a starting index is created once and reused on later
				// calls for the same page.
				GdbSession.VariableObject desc = parent.m_CachedSliceChildren.GetOrDefault(StartingIndexForArrays);
				string ErrorText;
				if (desc == null)
					parent.m_CachedSliceChildren[StartingIndexForArrays] = desc = this.CreateVariable(MacroPath, parent.threadID, parent.stackFrame, out ErrorText, null);
				if (desc != null)
				{
					list = ExecMiCommand("-var-list-children{0} {1}", Flags, desc.internalVarName);
					// Slice children are numbered from 0, so their expressions are offset below.
					CorrectIndices = true;
				}
			}
		}
		if (list == null)
			list = ExecMiCommand("-var-list-children{0} {1}{2}", Flags, parent.internalVarName, StartingIndex);
		// A successful retry without a range sets the flag that drops the range from later calls.
		if (list == null)
		{
			list = ExecMiCommand("-var-list-children{0} {1}", Flags, parent.internalVarName);
			if (list == null)
				return null;
			this.evaluationOptions.HasModernArraySlices = true;
		}
		// An unranged listing begins at element 0, so the caller's start index is reset through
		// the ref parameter.
		if (evaluationOptions.HasModernArraySlices && !CorrectIndices)
			StartingIndexForArrays = 0;

		var results = new System.Collections.Generic.List<GdbSession.VariableObject>();

		// A missing numchild reads as -1 and yields an empty list rather than null.
		if (list.Results.FindInt("numchild", -1) <= 0)
			return results;

		var members = list.Find("children");
		System.Collections.IEnumerable items;
		if (members is MiOutput.MiList)
			items = (members as MiOutput.MiList).Values;
		else if (members is MiOutput.MiTuple)
			items = (members as MiOutput.MiTuple).Items;
		else
			return null;

		foreach (object item in items)
		{
			var obj = ((MiOutput.MiNamedResult)item).Value as MiOutput.MiTuple;
			if (obj == null)
				continue;
			string name = obj.Get("name");
			string exp = obj.Get("exp");
			int i;
			if (CorrectIndices && int.TryParse(exp, out i))
			{
				// With a start of 100, slice child "3" becomes "103".
				int k = StartingIndexForArrays + i;
				exp = k.ToString();
			}
			if (name == null)
				continue;
			if (exp == null)
				exp = "";
			var des = new GdbSession.VariableObject(this, name, exp, false, parent.threadID, parent.stackFrame);
			des.Cache.Type = obj.Get("type");
			des.Cache.NumberOfChildren = obj.FindInt("numchild", -1);
			des.Cache.DisplayValue = obj.Get("value");
			results.Add(des);
		}
		return results;
	}

	public int GetChildCount(GdbSession.VariableObject desc)
	{
		// A value of -1 means the count is not yet known, and a failed query caches 0 so it is not
		// asked again.
		if (desc.Cache.NumberOfChildren == -1)
		{
			MiOutput.MiRecord o = ExecMiCommand("-var-info-num-children {0}", desc.internalVarName);
			if (o == null)
				desc.Cache.NumberOfChildren = 0;
			else
				desc.Cache.NumberOfChildren = o.Results.FindInt("numchild", 0);
		}
		return desc.Cache.NumberOfChildren;
	}
}
