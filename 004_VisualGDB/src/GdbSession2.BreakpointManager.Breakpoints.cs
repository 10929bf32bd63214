/*
 * Manages GDB breakpoints and catchpoints through MI commands. It refreshes hit counts and
 * locations from MI replies, enables breakpoints in bulk and looks up source paths. It reconciles
 * exec, fork, vfork, syscall and C++ catchpoints against a requested summary, and turns step-over
 * commands into step-into when the program counter sits on a filtered breakpoint location.
 * BreakpointRequest builds the insert or watch command text. Breakpoint3 and BoundLocation hold
 * per-breakpoint and per-location enable state and push changes to GDB through the manager's
 * SetBreakpointEnabled. BreakpointTableLoader keeps a shared-library list that is loaded on a
 * background thread and then patched by load and unload updates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using MeldeTia.Tools;
using VisualGDBExtensibility;

public partial class GdbSession2 : GdbSession
{
	public partial class BreakpointManager
	{
		/// <summary>
		/// Looks up the breakpoint by its GDB number, where -1 means there is nothing to look up,
		/// and overwrites its hit count with the reported value. If a tuple is given, it re-parses
		/// the locations and raises breakpointsChanged for this one breakpoint only when they
		/// differ. Unknown numbers are ignored.
		/// </summary>
		internal void RefreshBreakpoint(int number, int hitCount, MiOutput.MiTuple info)
		{
			Breakpoint3 breakpoint = null;
			if (number != -1)
			{
				// The lock covers only the dictionary lookup; the breakpoint itself is updated
				// outside it.
				lock (breakpoints)
					breakpoints.TryGetValue(number, out breakpoint);
			}
			if (breakpoint != null)
			{
				// SetHitCount also sets hitCountSet, so later IncrementHitCount calls stop
				// counting locally.
				breakpoint.SetHitCount(hitCount);
				if (info != null)
				{
					int index = 0;
					MiOutput.MiTuple details;
					int count;
					// Parsing starts at the first item of the tuple; the details and count outputs
					// are not used here.
					BreakpointLocation[] newLocations = ParseBreakpointLocations(info.Items, ref index, out details, out count);
					if (breakpoint.UpdateLocations(newLocations))
						breakpointsChanged?.Invoke(new List<Breakpoint2> { breakpoint }, null, false);
				}
			}
		}

		/// <summary>
		/// Snapshots the breakpoints, then sends one -break-enable command listing the number of
		/// every breakpoint whose active flag is set. For example, active breakpoints 2 and 5 give
		/// "-break-enable 2 5". Nothing is sent when none are active.
		/// </summary>
		public void EnableBreakpoints()
		{
			var list = new List<Breakpoint3>();
			// The values are copied out so the lock is not held while ExecuteMi runs.
			lock (breakpoints)
				list.AddRange(breakpoints.Values);
			var numbers = new StringBuilder();
			foreach (var breakpoint in list)
			{
				if (breakpoint.IsActive())
					numbers.Append(" " + breakpoint.Number.ToString());
			}
			if (numbers.Length != 0)
				Owner.ExecuteMi(string.Format("-break-enable{0}", numbers), default(CommandOptions2));
		}

		/// <summary>
		/// Runs -break-info for the breakpoint and returns the first path found. The top-level
		/// "fullname" is preferred; otherwise a location's "fullname" is used only if it starts
		/// with "/". Returns null for objects that are not Breakpoint3, for a failed parse, or when
		/// no path is found.
		/// </summary>
		public string GetSourceFullName(Breakpoint2 breakpoint)
		{
			if (!(breakpoint is Breakpoint3))
				return null;
			MiOutput.MiResponse response = Owner.ParseResult(Owner.ExecuteMi(string.Format("-break-info {0}", breakpoint.Number), default(CommandOptions2)), true, false);
			if (response == null)
				return null;
			System.Collections.IEnumerable entries = null;
			// The table appears either as "BreakpointTable.body" holding a list or as
			// "BreakpointTable" holding a tuple. The second shape is tried only when the body is
			// absent entirely.
			MiOutput.MiValue table = response.GetValue("BreakpointTable.body");
			if (table is MiOutput.MiList)
				entries = (table as MiOutput.MiList).Items;
			else if (table == null)
			{
				table = response.GetValue("BreakpointTable");
				if (table is MiOutput.MiTuple)
					entries = (table as MiOutput.MiTuple).Items;
			}
			if (entries != null)
			{
				foreach (object entry in entries)
				{
					MiOutput.MiTuple info = null;
					// Entries may be named results that wrap a tuple, or bare tuples.
					if (entry is MiOutput.MiInstruction)
						info = (entry as MiOutput.MiInstruction).Value as MiOutput.MiTuple;
					else
						info = entry as MiOutput.MiTuple;
					if (info != null)
					{
						string fullName = info.GetString("fullname");
						if (fullName != null)
							return fullName;
						// EnsureNotNull lets the loop run with nothing when "locations" is
						// missing.
						foreach (MiOutput.MiInstruction location in info.GetResultList("locations").EnsureNotNull())
						{
							string path = (location.Value as MiOutput.MiTuple)?.GetString("fullname");
							if (path != null && path.StartsWith("/"))
								return path;
						}
					}
				}
			}
			return null;
		}

		/// <summary>
		/// Sends the catchpoint request through HasRegister while the session is held; a result of
		/// -1 means failure and yields null. Otherwise it wraps the number in a Catchpoint-kind
		/// Breakpoint3 with no locations, which starts enabled and active.
		/// </summary>
		private Breakpoint3 CreateCatchpoint(string request)
		{
			using (Owner.TryAcquireSession(Owner.AsyncSupportsBreakpoints))
			{
				int number = Owner.HasRegister(request);
				if (number == -1)
					return null;
				var breakpointRequest = default(BreakpointRequest);
				breakpointRequest.Kind = BreakpointKind.Catchpoint;
				breakpointRequest.Expression = request;
				return new Breakpoint3(this, number, null, breakpointRequest, null, true);
			}
		}

		/// <summary>
		/// Reconciles each catchpoint slot with the summary. Syscall names get the prefix "syscall
		/// " and are merged with the C++ catchpoint requests into one keyed set; for example,
		/// syscall "write" plus an argument-less Throw gives "syscall write" and "throw". The
		/// summary is stored after syncing and is exposed by LastCatchpointSummary.
		/// </summary>
		public void SetCatchpoints(CatchpointSummary summary)
		{
			catchpoints.SyncSingle(this, ref catchpoints.execCatchpoint, summary.Exec, "exec");
			catchpoints.SyncSingle(this, ref catchpoints.forkCatchpoint, summary.Fork, "fork");
			catchpoints.SyncSingle(this, ref catchpoints.vforkCatchpoint, summary.Vfork, "vfork");
			catchpoints.SyncSyscalls(this, ref catchpoints.syscallCatchpoints,
				summary.Syscalls.EnsureNotNull().Select(s => "syscall " + s).Concat((summary.CXXCatchpoints?.Select(c => c.Request)).EnsureNotNull()));
			catchpointSummary = summary;
		}

		/// <summary>
		/// Acts only on -exec-next and -exec-next-instruction. It gathers the filtered location
		/// addresses of breakpoints whose status is not the default value. If the current $pc is
		/// one of them, it rewrites next to step (or next-instruction to step-instruction) and sets
		/// changed.
		/// </summary>
		public void InterceptStepCommand(ResponseSession session, ref string command, ref bool changed)
		{
			if (command != "-exec-next" && command != "-exec-next-instruction")
				return;
			// The dictionary serves as an address set, so duplicate addresses across breakpoints
			// collapse.
			var filteredAddresses = new Dictionary<ulong, bool>();
			lock (breakpoints)
			{
				foreach (var kv in breakpoints)
				{
					if (kv.Value.Status != default(BreakpointStatus) && kv.Value.FilteredLocations != null)
					{
						foreach (AddressRange range in kv.Value.FilteredLocations)
							filteredAddresses[range.Address] = true;
					}
				}
			}
			ulong pc;
			// $pc is evaluated only when there are addresses to match; a failed evaluation leaves
			// the command unchanged.
			if (filteredAddresses.Count > 0 && Owner.TryEvaluateAddress("$pc", out pc, -1, -1) && filteredAddresses.ContainsKey(pc))
			{
				if (command == "-exec-next")
					command = "-exec-step";
				else
					command = "-exec-step-instruction";
				changed = true;
			}
		}

		public CatchpointSummary LastCatchpointSummary
		{
			get { return catchpointSummary; }
		}

		public class BreakpointChangedEventArgs : EventArgs
		{
			public BreakpointChangeKind Kind;
			public Breakpoint2 Breakpoint;
		}
		/// <summary>
		/// Describes a breakpoint to insert. Each constructor sets Pending and clears Hardware,
		/// Temporary and IsCatchpoint.
		/// </summary>
		public struct BreakpointRequest
		{

			public bool Pending, Hardware, Temporary;
			public string File;
			/// <summary>
			/// Holds the line number for the FileLine kind and the address for the Address kind.
			/// </summary>
			public ulong Value;
			public BreakpointKind Kind;
			public string Expression;
			public bool IsCatchpoint;

			public bool IsWatch
			{
				get
				{
					return Kind == BreakpointKind.ReadWatch || Kind == BreakpointKind.WriteWatch || Kind == BreakpointKind.AccessWatch;
				}
			}
			public BreakpointRequest(string file, int line)
			{
				Pending = true;
				Hardware = false;
				Temporary = false;
				File = file;
				Value = (ulong)line;
				Kind = BreakpointKind.FileLine;
				Expression = null;
				IsCatchpoint = false;
			}
			public BreakpointRequest(string location)
			{
				Pending = true;
				Hardware = false;
				Temporary = false;
				Kind = BreakpointKind.Location;
				Expression = location;
				File = null;
				Value = 0;
				IsCatchpoint = false;
			}
			public BreakpointRequest(ulong address)
			{
				Pending = true;
				Hardware = false;
				Temporary = false;
				Kind = BreakpointKind.Address;
				Expression = null;
				Value = address;
				File = null;
				IsCatchpoint = false;
			}

			public string CommandText
			{
				get
				{
					string options = "";
					if (Hardware)
						options += " -h";
					if (Pending)
						options += " -f";
					if (Temporary)
						options += " -t";
					switch (Kind)
					{
						case BreakpointKind.FileLine:
							return string.Format("-break-insert{0} {1}:{2}", options, File, Value);
						case BreakpointKind.ReadWatch:
							return "-break-watch -r " + Expression;
						case BreakpointKind.WriteWatch:
							return "-break-watch " + Expression;
						case BreakpointKind.AccessWatch:
							return "-break-watch -a " + Expression;
						case BreakpointKind.Catchpoint:
							throw new Exception("Attempting to create a catchpoint via generic breakpoint API");
						case BreakpointKind.Location:
							return "-break-insert" + options + " " + Expression;
						case BreakpointKind.Address:
							return string.Format("-break-insert{0} *0x{1:x}", options, Value);
						default:
							throw new Exception("Unsupported breakpoint type");
					}
				}
			}
		}

		public struct CXXCatchpoint
		{
			public CatchpointType Type;
			public string Argument;
			public enum CatchpointType
			{
				Throw,
				Rethrow,
				Catch
			}
			/// <summary>
			/// Gives "throw", "rethrow" or "catch", followed by a space and Argument when Argument
			/// is non-empty; an unknown Type gives "". For example, Catch with Argument "E" gives
			/// "catch E".
			/// </summary>
			public string Request
			{
				get
				{
					string result;
					switch (Type)
					{
						case CatchpointType.Throw: result = "throw"; break;
						case CatchpointType.Rethrow: result = "rethrow"; break;
						case CatchpointType.Catch: result = "catch"; break;

						default:
							return "";
					}
					if (!string.IsNullOrEmpty(Argument))
						result += " " + Argument;
					return result;
				}
			}
		}

		/// <summary>
		/// Holds the catchpoint objects currently created in GDB. The sync methods take the slots
		/// by ref so they can replace them.
		/// </summary>
		private struct CatchpointSet
		{
			public Breakpoint3 execCatchpoint, forkCatchpoint, vforkCatchpoint;
			public Dictionary<string, Breakpoint3> syscallCatchpoints;
			/// <summary>
			/// Creates the catchpoint when it is enabled and missing, and deletes it when it is
			/// disabled and present. If creation fails, the slot stays null and creation is tried
			/// again on the next sync.
			/// </summary>
			public void SyncSingle(BreakpointManager Target, ref Breakpoint3 EventObject, bool Enable, string Request)
			{
				if (Enable)
				{
					if (EventObject == null)
						EventObject = Target.CreateCatchpoint(Request);
				}
				else if (EventObject != null)
				{
					Target.DeleteBreakpoint(EventObject);
					EventObject = null;
				}
			}

			/// <summary>
			/// Reconciles a map keyed by request string. Matching old entries move into the new
			/// map, new requests are created, and whatever is left in the old map is deleted
			/// afterward. For example, old {a, b} with requests [b, c] reuses b, creates c and
			/// deletes a. An empty result is stored as null.
			/// </summary>
			public void SyncSyscalls(BreakpointManager Target, ref Dictionary<string, Breakpoint3> CXXCatchpoints, IEnumerable<string> Requests)
			{
				if (Requests == null)
				{
					if (CXXCatchpoints != null)
						foreach (var kv in CXXCatchpoints)
							Target.DeleteBreakpoint(kv.Value);
					CXXCatchpoints = null;
				}
				else
				{
					var EnabledExpectedCatchpoints = new Dictionary<string, Breakpoint3>();
					foreach (var it in Requests)
					{
						// Repeated requests are skipped, so each string gets at most one
						// catchpoint.
						if (EnabledExpectedCatchpoints.ContainsKey(it))
							continue;
						Breakpoint3 NewCatchpoint;
						if (CXXCatchpoints != null && CXXCatchpoints.TryGetValue(it, out NewCatchpoint))
							CXXCatchpoints.Remove(it);
						else
							NewCatchpoint = Target.CreateCatchpoint(it);
						if (NewCatchpoint != null)
							EnabledExpectedCatchpoints[it] = NewCatchpoint;
					}
					if (CXXCatchpoints != null)
						foreach (var kv in CXXCatchpoints)
							Target.DeleteBreakpoint(kv.Value);
					// A creation failure leaves a request out of the map, so it is attempted again
					// on the next sync.
					if (EnabledExpectedCatchpoints.Count == 0)
						EnabledExpectedCatchpoints = null;
					CXXCatchpoints = EnabledExpectedCatchpoints;
				}
			}
		}

		/// <summary>
		/// Keeps the shared-library list in Libraries. loaded and dirty decide whether a full
		/// reload from ListModules is needed.
		/// </summary>
		class BreakpointTableLoader : GdbSession2.BreakpointListenerBase
		{
			bool loaded = false, dirty = false;

			/// <summary>
			/// When the table was never loaded or is dirty, takes a hold on the context and loads
			/// the table on a new thread, releasing the hold afterward. The thread checks the flags
			/// again because another load may have finished meanwhile.
			/// </summary>
			public void StartLoad(InferiorContext context, GdbSession2 session)
			{
				lock (this)
				{
					if (!loaded || dirty)
					{
						var stream = context.CreateHold(false);
						var th = new Thread(() =>
						{
							if (!loaded || dirty)
								OnTableLoaded(session);
							stream.Dispose();
						});
						// When the current platform equals its default value, the thread is set to
						// STA, which must happen before Start.
						if (Platform2.CurrentPlatform == default)
							th.SetApartmentState(ApartmentState.STA);
						th.Start();
					}
				}
			}

			/// <summary>
			/// Replaces Libraries with the ListModules result under the lock on this. A null result
			/// keeps the old list but still marks the table as loaded and clean.
			/// </summary>
			public override void OnTableLoaded(GdbSession2 session)
			{
				lock (this)
				{
					loaded = true;
					dirty = false;
					var List = session.ListModules();
					if (List != null)
						Libraries = List;
				}
			}

			public void ApplyUpdate(GdbSession2.BreakpointUpdate update)
			{
				if (update == null)
					return;
				// An update without a base address or path cannot be applied piecemeal, so the
				// table is marked dirty and the next StartLoad reloads it fully.
				if (!update.BaseAddress.HasValue || update.Path == null)
				{
					dirty = true;
					return;
				}

				lock (Libraries)
				{
					if (update.IsLoaded)
					{
						// A library object supplied by the update is added as is; otherwise one is
						// built from the update's fields.
						var Entry = update.Library;
						if (Entry == null)
						{
							Entry = new GdbDebugger.SharedLibrary2();
							Entry.Path = update.Path;
							// The name is the text after the last slash of either kind; for
							// example, "/lib/libc.so.6" gives "libc.so.6".
							var lastSlashIdx = Entry.Path.LastIndexOfAny(new char[] { '\\', '/' });
							if (lastSlashIdx == -1)
								Entry.Name = Entry.Path;
							else
								Entry.Name = Entry.Path.Substring(lastSlashIdx + 1);
							if (update.Size.HasValue)
								Entry.Size = update.Size.Value;
							Entry.BaseAddress = update.BaseAddress.Value;
							Entry.IsLoaded = update.SymbolsLoaded;
							Entry.LoadedFrom = update.SymbolPath;
						}
						Libraries.Add(Entry);
					}
					else
					{
						// An unload removes every entry that matches either the base address or
						// the path. The i-- keeps the index on the element that shifted into the
						// removed slot.
						for (int i = 0; i < Libraries.Count; i++)
						{
							if (Libraries[i].BaseAddress == update.BaseAddress.Value || Libraries[i].Path == update.Path)
								Libraries.RemoveAt(i--);
						}
					}
				}
			}
			/// <summary>
			/// Matches on the full path, not the short name. Libraries is read into a local once,
			/// so the null check and the lock apply to the same list.
			/// </summary>
			public override GdbDebugger.SharedLibrary2 FindByName(string Filename)
			{
				var list = Libraries;
				if (list == null)
					return null;
				lock (list)
				{
					foreach (GdbDebugger.SharedLibrary2 src in list)
					{
						if (src.Path == Filename)
							return src;
					}
				}
				return null;
			}

			/// <summary>
			/// Returns the first library whose Contains accepts the address.
			/// </summary>
			public override GdbDebugger.SharedLibrary2 FindByAddress(ulong Hash)
			{
				var list = Libraries;
				if (list == null)
					return null;
				lock (list)
				{
					foreach (var src in list)
					{
						if (src.Contains(Hash))
							return src;
					}
				}
				return null;
			}
		}

		/// <summary>
		/// Registers itself as the manager's activeScope on construction and clears that field on
		/// Dispose, whatever it holds at that moment. GetResult returns the record of the wrapped
		/// command.
		/// </summary>
		private class PendingBreakpointCommand : IDisposable
		{
			private BreakpointManager manager;
			private ResponseSession.TargetCommand request;

			public PendingBreakpointCommand(BreakpointManager manager, ResponseSession.TargetCommand request)
			{
				this.manager = manager;
				Interlocked.Exchange(ref this.manager.activeScope, this);
				this.request = request;
			}

			public void Dispose()
			{
				Interlocked.Exchange(ref manager.activeScope, null);
			}

			public MiOutput.MiResponse GetResult()
			{
				return request.Record;
			}
		}

		/// <summary>
		/// Per-location state. enabled is the requested state and applied is what GDB last
		/// accepted; the state pushed to GDB is enabled with no filter set.
		/// </summary>
		private class BoundLocation : AddressRange, IBreakpointLocationState
		{
			private object userData;
			private readonly Breakpoint3 breakpoint;
			public readonly BreakpointLocation info;
			private LocationFilter filter;
			private bool applied = true;
			private bool enabled = true;

			public ulong Address
			{
				get { return info.address; }
			}

			public RawSourceLocation SourceLocation
			{
				get { return info.sourceLocation; }
			}

			public object UserData
			{
				get { return userData; }
				set { userData = value; }
			}

			public bool HasFilter
			{
				get { return filter != null; }
			}

			public LocationFilter Filter
			{
				get
				{
					return filter;
				}
				set
				{
					if (filter == value)
						return;
					filter = value;
					// A set filter forces the location off in GDB until the filter is cleared.
					SyncEnabled = enabled && !HasFilter;
				}
			}

			public bool Enabled
			{
				get
				{
					return enabled;
				}
				set
				{
					if (value == enabled)
						return;
					enabled = value;
					SyncEnabled = enabled && !HasFilter;
				}
			}

			/// <summary>
			/// Sends only when the value differs from applied. It addresses the location by its own
			/// MI number when it has one, otherwise by the breakpoint number. applied changes only
			/// on success, so a failed request is repeated on the next change.
			/// </summary>
			bool SyncEnabled
			{
				set
				{
					if (applied == value)
						return;
					BreakpointManager manager = breakpoint.Manager;
					string reference = info.number;
					if (reference == null)
						reference = breakpoint.Number.ToString();
					if (manager.SetBreakpointEnabled(reference, value))
						applied = value;
				}
			}

			public string LocationName
			{
				get
				{
					return info.DisplayName;
				}
			}

			public BoundLocation(Breakpoint3 breakpoint, BreakpointLocation info, bool enabled, bool applied)
			{
				this.breakpoint = breakpoint;
				this.info = info;
				this.enabled = enabled;
				this.applied = applied;
			}

			public override string ToString()
			{
				return info.ToString();
			}

			/// <summary>
			/// Overwrites both flags from the parent breakpoint without contacting GDB; when a
			/// filter is set, it then pushes a disable.
			/// </summary>
			public void SetState(bool enabled, bool applied)
			{
				this.enabled = enabled;
				this.applied = applied;
				if (HasFilter)
					SyncEnabled = false;
			}
		}

		/// <summary>
		/// One resolved location parsed from an MI tuple; the line is -1 when the tuple has none.
		/// </summary>
		private struct BreakpointLocation
		{
			public readonly ulong address;
			public readonly string number;
			public readonly string functionName;
			public RawSourceLocation sourceLocation;

			public string DisplayName
			{
				// Falls back to the address as at least eight hex digits; for example, 0x4005d0
				// gives "0x004005d0".
				get { return functionName ?? string.Format("0x{0:x8}", address); }
			}

			public BreakpointLocation(ulong address, MiOutput.MiTuple BasicInfo = null)
			{
				this.address = address;
				number = BasicInfo?.GetString("number");
				functionName = BasicInfo?.GetString("func");
				if (BasicInfo != null)
				{
					string Filename = BasicInfo.GetString("fullname");
					int Line = BasicInfo.GetInt("line", -1);
					sourceLocation = new RawSourceLocation(Filename, Line);
				}
				else
					sourceLocation = default(RawSourceLocation);
			}

			public override string ToString()
			{
				return DisplayName;
			}
		}

		/// <summary>
		/// One GDB breakpoint or catchpoint. It holds its number, bound locations, condition and
		/// skip-count settings, plus an enabled flag (requested) and an activeState flag (accepted
		/// by GDB).
		/// </summary>
		private class Breakpoint3 : Breakpoint2
		{
			#region Fields
			BreakpointStatus status;
			int number;
			readonly bool isPending;
			object tag;
			VisualGDBExpressions.ExpressionValue valueObject;
			int baseHitCount;
			int hitCount;
			LocationFilter locationFilter;
			readonly string location;
			BreakpointRequest request;
			public readonly BreakpointManager Manager;
			BoundLocation[] locations;
			public string Condition;
			public bool ConditionEnabled;
			public bool IsTemporary;
			bool hitCountSet;
			public int IgnoreCount;
			public SkipCountMode SkipMode;
			string appliedCondition;
			bool activeState = true;
			bool enabled = true;
			#endregion

			#region Properties

			public BreakpointStatus Status
			{
				get { return status; }
				set { status = value; }
			}
			public int Number
			{
				get { return number; }
				set { number = value; }
			}
			public bool IsPending
			{
				get { return isPending; }
			}

			public object Tag
			{
				get { return tag; }
				set { tag = value; }
			}

			public VisualGDBExpressions.ExpressionValue ValueObject
			{
				get { return valueObject; }
				set { valueObject = value; }
			}

			/// <summary>
			/// The total is baseHitCount, reported by GDB or counted locally, plus the hitCount
			/// offset. Setting it stores value minus base as the offset and re-sends the skip
			/// count; for example, base 3 set to 10 stores offset 7.
			/// </summary>
			public int HitCount
			{
				get { return baseHitCount + hitCount; }
				set
				{
					int NewShift = value - baseHitCount;
					if (NewShift == hitCount)
						return;
					hitCount = NewShift;
					using (Manager.Owner.TryAcquireSession(Manager.Owner.AsyncSupportsBreakpoints))
						ApplySkipCount(Manager.Owner);
				}
			}

			public LocationFilter Filter
			{
				get { return locationFilter; }
				set
				{
					if (locationFilter == value)
						return;
					locationFilter = value;
					// A filter disables the whole breakpoint in GDB while it is set.
					SetActive = enabled && !HasFilter;
				}
			}

			public bool IsEnabled
			{
				get { return enabled; }
				set
				{
					if (value == enabled)
						return;
					enabled = value;
					// The GDB state is updated first, then copied into each location, and only
					// then is the change event raised.
					SetActive = enabled && !HasFilter;
					foreach (BoundLocation boundLocation in Locations.EnsureNotNull())
						boundLocation.SetState(enabled, activeState);
					Manager.RaiseBreakpointChanged(this, value);
				}
			}

			/// <summary>
			/// Toggles the whole breakpoint by number. If GDB refuses, activeState and the
			/// locations are left as they were.
			/// </summary>
			private bool SetActive
			{
				set
				{
					if (activeState == value)
						return;
					if (Manager.SetBreakpointEnabled(Number.ToString(), value))
					{
						activeState = value;
						foreach (BoundLocation boundLocation in Locations.EnsureNotNull())
							boundLocation.SetState(enabled, activeState);
					}
				}
			}
			public string Location
			{
				get { return location; }
			}

			public BreakpointRequest Request2
			{
				get { return request; }
				set { request = value; }
			}

			/// <summary>
			/// The filter works on a local reference, so it can shrink or null the array without
			/// replacing the stored Locations.
			/// </summary>
			public AddressRange[] FilteredLocations
			{
				get
				{
					AddressRange[] CombinedAttributes = Locations;
					Filter?.ApplyFilter(ref CombinedAttributes);
					return CombinedAttributes;
				}
			}

			public BoundLocation[] Locations
			{
				get { return locations; }
				private set { locations = value; }
			}

			public bool HasLocations
			{
				get { return !FilteredLocations.IsNullOrEmpty(); }
			}

			public bool HasFilter
			{
				get { return Filter != null; }
			}
			#endregion

			#region Methods

			/// <summary>
			/// WriteOnlyToLocal sets both enabled and activeState. The locations are built before
			/// that assignment, so each BoundLocation starts from the field initializers, both
			/// true.
			/// </summary>
			public Breakpoint3(BreakpointManager manager, int number, BreakpointLocation[] locations, BreakpointRequest prt, string Dsc, bool WriteOnlyToLocal)
			{
				Manager = manager;
				Locations = locations != null ? locations.ArraySelect(CreateLocation) : null;
				Request2 = prt;
				Number = number;
				IsTemporary = prt.Temporary;
				location = Dsc;
				activeState = enabled = WriteOnlyToLocal;
			}

			BoundLocation CreateLocation(BreakpointLocation newLocation)
			{
				return new BoundLocation(this, newLocation, enabled, activeState);
			}

			/// <summary>
			/// A disabled breakpoint never matches; otherwise only exact start addresses of the
			/// filtered locations are compared.
			/// </summary>
			public bool ContainsAddress(ulong addr)
			{
				if (!IsEnabled)
					return false;
				AddressRange[] attr = FilteredLocations;
				if (attr == null)
					return false;
				foreach (AddressRange it in attr)
					if (it.Address == addr)
						return true;
				return false;
			}

			/// <summary>
			/// Counts hits locally only until GDB has reported a count through SetHitCount.
			/// </summary>
			public void IncrementHitCount()
			{
				if (!hitCountSet)
					baseHitCount++;
			}

			public void SetHitCount(int value)
			{
				hitCountSet = true;
				baseHitCount = value;
			}

			/// <summary>
			/// A refresh is needed when a condition is set and enabled (or force is given), or when
			/// the skip mode is anything other than Always.
			/// </summary>
			public bool RequiresRefresh(bool force)
			{
				if (Condition != null && (ConditionEnabled || force))
					return true;
				if (SkipMode != SkipCountMode.Always)
					return true;
				return false;
			}

			/// <summary>
			/// If checkCondition is set and the last sent condition evaluates to 0 at this stop,
			/// execution continues and nothing else runs. Otherwise the condition is re-based on
			/// its current value, so GDB stops when the value changes; for example, Condition "x"
			/// with x now 5 sends "(x) != 5". The skip count is then re-sent. Errors are logged and
			/// return before the skip count step.
			/// </summary>
			public void ApplyToTarget(CompletionHandle handle, bool checkCondition)
			{
				GdbSession2 session = Manager.Owner;
				ulong conditionValue;
				if (checkCondition && appliedCondition != null && session.TryEvaluateAddress(appliedCondition, out conditionValue, -1, -1) && conditionValue == 0)
				{
					handle.Continue();
					return;
				}
				if (Condition != null && ConditionEnabled)
				{
					string LocalConstantValue = session.EvaluateExpression(Condition, -1, -1, true);
					if (LocalConstantValue == null)
					{
						session.LogError(GdbSession2.ProductName + " was unable to evaluate the breakpoint condition expression.");
						return;
					}
					string condition = string.Format("({0}) != {1}", Condition, LocalConstantValue);
					if (!SendCondition(condition))
					{
						session.LogError(GdbSession2.ProductName + " was unable to update the breakpoint condition.");
						return;
					}
				}
				if (SkipMode != SkipCountMode.Always)
					ApplySkipCount(session);
			}

			public void SwapWith(Breakpoint3 other)
			{
				// Numbers and locations trade places between the two objects. Each side gets
				// fresh copies built from the same location info, so every BoundLocation belongs
				// to the breakpoint that holds it.
				int s6 = other.Number; other.Number = Number; Number = s6;
				BoundLocation[] p6 = other.Locations;
				other.Locations = Locations?.ArraySelect(other.CloneLocation);
				Locations = p6?.ArraySelect(CloneLocation);
			}

			/// <summary>
			/// Builds fresh BoundLocations first. When both the old and new sets hold more than one
			/// location, old objects at matching addresses are reused so their user data, filter
			/// and flags survive. It returns true when the count changes or any address is new; for
			/// example, old {A, B} and new {B, C} reuses B, creates C and returns true. A pure
			/// reordering returns false.
			/// </summary>
			public bool UpdateLocations(BreakpointLocation[] newLocations)
			{
				BoundLocation[] q2 = (newLocations != null) ? newLocations.ArraySelect(CreateLocation) : null;
				if (newLocations == null && Locations == null)
					return false;
				if (newLocations == null || Locations == null)
				{
					Locations = q2;
					return true;
				}
				// With exactly one location on each side, a matching address keeps the old object
				// and discards the fresh one.
				if (newLocations.Length == 1 && Locations.Length == 1)
				{
					if (newLocations[0].address == Locations[0].Address)
						return false;
					Locations = q2;
					return true;
				}
				var OldMap = new Dictionary<ulong, BoundLocation>();
				if (Locations != null)
					foreach (var boundLocation in Locations)
						OldMap[boundLocation.Address] = boundLocation;
				bool AreLocationsModified = Locations.Length != newLocations.Length;
				for (int i = 0; i < newLocations.Length; i++)
				{
					BoundLocation q4;
					if (OldMap.TryGetValue(newLocations[i].address, out q4))
						q2[i] = q4;
					else
						AreLocationsModified = true;
				}
				Locations = q2;
				return Locations.Length != newLocations.Length || AreLocationsModified;
			}

			/// <summary>
			/// When breakpoint notifications are not reliable, it first reloads baseHitCount from
			/// the "times" field of the first -break-info entry. It then sends a -break-after value
			/// derived from the skip mode.
			/// </summary>
			internal void ApplySkipCount(GdbSession2 ad1)
			{
				if (!ad1.Settings.Features.ReliableBreakpointNotifications)
				{
					var ad3 = ad1.ParseResult(ad1.ExecuteMi(string.Format("-break-info {0}", Number), default(CommandOptions2)), true, false);
					if (ad3 != null)
					{
						System.Collections.IEnumerable ProcessedStopList = null;
						var StopList = ad3.GetValue("BreakpointTable.body");
						if (StopList is MiOutput.MiList)
							ProcessedStopList = (StopList as MiOutput.MiList).Items;
						else if (StopList == null)
						{
							StopList = ad3.GetValue("BreakpointTable");
							if (StopList is MiOutput.MiTuple)
								ProcessedStopList = (StopList as MiOutput.MiTuple).Items;

						}
						if (ProcessedStopList != null)
						{
							foreach (var it in ProcessedStopList)
							{
								MiOutput.MiTuple BasicInfo = null;
								if (it is MiOutput.MiInstruction)
									BasicInfo = (it as MiOutput.MiInstruction).Value as MiOutput.MiTuple;
								else
									BasicInfo = it as MiOutput.MiTuple;
								if (BasicInfo != null)
								{
									int TimesHit = BasicInfo.GetInt("times", -1);
									// Only the first tuple is read; if it has no "times", the base
									// count is left unchanged.
									if (TimesHit == -1)
										break;
									baseHitCount = TimesHit;
									break;
								}
							}
						}
					}
				}
				// Equal with IgnoreCount 5 and 2 hits gives 2, so GDB ignores two hits and stops
				// on hit 5; at 5 or more hits the value is int.MaxValue. GreaterOrEqual uses the
				// same formula clamped at 0. MultipleOf with IgnoreCount 4 and 6 hits gives
				// (6/4+1)*4-6-1 = 1, so the stop lands on hit 8; an IgnoreCount of 0 or less gives
				// 0.
				int NewCount = HitCount;
				int BreakAfterValue = 0;
				switch (SkipMode)
				{
					case SkipCountMode.Equal:
						if (IgnoreCount > NewCount)
							BreakAfterValue = (IgnoreCount - NewCount - 1);
						else
							BreakAfterValue = int.MaxValue;
						break;
					case SkipCountMode.GreaterOrEqual:
						BreakAfterValue = Math.Max(0, IgnoreCount - NewCount - 1);
						break;
					case SkipCountMode.Always:
						BreakAfterValue = 0;
						break;
					case SkipCountMode.MultipleOf:
						if (IgnoreCount > 0)
							BreakAfterValue = (NewCount / IgnoreCount + 1) * IgnoreCount - NewCount - 1;
						break;
				}
				var ad4 = ad1.ParseResult(ad1.ExecuteMi("-break-after " + Number + " " + BreakAfterValue, default(CommandOptions2)), true, false);
				if (ad4 == null || ad4.RecordClass != "done")
				{
					ad1.LogError(GdbSession2.ProductName + " was unable to update the breakpoint skip count.");
				}
			}

			public bool IsActive()
			{
				return activeState;
			}

			/// <summary>
			/// Sends -break-condition for this number. An empty condition is stored as null, which
			/// makes the check in ApplyToTarget skip the evaluation.
			/// </summary>
			bool SendCondition(string condition)
			{
				var ad6 = Manager.Owner.ExecuteDoneCommand("-break-condition " + Number + " " + condition);
				if (ad6 == null || ad6.RecordClass != "done")
					return false;
				appliedCondition = condition.NullIfEmpty();
				return true;
			}

			/// <summary>
			/// Does nothing when the condition and flag are unchanged. The new values are stored
			/// before sending, so after a failure the fields already hold them. A disabled, empty
			/// or unevaluable condition is sent as "", which clears it in GDB.
			/// </summary>
			public bool SetCondition(string b, bool a)
			{
				if (Condition == b && ConditionEnabled == a)
					return true;
				ConditionEnabled = a;
				Condition = b;
				GdbSession2 j2 = Manager.Owner;
				using (j2.TryAcquireSession(j2.AsyncSupportsBreakpoints))
				{
					if (a && !string.IsNullOrEmpty(b))
					{
						string LocalConstantValue = j2.EvaluateExpression(b, -1, -1, true);
						if (LocalConstantValue != null)
							b = "(" + b + ") != " + LocalConstantValue;
						else
							b = "";
					}
					else
						b = "";
					if (!SendCondition(b))
						return false;
				}
				return true;
			}

			/// <summary>
			/// Builds a new BoundLocation from the same info with this breakpoint's current flags;
			/// user data and filter are not carried over.
			/// </summary>
			BoundLocation CloneLocation(BoundLocation original)
			{
				return CreateLocation(original.info);
			}
			#endregion
		}

		/// <summary>
		/// Hides every location: FilteredLocations becomes null, HasLocations false and
		/// ContainsAddress false.
		/// </summary>
		private class NullLocationFilter : LocationFilter
		{
			public void ApplyFilter(ref AddressRange[] ranges)
			{
				ranges = null;
			}
		}
	}
}
