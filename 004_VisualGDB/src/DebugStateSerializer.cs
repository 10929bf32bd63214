/*
 * Turns debugger state into structured output built by a MessageBuilder: variable lists, raw
 * memory views, and recorded or current stop events with their threads, frames and expression
 * trees. Each nested serializer writes into the Writer inherited from the base class, so one
 * instance gathers everything its Write calls add. GetOutput or Visit then hands that builder's
 * result onward. The stop-event path goes from states to threads to frames to expressions, and
 * expressions recurse through their children. Fields that are null or negative are mostly left
 * out, not written as placeholders.
 */
using VisualGDBExpressions;
using MessageScope = MessageBuilder.MessageScope;
using MeldeTia.Tools;
using System;

public abstract class DebugStateSerializer
{
    /// <summary>
    /// Each serializer instance owns its own builder, and every Write method appends to it. Results
    /// are read through GetOutput or Visit once writing is done.
    /// </summary>
    protected readonly MessageBuilder Writer = new MessageBuilder();
    public string GetOutput() => Writer.TryGetSerializedJson();
    /// <summary>
    /// Passes the builder's result producer to the forwarder with the RawData style, instead of
    /// turning it into a string first.
    /// </summary>
    public void Visit<TContext>(ContextForwarder<TContext> output) => output.Forward(Writer.GetResultProducer(), OutputStyle.RawData);
    public class VariablesSerializer : DebugStateSerializer
    {
        /// <summary>
        /// Writes an object with a "count" field followed by a "children" array, with one entry per
        /// element. Each entry carries its position as "index", so an empty array gives count 0 and
        /// an empty children list.
        /// </summary>
        public void WriteVariables(RecordedMemoryChunk[] list, ValueFormattingOptions valueFormattingOptions)
        {
            using (var scope = Writer.CreateValueRangeWriter())
            {
                scope.WriteResult("count", list.Length);
                using (var children = scope.CreateRangeOfValues("children", false))
                    for (int i = 0; i < list.Length; i++)
                    {
                        RecordedMemoryChunk variable = list[i];
                        MiscUtils.ThrowPlannedExceptionIfAvailable("Figure out how to detect delayed loading of types");
                        using (var range = children.CreateValueRange())
                            WriteVariable(range, variable, valueFormattingOptions, i);
                    }
            }
        }
        /// <summary>
        /// Writes a bare array with no count. Every element gets the same index argument, and the
        /// default of -1 leaves the "index" field out of all entries.
        /// </summary>
        public void WriteVariableList(RecordedMemoryChunk[] list, ValueFormattingOptions valueFormattingOptions, int index = -1)
        {
            using (var rangeOfValues = Writer.CreateRangeOfValues(false))
                foreach (var item in list)
                    using (var range = rangeOfValues.CreateValueRange())
                        WriteVariable(range, item, valueFormattingOptions, index);
        }

        /// <summary>
        /// Formats the node's value with the given options. A null Value is written as the literal
        /// string "null", not left out.
        /// </summary>
        private static void WriteVariable(MessageScope valueRange, RecordedMemoryChunk mc, ValueFormattingOptions valueFormattingOptions, int index)
        {
            MiscUtils.ThrowPlannedExceptionIfAvailable("Figure out how to detect delayed loading of types");
            DataNode result = mc.Node;
            var value = result.Value?.Format(valueFormattingOptions) ?? "null";
            WriteVariableFields(valueRange, result.Name, result.Type, mc.Location.RecordID, value, index);
        }
        /// <summary>
        /// Shared by variable and expression output. A negative index or record ID and a null name
        /// or type are skipped, but "value" is always written. For example, index -1, name "x",
        /// type null and recordID 5 produce only name, recordedExpressionID and value.
        /// </summary>
        public static void WriteVariableFields(MessageScope valueRange, string name, string type, int recordID, string value, int index)
        {
            if (index >= 0)
                valueRange.WriteResult("index", index);
            if (name != null)
                valueRange.WriteResult("name", name);
            if (type != null)
                valueRange.WriteResult("type", type);
            if (recordID >= 0)
                valueRange.WriteResult("recordedExpressionID", recordID);
            valueRange.WriteResult("value", value);
        }
    }
    public class MemoryChunkSerializer : DebugStateSerializer
    {
        /// <summary>
        /// Writes viewItemCount entries decoded from memView.Data, each as wide as the stride
        /// GetStepMask returns for viewItemType. Entries that lie past the end of the data are
        /// still listed, but as "&lt;unavailable&gt;".
        /// </summary>
        public void WriteMemoryChunk(int id, DebuggerRequests.StepRequest.StepGranularity viewItemType, int viewItemCount, ConstrainedData memView)
        {
            using (var serializationContext = Writer.CreateValueRangeWriter())
            {
                serializationContext.WriteResult("recordedMemoryChunkId", id);
                // The start address is optional. When memView.Start is null or has no linear
                // address, neither "startAddress" nor any per-entry "address" is written.
                var address = memView.Start?.LinearAddress;
                if (address.HasValue)
                    serializationContext.WriteResult("startAddress", $"0x{address.Value:X}");
                using (var valueRanges = serializationContext.CreateRangeOfValues("data", false))
                {
                    // The value from GetStepMask is used as the byte stride and as the width each
                    // entry needs. For example, with a stride of 4, entry 3 starts at byte offset
                    // 12 and at address start+12.
                    var pitch = DebuggerRequests.StepRequest.GetStepMask(viewItemType);
                    // A null data buffer is treated as empty, so every entry is reported as
                    // unavailable instead of throwing.
                    var rawBytes = memView.Data ?? new byte[] { };

                    for (int i = 0; i < viewItemCount; i++)
                    {
                        using (var valueRange = valueRanges.CreateValueRange())
                        {
                            valueRange.WriteResult("index", i);
                            if (address.HasValue)
                                valueRange.WriteResult("address", $"0x{address.Value + (ulong)(i * pitch):X}");
                            var stringRepr = "0";
                            string hexString = null;

                            var bo = i * pitch;
                            // Bounds check: entry i is decoded only when its whole width fits.
                            // With a stride of 4 and 14 bytes, entries 0 to 2 fit (they end at 4,
                            // 8 and 12), while entry 3 would need 16 bytes and is unavailable.
                            if (bo + pitch <= rawBytes.Length)
                            {
                                // The multi-byte cases read with BitConverter, which uses the
                                // host's byte order. An enum value not listed here keeps the
                                // default "0" with no hexValue.
                                switch (viewItemType)
                                {
                                    case DebuggerRequests.StepRequest.StepGranularity.Statement:
                                        {
                                            // Read as a signed byte, so a stored 0xFF is shown as
                                            // -1.
                                            var v = (sbyte)rawBytes[bo];
                                            stringRepr = v.ToString();
                                            hexString = $"0x{v:X2}";
                                            break;
                                        }
                                    case DebuggerRequests.StepRequest.StepGranularity.Line:
                                        {
                                            var v = rawBytes[bo];
                                            stringRepr = v.ToString();
                                            hexString = $"0x{v:X2}";
                                            break;
                                        }
                                    case DebuggerRequests.StepRequest.StepGranularity.Instruction:
                                        {
                                            var v = BitConverter.ToInt16(rawBytes, bo);
                                            stringRepr = v.ToString();
                                            hexString = $"0x{v:X4}";
                                            break;
                                        }
                                    case DebuggerRequests.StepRequest.StepGranularity.Address:
                                        {
                                            var v = BitConverter.ToUInt16(rawBytes, bo);
                                            stringRepr = v.ToString();
                                            hexString = $"0x{v:X4}";
                                            break;
                                        }
                                    case DebuggerRequests.StepRequest.StepGranularity.Function:
                                        {
                                            var v = BitConverter.ToInt32(rawBytes, bo);
                                            stringRepr = v.ToString();
                                            hexString = $"0x{v:X8}";
                                            break;
                                        }
                                    case DebuggerRequests.StepRequest.StepGranularity.Block:
                                        {
                                            var v = BitConverter.ToUInt32(rawBytes, bo);
                                            stringRepr = v.ToString();
                                            hexString = $"0x{v:X8}";
                                            break;
                                        }
                                    case DebuggerRequests.StepRequest.StepGranularity.Thread:
                                        {
                                            var v = BitConverter.ToInt64(rawBytes, bo);
                                            stringRepr = v.ToString();
                                            hexString = $"0x{v:X16}";
                                            break;
                                        }
                                    case DebuggerRequests.StepRequest.StepGranularity.Task:
                                        {
                                            var v = BitConverter.ToUInt64(rawBytes, bo);
                                            stringRepr = v.ToString();
                                            hexString = $"0x{v:X16}";
                                            break;
                                        }
                                    // The floating-point cases set only the decimal text, so no
                                    // "hexValue" field is written for them.
                                    case DebuggerRequests.StepRequest.StepGranularity.Module:
                                        stringRepr = BitConverter.ToSingle(rawBytes, bo).ToString();
                                        break;
                                    case DebuggerRequests.StepRequest.StepGranularity.Process:
                                        stringRepr = BitConverter.ToDouble(rawBytes, bo).ToString();
                                        break;
                                }
                                valueRange.WriteResult("value", stringRepr);
                                if (hexString != null)
                                    valueRange.WriteResult("hexValue", hexString);
                            }
                            else
                            {
                                valueRange.WriteResult("value", "<unavailable>");
                            }
                        }
                    }
                }
            }
        }
    }
    public class StopEventSerializer : DebugStateSerializer
    {
        /// <summary>
        /// Turns the stored zero-based stop index into the written event number: StopIndex 0
        /// becomes recordedEventNumber 1.
        /// </summary>
        public static int NextIndex(int recordedID) => recordedID + 1;
        public const string RecordedEventNumber = "recordedEventNumber";

        /// <summary>
        /// Writes one array element per recorded state, in order. If the current state is stopped,
        /// one more element is added at the end for it, wrapped in an adapter. A null
        /// RecordedStates list counts as empty.
        /// </summary>
        public void WriteStopEvent(GDBExecutionState executionState, IDebugSymbolFileContext symbolContext)
        {
            using (var valueRanges = Writer.CreateRangeOfValues(true))
            {
                foreach (var state in executionState.RecordedStates ?? new IBoundGDBExecutionState[] { })
                {
                    using (var valueRange = valueRanges.CreateValueRange())
                        ExtractStateAndChildren(valueRange, state, symbolContext);
                }

                if (executionState.Current.IsStopped)
                    using (var valueRange = valueRanges.CreateValueRange())
                        ExtractStateAndChildren(valueRange, new StopStateAdapter(executionState.Current), symbolContext);
            }
        }

        /// <summary>
        /// Lets the live state go through the same path as recorded ones. StopIndex -1 makes
        /// ExtractStateAndChildren write "state": "current". A null Expressions means its frames
        /// never carry expressions.
        /// </summary>
        class StopStateAdapter : IBoundGDBExecutionState
        {
            private readonly NodeInfo.ExecutionState _Inner;
            public StopStateAdapter(NodeInfo.ExecutionState inner) => _Inner = inner;

            public NodeInfo.ExecutionState Info => _Inner;
            public int StopIndex => -1;
            public IRangeCalculator Expressions => null;
            public string GetTypeName(LocateQuery descriptor) { return null; }
        }

        /// <summary>
        /// Every state here is written with RawData formatting, whatever the caller's preferences
        /// are.
        /// </summary>
        void ExtractStateAndChildren(MessageScope valueRange, IBoundGDBExecutionState state, IDebugSymbolFileContext symbolContext)
        {
            var valueFormattingOptions = ValueFormattingOptions.RawData;

            var executionState = state.Info;
            if (state.StopIndex >= 0)
                valueRange.WriteResult(RecordedEventNumber, NextIndex(state.StopIndex));
            else
                valueRange.WriteResult("state", "current");

            var stopReason = executionState.StopReason;
            // Empty or null stop reasons are left out.
            if (stopReason != null && stopReason.Length > 0)
                valueRange.WriteResult("stopReason", stopReason);

            //Avoid the extra level of the tree if we only have one thread
            if ((executionState.Threads?.Length ?? 0) > 1)
            {
                // With several threads, the stopped thread's frames are written at this level.
                // Then every thread is listed, and the stopped thread's entry skips its frames so
                // they are not written twice. If StoppedThreadIndex is out of range, no top-level
                // frames are written, no thread is marked as stopped, and every thread carries its
                // own frames.
                valueRange.WriteResult("stoppedThreadIndex", executionState.StoppedThreadIndex);
                if (executionState.StoppedThreadIndex >= 0 && executionState.StoppedThreadIndex < executionState.Threads.Length)
                    WriteFrames(valueRange, executionState.StoppedThreadIndex, executionState.Threads[executionState.StoppedThreadIndex], state, symbolContext, valueFormattingOptions);

                using (var threads = valueRange.CreateRangeOfValues("threads", false))
                    for (int i = 0; i < executionState.Threads.Length; i++)
                    {
                        var isStoppedThread = i == executionState.StoppedThreadIndex;
                        ExtractThread(threads, i, executionState.Threads[i], state, symbolContext, valueFormattingOptions, isStoppedThread, isStoppedThread);
                    }
            }
            else if ((executionState.Threads?.Length ?? 0) == 1)
                WriteFrames(valueRange, 0, executionState.Threads[0], state, symbolContext, valueFormattingOptions);
        }

        /// <summary>
        /// Writes frames with no bound state, so no expressions are included.
        /// </summary>
        public void WriteThreadFrames(MessageScope valueRange, int index, NodeInfo.ThreadDetails threadDetails, IDebugSymbolFileContext symbolContext, ValueFormattingOptions valueFormattingOptions)
        {
            WriteFrames(valueRange, index, threadDetails, null, symbolContext, valueFormattingOptions);
        }

        /// <summary>
        /// framesAlreadyWritten and isStoppedThread are separate parameters, though the only caller
        /// here passes the same value for both.
        /// </summary>
        void ExtractThread(MessageBuilder.RangeWriter threads, int index, NodeInfo.ThreadDetails threadDetails, IBoundGDBExecutionState state, IDebugSymbolFileContext symbolContext, ValueFormattingOptions valueFormattingOptions, bool framesAlreadyWritten, bool isStoppedThread)
        {
            using (var thread = threads.CreateValueRange())
            {
                thread.WriteResult("index", index);
                if (threadDetails.Name != null)
                    thread.WriteResult("name", threadDetails.Name);
                if (isStoppedThread)
                    thread.WriteResultClean("isStoppedThread", true);

                if (!framesAlreadyWritten)
                    WriteFrames(thread, index, threadDetails, state, symbolContext, valueFormattingOptions);
            }
        }

        public void WriteFrames(MessageScope valueRange, int threadIndex, NodeInfo.ThreadDetails threadDetails, IBoundGDBExecutionState state, IDebugSymbolFileContext symbolContext, ValueFormattingOptions valueFormattingOptions)
        {
            using (var frames = valueRange.CreateRangeOfValues("frames", false))
            {
                // The lifted comparison with a null Frames array is false, so a thread with no
                // frames array gets an empty "frames" list.
                for (int i = 0; i < threadDetails.Frames?.Length; i++)
                {
                    var handler = threadDetails.Frames[i];

                    using (var frame = frames.CreateValueRange())
                    {
                        frame.WriteResult("index", i);

                        if (handler.Function != null)
                            frame.WriteResult("function", handler.Function);

                        // File and line are written only together, when the file resolves through
                        // the symbol context and the line is not negative. The line is written
                        // one-based: a stored 0 becomes 1.
                        var mappedFile = symbolContext.GetNameAt(handler.File);
                        if (mappedFile != null && handler.Line >= 0)
                        {
                            frame.WriteResult("file", mappedFile);
                            frame.WriteResult("line", handler.Line + 1);
                        }

                        // Expressions are looked up by thread and frame index. Any null along the
                        // chain, such as a null state from WriteThreadFrames or the adapter's null
                        // Expressions, leaves the frame with no "expressions" field.
                        NodeInfo.NodeDescriptor[] results = state?.Expressions?.Combine(threadIndex, i)?.Enumerate();
                        if (!DataExtensions.IsNullOrEmpty(results))
                        {
                            using (var expressions = frame.CreateRangeOfValues("expressions", false))
                                for (int j = 0; j < results.Length; j++)
                                    ExtractExpression(expressions, results[j].Root, -1, valueFormattingOptions, state, threadIndex, i);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Recursive: each expression is written through WriteVariableFields with its type taken
        /// from the bound state, followed by a "children" array when it has any. The depth of the
        /// output matches the depth of the expression tree.
        /// </summary>
        void ExtractExpression(MessageBuilder.RangeWriter range, NodeInfo.ExpressionNode expression, int index, ValueFormattingOptions valueFormattingOptions, IBoundGDBExecutionState state, int threadIndex, int frameIndex)
        {
            using (var item = range.CreateValueRange())
            {
                var type = state.GetTypeName(expression.Location);
                VariablesSerializer.WriteVariableFields(item, expression.Name, type, expression.Location.RecordID, expression.Format(valueFormattingOptions), index);

                if (expression.Children?.Length > 0)
                    using (var children = item.CreateRangeOfValues("children", false))
                    {
                        for (int ci = 0; ci < expression.Children.Length; ci++)
                            ExtractExpression(children, expression.Children[ci], ci, valueFormattingOptions, state, threadIndex, frameIndex);
                    }
            }
        }
    }
}
