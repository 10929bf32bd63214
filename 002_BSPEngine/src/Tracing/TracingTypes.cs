using System;
using System.Linq;
using System.Windows.Forms;

namespace BSPEngine.Tracing {
    /// <summary>
    /// Resolved target of a tracepoint
    /// </summary>
    public abstract class ResolvedTracepointLocation {
        /// <summary>
        /// Every resolved location must supply value equality, so locations can be compared or used
        /// as keys by content.
        /// </summary>
        public abstract override int GetHashCode();
        public abstract override bool Equals(object obj);

        /// <summary>
        /// Direct fixed address specified in parameters
        /// </summary>
        public class FixedAddress : ResolvedTracepointLocation {
            public readonly ulong Address;
            public readonly bool IsFunction;

            public FixedAddress(ulong value, bool isFunction) {
                this.Address = value;
                this.IsFunction = isFunction;
            }

            public override bool Equals(object obj) {
                FixedAddress addr = obj as FixedAddress;
                return (addr != null && this.Address == addr.Address && this.IsFunction == addr.IsFunction);
            }
            public override int GetHashCode() {
                unchecked {
                    // Combines both fields that Equals compares, so equal addresses with equal
                    // IsFunction always hash alike; unchecked lets the multiplications wrap.
                    return (2043092676 * -1521134295 + Address.GetHashCode()) * -1521134295 + IsFunction.GetHashCode();
                }
            }
            public override string ToString() {
                // The address is padded to 16 hex digits regardless of pointer size; the function
                // tag is empty for non-function addresses.
                return $"0x{Address:x16} " + (IsFunction ? "[function]" : "");
            }
        }
    }

    /// <summary>
    /// Arbitrary list of statistics that may or may not have anything to do with tracing, reported by the target system in advanced tracing mode.
    /// </summary>
    public struct AdvancedTracingStatistics {
        public Entry[] Entries;

        public AdvancedTracingStatistics(params Entry[] entries) {
            this.Entries = entries;
        }

        public override string ToString() {
            // Entries may be null, in which case the count is printed as blank.
            return $"({Entries?.Length} lines)";
        }

        /// <summary>
        /// Statistic entry
        /// </summary>
        public struct Entry {
            /// <summary>
            /// Name of this section/stat
            /// </summary>
            public string Name { get; }
            
            /// <summary>
            /// Value including optional unit, eg. "2873 ops/s"
            /// </summary>
            public string Value { get; }

            /// <summary>
            /// If value available (>= 0), this is relative utilization of a resource (from 0 to 1), and will be visualised as a percentage
            /// </summary>
            public double Utilization { get; }

            /// <summary>
            /// Is there a utilization value available?
            /// </summary>
            public bool HasUtilization { get { return Utilization >= 0; } }

            /// <summary>
            /// The default of -1 means no utilization; any negative value makes HasUtilization
            /// false.
            /// </summary>
            public Entry(string name, string value, double utilization = -1) {
                this.Name = name;
                this.Value = value;
                this.Utilization = utilization;
            }
            public override string ToString() {
                return Name + ": " + Value;
            }
        }
    }

    /// <summary>
    /// Thrown when a LowLevelTrace function tries to access something that is not instrumented
    /// in the target program.
    /// </summary>
    public class NotInstrumentedForTracingException : Exception {
        public NotInstrumentedForTracingException() : base() { }
    }


    public class TracingMemoryLayoutSnapshot {
        public TracingMemoryLayoutSnapshot() {
        }
    }

    /// <summary>
    /// Abstract base class for integrated tracing events.
    /// </summary>
    public abstract class IntegratedTracingEvent {

        protected IntegratedTracingEvent() {
        }
    }

    /// <summary>
    /// Warning message passed back from the trace target indicating something might not be completely right with that tracepoint
    /// </summary>
    [System.Reflection.Obfuscation(Exclude = true)]
    public class LowLevelTraceWarning {
        public string Message;
        public string HelpURL;

        public override string ToString() {
            // Only the message is shown; HelpURL is left out of the text form.
            return Message;
        }
    }
}
