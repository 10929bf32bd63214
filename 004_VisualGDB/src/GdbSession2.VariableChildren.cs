/*
 * Lists the children of a GDB variable object with the MI command -var-list-children and returns
 * them as new VariableObject entries. When the variable has more children than sliceThreshold, it
 * builds a GDB array-slice expression of count elements from start, caches that slice variable by
 * start, and lists the slice's children instead. Otherwise it sends a ranged request. If that
 * fails, it retries without a range and records that ranges are unsupported for later calls. With
 * a "map" display hint, each key child labels the value child that follows it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Windows;
using System.Windows.Interop;
using VisualGDBExtensibility;
using MeldeTia.Tools;

public partial class GdbSession2 : GdbSession
{
    /// <summary>
    /// start is by reference because it may be reset to 0. Returns null when both requests fail or
    /// the children value is neither a list nor a tuple, and an empty list when numchild is missing
    /// or not positive.
    /// </summary>
    public System.Collections.Generic.List<GdbSession2.VariableObject> ListChildren(GdbSession2.VariableObject variable, ref int start, int count, bool simpleValues = true, int sliceThreshold = 0)
    {
        string range;
        MiOutput.MiResponse result;
        bool sliced;
        string sliceExpression;
        GdbSession2.VariableObject slice;
        System.Collections.IEnumerable items;
        string options = "";
        if (simpleValues)
        {
            if (this.Settings.Features.SimpleValuesFlagSupported)
                options = " --simple-values";
        }

        // Example: start 10 and count 5 give " 10 15".
        range = string.Format(" {0} {1}", start, start + count);
        // A negative count requests every child, so no range is sent.
        if (this.expandState.NoRangeSupport || count < 0)
            range = "";

        result = null;
        sliced = false;
        if (sliceThreshold > 0)
        {
            if (variable.Info.Result.ChildCount > sliceThreshold)
            {
                if (count >= 0)
                {
                    string path = this.GetVariablePath(variable);
                    if (path != null)
                    {
                        // Example: path "arr", start 100 and count 50 give "(*((arr) + 100))@50",
                        // a 50-element artificial array beginning at element 100.
                        sliceExpression = string.Format("(*(({0}) + {1}))@{2}", path, start, count);
                        if (variable.Slices == null)
                        {
                            variable.Slices = new System.Collections.Generic.Dictionary<int, GdbSession2.VariableObject>();
                        }

                        // Slices are cached by their start index, so expanding the same block
                        // again reuses its variable object. A failed creation stores null and is
                        // tried again next time.
                        slice = MeldeTia.Tools.DataExtensions.GetOrDefault<int, GdbSession2.VariableObject>(variable.Slices, start);
                        if (slice == null)
                        {
                            string error;
                            variable.Slices[start] = slice = CreateVariable(sliceExpression, variable.Target, variable.FrameLevel, out error, null);
                        }

                        if (slice != null)
                        {
                            result = this.ExecuteDoneCommand(
                                "-var-list-children" + options + " " + slice.Name, default(CommandOptions2));
                            sliced = true;
                        }
                    }
                }
            }
        }

        if (result == null)
        {
            result = this.ExecuteDoneCommand(
                "-var-list-children" + options + " " + variable.Name + range, default(CommandOptions2));
        }

        // Reached when the ranged request failed. If the unranged request then succeeds, the range
        // is taken to be the cause and is not sent again.
        if (result == null)
        {
            result = this.ExecuteDoneCommand("-var-list-children" + options + " " + variable.Name, default(CommandOptions2));
            if (result == null)
                return null;
            this.expandState.NoRangeSupport = true;
        }

        // Without range support all children come back from the first, so the caller must index
        // from 0; a slice already begins at start.
        if (this.expandState.NoRangeSupport && !sliced)
            start = 0;
        System.Collections.Generic.List<GdbSession2.VariableObject> list =
            new System.Collections.Generic.List<GdbSession2.VariableObject>();
        if (result.Results.GetInt("numchild", -1) <= 0)
            return list;
        MiOutput.MiValue children = result.GetValue("children");
        if (children is MiOutput.MiList)
            items = ((MiOutput.MiList) children).Items;
        else if (children is MiOutput.MiTuple)
            items = ((MiOutput.MiTuple) children).Items;
        else
            return null;

        bool isMap = result.GetValue("displayhint")?.AsString() == "map";
        string mapKey = null;
        foreach (object item in items)
        {
            MiOutput.MiTuple child = ((MiOutput.MiInstruction) item).Value as MiOutput.MiTuple;
            if (child != null)
            {
                string name = child.GetString("name");
                string expression = child.GetString("exp");
                // Slice children are numbered from 0, so start is added back to show the real
                // index. Example: start 100 and exp "3" give "103".
                if (sliced && int.TryParse(expression, out int index))
                {
                    int absoluteIndex = start + index;
                    expression = absoluteIndex.ToString();
                }

                if (name != null)
                {
                    if (expression == null)
                        expression = GdbSession2.AnonymousStructLabel;
                    // In a map, the first child of each pair is the key. Its value becomes the
                    // "[key]" label of the next child and is not added itself.
                    if (isMap && mapKey == null)
                    {
                        mapKey = "[" + child.GetString("value") + "]";
                    }
                    else
                    {
                        // The GDB object name is kept for later commands, while the display
                        // expression is the map key or exp.
                        GdbSession2.VariableObject childVariable = new GdbSession2.VariableObject(this, name, mapKey ?? expression, false,
                            variable.Target, variable.FrameLevel, child);
                        mapKey = null;
                        childVariable.Info.Type = child.GetString("type");
                        childVariable.Info.Result = new GdbSession2.VariableResult(child);
                        childVariable.Info.Value = child.GetString("value");
                        list.Add(childVariable);
                    }
                }
            }
        }

        return list;
    }
}
