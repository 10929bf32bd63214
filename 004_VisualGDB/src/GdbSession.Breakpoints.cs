/*
 * Keeps breakpoint state for a GDB/MI session. BreakpointSpec builds the insert or watch command
 * text, and Breakpoint holds one numbered breakpoint's locations and hit counts and pushes
 * condition and skip-count changes through -break-condition, -break-info and -break-after.
 * BreakpointList keeps a lock-guarded list of BreakpointInfo entries that Apply edits and the Find
 * methods search. BreakpointSync reconciles wanted locations with live breakpoints through the
 * owner's p2 and t2.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;

public partial class GdbSession : GdbDebugger
{
	public partial class Breakpoints
	{
		private partial class BreakpointList : BreakpointStoreBase
		{
			/// <summary>
			/// Edits dpe under its lock only when update.g has a value and update.e is set; any
			/// other non-null update sets h instead. With f set, update.d is added, or a new entry
			/// is built from the update when d is null.
			/// </summary>
			public void Apply(BreakpointUpdate update)
			{
				if (update == null)
					return;

				if (update.g.HasValue && update.e != null)
				{
					lock (dpe)
					{
						if (update.f)
						{
							DebugModel.BreakpointInfo info = update.d;
							if (info == null)
							{
								info = new DebugModel.BreakpointInfo();
								info.j = update.e;
								// The short name is the text after the last backslash or slash:
								// "src/app/main.c" gives "main.c", and a path with no separator is
								// used whole.
								int lastSeparator = info.j.LastIndexOfAny(new char[] { '\\', '/' });
								if (lastSeparator == -1)
									info.g = info.j;
								else
									info.g = info.j.Substring(lastSeparator + 1);
								if (update.h.HasValue)
									info.f = update.h.Value;
								info.i = update.g.Value;
								info.b = update.b;
								info.k = update.c;
							}
							dpe.Add(info);
							return;
						}

						// Without f, each entry whose i equals update.g or whose j equals update.e
						// is removed; the i-- re-checks the slot the next entry shifts into, so
						// adjacent matches are not skipped.
						for (int i = 0; i < dpe.Count; i++)
						{
							if (dpe[i].i == update.g.Value || dpe[i].j == update.e)
								dpe.RemoveAt(i--);
						}
					}
				}
				else
					h = true;
			}

			public override DebugModel.BreakpointInfo FindByLocation(string location)
			{
				// The field is read once into a local, so the null check and the lock cover the
				// same list object; the first exact, case-sensitive match wins.
				List<DebugModel.BreakpointInfo> list = dpe;
				if (list == null)
					return null;

				lock (list)
				{
					foreach (DebugModel.BreakpointInfo info in list)
					{
						if (info.j == location)
							return info;
					}
				}
				return null;
			}

			public override DebugModel.BreakpointInfo FindByAddress(ulong address)
			{
				// Returns the first entry, in list order, whose h accepts the address, under the
				// same lock that Apply takes.
				List<DebugModel.BreakpointInfo> list = dpe;
				if (list == null)
					return null;

				lock (list)
				{
					foreach (DebugModel.BreakpointInfo info in list)
					{
						if (info.h(address))
							return info;
					}
				}
				return null;
			}
		}

		private class ActiveCommandScope : IDisposable
		{
			readonly Breakpoints _Owner;
			readonly CommandModel.CommandRequest _Request;

			/// <summary>
			/// The scope is stored in the owner's g1 atomically, and Dispose writes null back, so
			/// g1 points at it from construction until disposal unless another scope replaces it.
			/// </summary>
			public ActiveCommandScope(Breakpoints owner, CommandModel.CommandRequest request)
			{
				_Owner = owner;
				Interlocked.Exchange<ActiveCommandScope>(ref _Owner.g1, this);
				_Request = request;
			}

			public void Dispose()
			{
				Interlocked.Exchange<ActiveCommandScope>(ref _Owner.g1, null);
			}

			public MiOutput.MiRecord GetResult()
			{
				return _Request.b;
			}
		}

		public class BreakpointLocation
		{
			public ulong Address;
			public string Description;

			public BreakpointLocation(ulong address, string description = null)
			{
				Address = address;
				Description = description;
			}

			public override string ToString()
			{
				return string.Format("0x{0:x}", Address);
			}
		}

		private class Breakpoint
		{
			int _Number;
			object _UserData;
			global::ThreadContext _Context;
			int _HitCountBase;
			int _HitCountOffset;
			bool _IsEnabled;
			string _Location;
			BreakpointSpec _Spec;
			bool _IsTemporary;
			bool _HitCountFrozen;

			internal bool _IsActive;
			internal bool _Overridden;
			internal bool _OverrideShouldStop;
			internal string Condition;
			internal bool ConditionChanged;
			internal IgnoreCountMode IgnoreMode;
			internal int IgnoreValue;

			public ExecutionState State { get; set; }

			public int Number
			{
				get { return _Number; }
				set { _Number = value; }
			}

			public bool IsActive
			{
				get { return _IsActive; }
			}

			public object UserData
			{
				get { return _UserData; }
				set { _UserData = value; }
			}

			public global::ThreadContext Context
			{
				get { return _Context; }
				set { _Context = value; }
			}

			public int HitCount
			{
				// Setting HitCount stores only the difference from the base: with base 5, setting
				// 8 stores offset 3, and after one IncrementHitCount the getter yields 9.
				get { return _HitCountBase + _HitCountOffset; }
				set { _HitCountOffset = value - _HitCountBase; }
			}

			public bool ShouldStop
			{
				get
				{
					if (!_Overridden)
						return IsEnabled;
					return _OverrideShouldStop;
				}
			}

			public bool IsEnabled
			{
				get { return _IsEnabled; }
				set { _IsEnabled = value; }
			}

			public string Location
			{
				get { return _Location; }
			}

			public BreakpointSpec Spec
			{
				get { return _Spec; }
				set { _Spec = value; }
			}

			public BreakpointLocation[] Locations
			{
				// An overridden breakpoint reports no locations, which makes HasLocations false
				// and ContainsAddress return false, while ActiveLocations keeps the stored array.
				get
				{
					if (!_Overridden)
						return ActiveLocations;
					return null;
				}
			}

			public BreakpointLocation[] ActiveLocations { get; private set; }

			public bool HasLocations
			{
				get { return Locations != null; }
			}

			public Breakpoint(int number, BreakpointLocation[] locations, BreakpointSpec spec, string location)
			{
				ActiveLocations = locations;
				Spec = spec;
				Number = number;
				_IsTemporary = spec.Temporary;
				_Location = location;
			}

			public bool ContainsAddress(ulong address)
			{
				if (!IsEnabled)
					return false;

				BreakpointLocation[] locations = Locations;
				if (locations == null)
					return false;

				foreach (BreakpointLocation location in locations)
				{
					if (location.Address == address)
						return true;
				}
				return false;
			}

			/// <summary>
			/// After ResetHitCount the base stops counting here; only the -break-info read in
			/// UpdateSkipCount still changes it.
			/// </summary>
			public void IncrementHitCount()
			{
				if (!_HitCountFrozen)
					_HitCountBase++;
			}

			public void ResetHitCount(int value)
			{
				_HitCountFrozen = true;
				_HitCountBase = value;
			}

			public bool NeedsAction
			{
				get { return Condition != null && ConditionChanged || IgnoreMode != IgnoreCountMode.a; }
			}

			/// <summary>
			/// The condition is sent as a comparison with its current value: Condition "x"
			/// evaluating to 5 becomes "(x) != 5", so GDB stops once the value differs. If
			/// evaluation or -break-condition fails, v6 gets a message and the skip count is not
			/// updated.
			/// </summary>
			public void ApplyToDebugger(GdbSession session, CommandScope scope)
			{
				if (Condition != null && ConditionChanged)
				{
					string value = session.EvaluateExpression(Condition, -1, -1, true);
					if (value == null)
					{
						session.v6(GdbSession.f1 + " was unable to evaluate the breakpoint condition expression.");
						return;
					}

					string condition = string.Format("({0}) != {1}", Condition, value);
					MiOutput.MiRecord result = session.e3(session.ma("-break-condition {0} {1}", new object[] { Number, condition }), true, false);
					if (result == null || result.b != "done")
					{
						session.v6(GdbSession.f1 + " was unable to update the breakpoint condition.");
						return;
					}
				}

				if (IgnoreMode != IgnoreCountMode.a)
					UpdateSkipCount(session);
			}

			public void SwapWith(Breakpoint other)
			{
				int number = other.Number;
				other.Number = Number;
				Number = number;

				BreakpointLocation[] locations = other.ActiveLocations;
				// The stored locations are exchanged, so an overridden breakpoint still hands its
				// locations to the other one.
				other.ActiveLocations = ActiveLocations;
				ActiveLocations = locations;
			}

			/// <summary>
			/// Returns whether the set changed and reuses known BreakpointLocation objects by
			/// address, so their Description survives. Two single locations with equal addresses
			/// keep the old array. Otherwise incoming entries are replaced in place: old {0x10,
			/// 0x20} and new {0x20, 0x30} keep the 0x20 object and report a change.
			/// </summary>
			public bool MergeLocations(BreakpointLocation[] locations)
			{
				if (locations == null && ActiveLocations == null)
					return false;

				if (locations == null || ActiveLocations == null)
				{
					ActiveLocations = locations;
					return true;
				}

				if (locations.Length == 1 && ActiveLocations.Length == 1)
				{
					if (locations[0].Address == ActiveLocations[0].Address)
						return false;
					ActiveLocations = locations;
					return true;
				}

				Dictionary<ulong, BreakpointLocation> existing = new Dictionary<ulong, BreakpointLocation>();
				if (ActiveLocations != null)
				{
					foreach (BreakpointLocation location in ActiveLocations)
						existing[location.Address] = location;
				}

				bool changed = ActiveLocations.Length != locations.Length;
				for (int i = 0; i < locations.Length; i++)
				{
					BreakpointLocation match;
					if (existing.TryGetValue(locations[i].Address, out match))
						locations[i] = match;
					else
						changed = true;
				}

				ActiveLocations = locations;
				return changed;
			}

			/// <summary>
			/// Without reliable notifications, the base is first set from the times field of the
			/// first row -break-info returns, even when frozen; a missing field leaves it alone.
			/// Rows come from a BreakpointTable.body list or the h of a BreakpointTable tuple, each
			/// a tuple or a named result wrapping one.
			/// </summary>
			internal void UpdateSkipCount(GdbSession session)
			{
				MiOutput.MiRecord result;
				if (!session.settings.Features.ReliableBreakpointNotifications)
				{
					result = session.e3(session.ma("-break-info {0}", new object[] { Number }), true, false);
					if (result != null)
					{
						IEnumerable rows = null;
						MiOutput.MiValue table = result.a("BreakpointTable.body");
						if (table is MiOutput.MiList)
							rows = (table as MiOutput.MiList).a;
						else if (table == null)
						{
							table = result.a("BreakpointTable");
							if (table is MiOutput.MiTuple)
								rows = (table as MiOutput.MiTuple).h;
						}

						if (rows != null)
						{
							foreach (object row in rows)
							{
								MiOutput.MiTuple tuple = null;
								if (!(row is MiOutput.MiNamedResult))
									tuple = row as MiOutput.MiTuple;
								else
									tuple = (row as MiOutput.MiNamedResult).b as MiOutput.MiTuple;

								if (tuple != null)
								{
									int times = tuple.i("times", -1);
									if (times == -1)
										break;
									_HitCountBase = times;
									break;
								}
							}
						}
					}
				}

				// Skip count is the number of hits GDB ignores before the next stop. Mode b: value
				// 10 at hit 3 gives 6, stopping at hit 10, and int.MaxValue once hits reach the
				// value. Mode d is the same but not below 0. Mode c: value 4 at hit 5 gives
				// (1+1)*4-5-1 = 2, stopping at hit 8.
				int hitCount = HitCount;
				int skipCount = 0;
				switch (IgnoreMode)
				{
					case IgnoreCountMode.b:
						if (IgnoreValue > hitCount)
							skipCount = IgnoreValue - hitCount - 1;
						else
							skipCount = int.MaxValue;
						break;
					case IgnoreCountMode.d:
						skipCount = Math.Max(0, IgnoreValue - hitCount - 1);
						break;
					case IgnoreCountMode.e:
						skipCount = 0;
						break;
					case IgnoreCountMode.c:
						if (IgnoreValue > 0)
							skipCount = (hitCount / IgnoreValue + 1) * IgnoreValue - hitCount - 1;
						break;
				}

				result = session.e3(session.ma("-break-after {0} {1}", new object[] { Number, skipCount }), true, false);
				if (result == null || result.b != "done")
				{
					session.v6(GdbSession.f1 + " was unable to update the breakpoint skip count.");
					return;
				}
			}
		}

		/// <summary>
		/// Describes what to insert: a file and line (line in Value), a location expression, or an
		/// address in Value; each constructor starts it pending, not hardware and not temporary.
		/// </summary>
		public struct BreakpointSpec
		{
			public bool Pending;
			public bool Hardware;
			public bool Temporary;
			public string File;
			public ulong Value;
			public BreakpointKind Kind;
			public string Location;
			public bool Flag;

			public bool IsWatch
			{
				get { return Kind == BreakpointKind.b || Kind == BreakpointKind.h || Kind == BreakpointKind.g; }
			}

			public BreakpointSpec(string file, int line)
			{
				Pending = true;
				Hardware = false;
				Temporary = false;
				File = file;
				Value = (ulong)line;
				Kind = BreakpointKind.e;
				Location = null;
				Flag = false;
			}

			public BreakpointSpec(string location)
			{
				Pending = true;
				Hardware = false;
				Temporary = false;
				Kind = BreakpointKind.a;
				Location = location;
				File = null;
				Value = 0;
				Flag = false;
			}

			public BreakpointSpec(ulong address)
			{
				Pending = true;
				Hardware = false;
				Temporary = false;
				Kind = BreakpointKind.f;
				Location = null;
				Value = address;
				File = null;
				Flag = false;
			}

			public string Command
			{
				get
				{
					string flags = "";
					if (Hardware)
						flags += " -h";
					if (Pending)
						flags += " -f";
					if (Temporary)
						flags += " -t";

					switch (Kind)
					{
						case BreakpointKind.e:
							return string.Format("-break-insert{0} {1}:{2}", flags, File, Value);
						case BreakpointKind.b:
							return "-break-watch -r " + Location;
						case BreakpointKind.h:
							return "-break-watch " + Location;
						case BreakpointKind.g:
							return "-break-watch -a " + Location;
						case BreakpointKind.d:
							throw new Exception("Attempting to create a catchpoint via generic breakpoint API");
						case BreakpointKind.a:
							return "-break-insert" + flags + " " + Location;
						case BreakpointKind.f:
							return string.Format("-break-insert{0} *0x{1:x}", flags, Value);
						default:
							throw new Exception("Unsupported breakpoint type");
					}
				}
			}
		}

		public class BreakpointEventArgs : EventArgs
		{
		}

		public partial struct CXXCatchpoint
		{
			/// <summary>
			/// Each known type maps to its keyword with Argument after a space, e.g. Throw with
			/// "std::exception" gives "throw std::exception"; any other type gives an empty string.
			/// </summary>
			public string Request
			{
				get
				{
					string request;
					switch (Type)
					{
						case CatchpointType.Throw:
							request = "throw";
							break;
						case CatchpointType.Rethrow:
							request = "rethrow";
							break;
						case CatchpointType.Catch:
							request = "catch";
							break;
						default:
							return "";
					}

					if (!string.IsNullOrEmpty(Argument))
						request = request + " " + Argument;
					return request;
				}
			}
		}

		private struct BreakpointSync
		{
			/// <summary>
			/// Stores owner.p2(location) when enabled and absent, hands a present breakpoint to t2
			/// and clears it when disabled, and otherwise changes nothing, so an existing
			/// breakpoint is not moved to a new location.
			/// </summary>
			public void SyncBreakpoint(Breakpoints owner, ref Breakpoint breakpoint, bool enabled, string location)
			{
				if (enabled)
				{
					if (breakpoint == null)
					{
						breakpoint = owner.p2(location);
						return;
					}
				}
				else if (breakpoint != null)
				{
					owner.t2(breakpoint);
					breakpoint = null;
				}
			}

			/// <summary>
			/// Wanted locations keep their existing breakpoint, new ones get owner.p2, and
			/// leftovers go to t2. A null list releases everything, and an empty result is stored
			/// as null.
			/// </summary>
			public void SyncBreakpoints(Breakpoints owner, ref Dictionary<string, Breakpoint> breakpoints, IEnumerable<string> locations)
			{
				if (locations == null)
				{
					if (breakpoints != null)
					{
						foreach (KeyValuePair<string, Breakpoint> kv in breakpoints)
							owner.t2(kv.Value);
					}
					breakpoints = null;
					return;
				}

				Dictionary<string, Breakpoint> updated = new Dictionary<string, Breakpoint>();
				foreach (string location in locations)
				{
					Breakpoint breakpoint;
					if (breakpoints != null && breakpoints.TryGetValue(location, out breakpoint))
						breakpoints.Remove(location);
					else
						breakpoint = owner.p2(location);

					// A null from p2 leaves the location out, so the next sync calls p2 for it
					// again.
					if (breakpoint != null)
						updated[location] = breakpoint;
				}

				if (breakpoints != null)
				{
					foreach (KeyValuePair<string, Breakpoint> kv in breakpoints)
						owner.t2(kv.Value);
				}

				if (updated.Count == 0)
					updated = null;
				breakpoints = updated;
			}
		}
	}

	public class FrameCache
	{
		public class AddressSymbolCache
		{
			public Dictionary<ulong, DisassembledLine[]> LinesByAddress;

			public AddressSymbolCache()
			{
				LinesByAddress = new Dictionary<ulong, DisassembledLine[]>();
			}
		}
	}
}
