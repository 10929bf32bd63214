/*
 * Holds plain data records that attach AI annotations to recorded trace events. Each event record
 * pairs a trace event index with tool-call summaries and linked AI control steps. Each memory
 * range record holds a start address and an element size tied to an annotated event index, and it
 * turns an element index into an address. The collection groups both record arrays with a primary
 * report string.
 */
using ZalmeZa.Debugging.Tracing;
using System;
using System.Collections.Generic;

namespace ZalmeZa.Debugging.Tracing.Annotations
{
    public struct AIToolCallSummary
    {
        public string Summary;
        public string Result;

        public AIToolCallSummary(string summary, string result = null)
        {
            Summary = summary; Result = result;
        }
    }

    public struct AIControlStepSummary
    {
        public string RawAIReply;
        public int StepNumber;
        public AIControlStepSummary(string entireText, int stepNumber)
        {
            RawAIReply = entireText;
            StepNumber = stepNumber;
        }
    }

    public class RecordedEventAnnotationCollection
    {
        public RecordedEventAnnotationRecord[] EventAnnotations;
        public EvaluatedMemoryRangeRecord[] MemoryRanges;
        public string PrimaryReport;

        public class RecordedEventAnnotationRecord
        {
            public int TraceEventIndex;
            public AIToolCallSummary[] ToolCalls;
            /// <summary>
            /// Starts empty, so steps can be added without a null check.
            /// </summary>
            public List<AIControlStepSummary> LinkedAISteps = new List<AIControlStepSummary>();
        }

        public struct EvaluatedMemoryRangeRecord
        {
            public UInt64 Start;
            public int ElementSize;
            public int AnnotatedEventIndex;

            /// <summary>
            /// A start of UInt64.MaxValue or an element size of 0 marks a record that has no usable
            /// range.
            /// </summary>
            public bool IsValid { get { return Start != UInt64.MaxValue && ElementSize != 0; } }

            public EvaluatedMemoryRangeRecord(ulong start, int elementSize, int annotatedEventIndex)
            {
                Start = start;
                ElementSize = elementSize;
                AnnotatedEventIndex = annotatedEventIndex;
            }

            /// <summary>
            /// Returns null for an invalid record. Otherwise the result is Start plus index times
            /// size: Start 0x1000, ElementSize 4 and index 3 give 0x100C.
            /// </summary>
            public UInt64? ToAddress(int elementIndex)
            {
                if (!IsValid)
                    return null;

                return Start + (UInt64)(elementIndex * ElementSize);
            }
        }
    }
}
