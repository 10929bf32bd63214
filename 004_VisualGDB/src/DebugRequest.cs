/*
 * Turns a JSON debug request into a DebugRequest object. Parse reads the top-level mode, optional
 * step parameters and three lists (breakpoints, subroutine triggers and subroutines) into
 * dictionaries keyed by ID, and the nested types hold the parsed data. Enum-valued fields are
 * matched by name, ignoring case, and fall back to a default when the lookup yields null. The
 * request mode and breakpoint mode have no default and throw instead. Triggers and breakpoints
 * point at subroutines only through SubroutineId strings, which Parse never checks against the
 * Subroutines dictionary.
 */
using System;
using System.Collections.Generic;
using static ZalmeZa.FileFormats.JSONObject;

public class DebugRequest
{
    public RequestMode Mode;
    public StepSettings2? StepSettings;

    /// <summary>
    /// Returns null when the text does not parse to a JSON object and throws when the mode is
    /// missing or unknown. Otherwise it returns a request whose dictionaries may be empty. List
    /// entries that are not objects are skipped by OfType, not reported.
    /// </summary>
    public static DebugRequest Parse(string json)
    {
        var root = JsonReader.ParseIgnoringComments(json) as Dictionary;
        if (root == null)
            return null;
        var request = new DebugRequest();
        var mode = root.TryGetString("mode");
        // Accepts a request wrapped in a single outer key: for {"request": {"mode": "Step"}} the
        // nested object becomes root, and every later lookup reads from it. If that only value is
        // not an object, root is unchanged and the second lookup still finds no mode, so the next
        // check throws.
        if (mode == null && root.Contents.Count == 1)
        {
            var singleEntry = System.Linq.Enumerable.FirstOrDefault(root.Contents);
            if (singleEntry.Value is Dictionary nested)
                root = nested;
            mode = root.TryGetString("mode");
        }
        if (string.IsNullOrEmpty(mode))
            throw new Exception("Missing mode for the debug request");
        // Matching ignores case, so "step" and "STEP" both give RequestMode.Step.
        request.Mode = EnumNameLookup<RequestMode>.CaseInsensitiveLookup.ParseIgnoreCase(mode) ?? throw new Exception("Invalid request mode: " + mode);
        if (root.TryLookupValue("stepParameters") is Dictionary stepParameters)
            request.StepSettings = new StepSettings2(EnumNameLookup<StepSettings2.StepGranularity>.CaseInsensitiveLookup.ParseIgnoreCase(stepParameters.TryGetString("granularity")) ?? StepSettings2.StepGranularity.Line, EnumNameLookup<StepSettings2.StepKind>.CaseInsensitiveLookup.ParseIgnoreCase(stepParameters.TryGetString("stepMode")) ?? StepSettings2.StepKind.Over, EnumNameLookup<StepSettings2.EndConditionKind>.CaseInsensitiveLookup.ParseIgnoreCase(stepParameters.TryGetString("endCondition")) ?? StepSettings2.EndConditionKind.Unconditional, stepParameters.TryGetString("expression"), stepParameters.TryGetString("file"), stepParameters.TryGetInt32("line") ?? 0);
        if (root.TryLookupValue("breakpoints") is List breakpoints)
        {
            if (breakpoints.Contents != null)
            {
                foreach (var breakpointObj in System.Linq.Enumerable.OfType<Dictionary>(breakpoints.Contents))
                {
                    // The ID becomes the dictionary key, so it is required. A later breakpoint
                    // with the same ID replaces the earlier one.
                    var id = breakpointObj.TryGetString("id");
                    if (id == null)
                        throw new Exception("Found a breakpoint without an ID");
                    // Mode throws when it is absent or unknown, while IsEnabled defaults to true
                    // when isInitiallyEnabled is missing. Other absent keys leave null or 0.
                    var breakpoint = new Breakpoint2()
                    {
                        Id = id,
                        Mode = EnumNameLookup<Breakpoint2.BreakpointMode>.CaseInsensitiveLookup.ParseIgnoreCase(breakpointObj.TryGetString("mode")) ?? throw new Exception("Breakpoint '" + id + "' does not have a mode"),
                        File = breakpointObj.TryGetString("file"),
                        Line = breakpointObj.TryGetInt32("line") ?? 0,
                        AddressExpression = breakpointObj.TryGetString("addressExpression"),
                        SubroutineId = breakpointObj.TryGetString("subroutineId"),
                        IsEnabled = breakpointObj.TryGetBool("isInitiallyEnabled") ?? true,
                        StopDescription = breakpointObj.TryGetString("stopDescription")
                    };
                    request.Breakpoints[id] = breakpoint;
                }
            }
        }
        if (root.TryLookupValue("subroutineTriggers") is List triggers)
        {
            if (triggers.Contents != null)
            {
                foreach (var triggerObj in System.Linq.Enumerable.OfType<Dictionary>(triggers.Contents))
                {
                    // Modes are compared ignoring case. A missing or unknown mode leaves trigger
                    // null, and the entry is dropped without an error.
                    var triggerMode = triggerObj.TryGetString("mode");
                    SubroutineTrigger trigger = null;
                    if (string.Equals(triggerMode, "SourceRange", StringComparison.OrdinalIgnoreCase))
                    {
                        var sourceRange = new SubroutineTrigger.SourceRangeTrigger()
                        {
                            SourceFile = triggerObj.TryGetString("sourceFile"),
                        };
                        // lineRange is text such as "10-20" or "10..20", which gives Start 10 and
                        // End 20.
                        ParseRange(triggerObj.TryGetString("lineRange"), out sourceRange.Start, out sourceRange.End);
                        trigger = sourceRange;
                    }
                    else if (string.Equals(triggerMode, "AddressRange", StringComparison.OrdinalIgnoreCase))
                    {
                        var addressRange = new SubroutineTrigger.AddressRangeTrigger();
                        ParseRange(triggerObj.TryGetString("addressRange"), out addressRange.Start, out addressRange.End);
                        trigger = addressRange;
                    }
                    else if (string.Equals(triggerMode, "FunctionName", StringComparison.OrdinalIgnoreCase))
                    {
                        trigger = new SubroutineTrigger.FunctionNameTrigger()
                        {
                            FunctionName = triggerObj.TryGetString("functionName"),
                        };
                    }
                    if (trigger != null)
                    {
                        // These fields are shared by all three trigger kinds. FrameFilter defaults
                        // to 0, which is FrameFilterMode.Any.
                        trigger.Id = triggerObj.TryGetString("id");
                        trigger.SubroutineId = triggerObj.TryGetString("subroutineId");
                        trigger.FrameFilter = EnumNameLookup<SubroutineTrigger.FrameFilterMode>.CaseInsensitiveLookup.ParseIgnoreCase(triggerObj.TryGetString("frameFilter")) ?? 0;
                        // Triggers without an ID are dropped, and for a duplicate ID the last one
                        // wins.
                        if (trigger.Id != null)
                            request.SubroutineTriggers[trigger.Id] = trigger;
                    }
                }
            }
        }
        if (root.TryLookupValue("subroutines") is List subroutines)
        {
            if (subroutines.Contents != null)
            {
                foreach (var subroutineObj in System.Linq.Enumerable.OfType<Dictionary>(subroutines.Contents))
                {
                    // A subroutine without an ID is still parsed, including its steps, but the
                    // check further down keeps it out of the dictionary.
                    var subroutine = new Subroutine()
                    {
                        Id = subroutineObj.TryGetString("id"),
                    };
                    if (subroutineObj.TryLookupValue("steps") is List steps)
                    {
                        if (steps.Contents != null)
                        {
                            // Steps are appended in the order the JSON lists them, and
                            // unrecognised step names are skipped silently. Missing enum fields
                            // default to their first member (All, Byte, Absolute), and missing
                            // integers default to 0.
                            foreach (var stepObj in System.Linq.Enumerable.OfType<Dictionary>(steps.Contents))
                            {
                                var stepType = stepObj.TryGetString("step");
                                if (string.Equals(stepType, "RecordLocals", StringComparison.OrdinalIgnoreCase))
                                    subroutine.Steps.Add(new Step2.RecordLocalsStep()
                                    {
                                        FrameRange = EnumNameLookup<Step2.RecordLocalsStep.FrameRangeKind>.CaseInsensitiveLookup.ParseIgnoreCase(stepObj.TryGetString("frameRange")) ?? 0
                                    });
                                else if (string.Equals(stepType, "ReadMemory", StringComparison.OrdinalIgnoreCase))
                                    subroutine.Steps.Add(new Step2.ReadMemoryStep()
                                    {
                                        AddressExpression = stepObj.TryGetString("addressExpression"),
                                        SizeExpression = stepObj.TryGetString("sizeExpression"),
                                        ElementType = EnumNameLookup<Step2.ReadMemoryStep.ElementKind>.CaseInsensitiveLookup.ParseIgnoreCase(stepObj.TryGetString("elementType")) ?? 0
                                    });
                                else if (string.Equals(stepType, "RecordExpression", StringComparison.OrdinalIgnoreCase))
                                    subroutine.Steps.Add(new Step2.RecordExpressionStep()
                                    {
                                        Expression = stepObj.TryGetString("expression"),
                                        RecursionDepth = stepObj.TryGetInt32("recursionDepth") ?? 0
                                    });
                                else if (string.Equals(stepType, "EnableBreakpoint", StringComparison.OrdinalIgnoreCase))
                                    subroutine.Steps.Add(new Step2.EnableBreakpointStep()
                                    {
                                        BreakpointId = stepObj.TryGetString("breakpointId")
                                    });
                                else if (string.Equals(stepType, "DisableBreakpoint", StringComparison.OrdinalIgnoreCase))
                                    subroutine.Steps.Add(new Step2.DisableBreakpointStep()
                                    {
                                        BreakpointId = stepObj.TryGetString("breakpointId")
                                    });
                                else if (string.Equals(stepType, "SelectFrame", StringComparison.OrdinalIgnoreCase))
                                    subroutine.Steps.Add(new Step2.SelectFrameStep()
                                    {
                                        FrameLevel = stepObj.TryGetInt32("frameLevel") ?? 0,
                                        Mode = EnumNameLookup<Step2.SelectFrameStep.SelectFrameMode>.CaseInsensitiveLookup.ParseIgnoreCase(stepObj.TryGetString("mode")) ?? 0,
                                    });
                                else if (string.Equals(stepType, "StopUnconditionally", StringComparison.OrdinalIgnoreCase))
                                    subroutine.Steps.Add(new Step2.StopUnconditionallyStep()
                                    {
                                        Message = stepObj.TryGetString("message")
                                    });
                                else if (string.Equals(stepType, "StopIf", StringComparison.OrdinalIgnoreCase))
                                    subroutine.Steps.Add(new Step2.StopIfStep()
                                    {
                                        Expression = stepObj.TryGetString("expression"),
                                        Message = stepObj.TryGetString("message")
                                    });
                            }
                        }
                    }
                    // For duplicate subroutine IDs the last definition wins.
                    if (subroutine.Id != null)
                        request.Subroutines[subroutine.Id] = subroutine;
                }
            }
        }
        return request;
    }
    /// <summary>
    /// Splits on "-" or ".." and parses at most the first two pieces. Both outputs start at 0, so
    /// null or empty text gives 0 to 0, and a single number such as "7" sets only start.
    /// RemoveEmptyEntries drops empty pieces, so "-5" yields start 5 rather than an empty first
    /// piece.
    /// </summary>
    static void ParseRange(string text, out ulong start, out ulong end)
    {
        start = 0;
        end = 0;
        if (string.IsNullOrEmpty(text))
            return;
        var parts = text.Split(new string[]
        {
            "-",
            ".."
        }, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length != 0)
            KeyValueSplitter.ParseULong(parts[0].Trim(), out start);
        if (parts.Length > 1)
            KeyValueSplitter.ParseULong(parts[1].Trim(), out end);
    }
    /// <summary>
    /// Keyed by breakpoint ID. Parse fills it, and a repeated ID overwrites the earlier entry.
    /// </summary>
    public Dictionary<string, Breakpoint2> Breakpoints = new Dictionary<string, Breakpoint2>();
    public Dictionary<string, SubroutineTrigger> SubroutineTriggers = new Dictionary<string, SubroutineTrigger>();
    public Dictionary<string, Subroutine> Subroutines = new Dictionary<string, Subroutine>();
    public enum RequestMode
    {
        Continue,
        Step,
        Pause
    }
    /// <summary>
    /// Immutable: every field is readonly and is set only through the constructor, which Parse
    /// calls once with its defaults already applied.
    /// </summary>
    public struct StepSettings2
    {
        public readonly StepGranularity Granularity;
        public readonly StepKind StepMode;
        public readonly EndConditionKind EndCondition;
        public readonly string Expression;
        public readonly string File;
        public readonly int Line;
        public enum StepGranularity
        {
            Line,
            Instruction
        }
        public enum StepKind
        {
            Over,
            Into
        }
        public enum EndConditionKind
        {
            Unconditional,
            Expression,
            Return
        }
        public StepSettings2(StepGranularity granularity, StepKind stepMode, EndConditionKind endCondition, string expression, string file, int line)
        {
            Granularity = granularity;
            StepMode = stepMode;
            EndCondition = endCondition;
            Expression = expression;
            File = file;
            Line = line;
        }
    }
    /// <summary>
    /// Holds one parsed breakpoint. Parse fills whichever keys are present and leaves the others
    /// null or 0.
    /// </summary>
    public class Breakpoint2
    {
        public string Id;
        public BreakpointMode Mode;
        public string File;
        public int Line;
        public string AddressExpression;
        public string SubroutineId;
        public bool IsEnabled;
        public string StopDescription;
        public enum BreakpointMode
        {
            Always,
            Once
        }
    }
    /// <summary>
    /// Base for the three trigger kinds that Parse can create. Matches receives the whole current
    /// location, and each subclass looks only at its own part of it.
    /// </summary>
    public abstract class SubroutineTrigger
    {
        public string Id;
        public string SubroutineId;
        public FrameFilterMode FrameFilter;
        public enum FrameFilterMode
        {
            Any,
            Current
        }
        public abstract bool Matches(string sourceFile, int line, string functionName, ulong? address);
        public class SourceRangeTrigger : SubroutineTrigger
        {
            public string SourceFile;
            public ulong Start;
            public ulong End;
            public override bool Matches(string sourceFile, int line, string functionName, ulong? address)
            {
                if (!string.Equals(sourceFile, SourceFile, StringComparison.OrdinalIgnoreCase))
                    return false;
                return (ulong)(line) >= Start && (ulong)(line) < End;
            }
        }
        public class AddressRangeTrigger : SubroutineTrigger
        {
            public ulong Start;
            public ulong End;
            /// <summary>
            /// Without an address nothing matches. Otherwise it uses the same half-open test, so
            /// Start 0x1000 and End 0x1010 accept 0x100F but not 0x1010.
            /// </summary>
            public override bool Matches(string sourceFile, int line, string functionName, ulong? address)
            {
                if (address == null)
                    return false;
                return address.Value >= Start && address.Value < End;
            }
        }
        public class FunctionNameTrigger : SubroutineTrigger
        {
            public string FunctionName;
            /// <summary>
            /// Matches the whole name ignoring case, or else the part before the first parenthesis
            /// with trailing spaces trimmed, so FunctionName "foo" matches "Foo (int, char)". A
            /// null functionName gives false, unless FunctionName is also null.
            /// </summary>
            public override bool Matches(string sourceFile, int line, string functionName, ulong? address)
            {
                if (string.Equals(FunctionName, functionName, StringComparison.OrdinalIgnoreCase))
                    return true;
                var parenIndex = functionName?.IndexOf('(') ?? -1;
                if (parenIndex == -1)
                    return false;
                return string.Equals(FunctionName, functionName.Substring(0, parenIndex).TrimEnd(), StringComparison.OrdinalIgnoreCase);
            }
        }
        protected SubroutineTrigger()
        {
        }
    }
    public class Subroutine
    {
        public string Id;
        /// <summary>
        /// Kept in the order the JSON listed the steps. It starts empty, so Parse can add to it at
        /// once.
        /// </summary>
        public List<Step2> Steps = new List<Step2>();
    }
    /// <summary>
    /// Base for the eight step kinds that Parse recognises from the "step" string. Each subclass
    /// only carries the data for its kind of step.
    /// </summary>
    public abstract class Step2
    {
        public class RecordLocalsStep : Step2
        {
            public FrameRangeKind FrameRange;
            public enum FrameRangeKind
            {
                All,
                Current
            }
        }
        public class ReadMemoryStep : Step2
        {
            public string AddressExpression;
            public string SizeExpression;
            public ElementKind ElementType;
            public enum ElementKind
            {
                Byte,
                SByte,
                Short,
                UShort,
                Int,
                UInt,
                Long,
                ULong,
                Float,
                Double
            }
        }
        public class RecordExpressionStep : Step2
        {
            public string Expression;
            public int RecursionDepth;
        }
        public class EnableBreakpointStep : Step2
        {
            public string BreakpointId;
        }
        public class DisableBreakpointStep : Step2
        {
            public string BreakpointId;
        }
        public class SelectFrameStep : Step2
        {
            public int FrameLevel;
            public SelectFrameMode Mode;
            public enum SelectFrameMode
            {
                Absolute,
                Relative
            }
        }
        public class StopUnconditionallyStep : Step2
        {
            public string Message;
        }
        public class StopIfStep : Step2
        {
            public string Expression;
            public string Message;
        }
        protected Step2()
        {
        }
    }
}
