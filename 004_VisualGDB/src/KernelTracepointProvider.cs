/*
 * Discovers kernel tracepoints by pairing each module's exported "__tracepoint_" symbols with
 * matching "__traceiter_" function symbols, and exposes every pair as a tracepoint node. Items
 * builds this list lazily and rebuilds it whenever the process's Version changes, while Resolve
 * looks up a single saved location by module qualifier and name. Each pair becomes a
 * NamedTracepoint, whose traceable arguments come from the iterator function's pointer parameters
 * and which builds a probe keyed by the tracepoint symbol name.
 */
using MeldeTia.Tools;
using ZalmeZa.FileFormats.TraceFiles;
using System;
using System.Collections.Generic;
using System.Linq;
using VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend;

public class KernelTracepointProvider : ITracepointDescriptor
{
    /// <summary>
    /// Compared against process.Version in Items; together with a null _TracePoints it decides when
    /// the list is rebuilt.
    /// </summary>
    private int _LastKnownSymbolUpdateCounter = -1;
    private TracepointNode[] _TracePoints;
    public const string ProviderName = "com.dravidor.trace.linuxkernel.tracepoints";
    private readonly TraceableFunctionProvider process;

    public KernelTracepointProvider(TraceableFunctionProvider process)
    {
        _LastKnownSymbolUpdateCounter = -1;
        this.process = process;
    }

    private void AddWarning(string message)
    {
        Diagnostics2.Log.Warning(message);
    }


    private const string IteratorPrefix = "__traceiter_";
    private const string ConstEntityPrefix = "__tracepoint_";

    public TracepointNode Resolve(PersistentTracepointLocation location)
    {
        // The first loaded module whose qualifier matches is used.
        var mod = process.Modules.FirstOrDefault(m => m.Qualifier == location.Qualifier);
        if (mod == null)
            throw new Exception("The '" + location.Qualifier + "' module is not loaded");

        // The using block releases the symbol lock on every exit path, including both throws
        // below.
        using (var s = mod.LockSymbols(ExportOptions.Verbose))
        {
            if (s.Symbols == null)
                throw new Exception("The '" + location.Qualifier + "' module has no symbols");
            var constEntity = s.Symbols.FindEntry(ConstEntityPrefix + location.LocationID);
            var iterator = s.Symbols.FindEntry(IteratorPrefix + location.LocationID);

            var addr = constEntity.Value;
            // An address of zero or ulong.MaxValue, or an iterator with invalid matching info,
            // counts as missing and ends in the KeyNotFoundException below. Unlike
            // LoadTracepoints, no type or argument count check is made here.
            if (addr != 0 && addr != ulong.MaxValue && iterator.MatchingInfo.IsValid)
            {
                return new NamedTracepoint(this, mod, location.LocationID, addr, iterator);
            }

            throw new KeyNotFoundException("The '" + location.Qualifier + "' module does not have a '" + location.LocationID +
                                           "' tracepoint");
        }
    }

    public IEnumerable<TracepointNode> Items
    {
        get
        {
            // The version is read before loading starts, so if it changes during the load, the
            // stored counter is already stale and the next read reloads again.
            if (_TracePoints == null || process.Version != _LastKnownSymbolUpdateCounter)
            {
                int counter = process.Version;
                _TracePoints = LoadTracepoints();
                _LastKnownSymbolUpdateCounter = counter;
            }
            return _TracePoints;
        }
    }

    private TracepointNode[] LoadTracepoints()
    {
        List<TracepointNode> result = new List<TracepointNode>();
        foreach (var module in process.EnumerateDataItems(ExportOptions.Verbose))
        {
            var ds = module.Symbols;
            // Maps the suffix after "__traceiter_" to that symbol's index; with duplicate names
            // the later index wins.
            var iteratorMap = new Dictionary<string, int>();
            for (int i = 0; i < ds.ExportedSymbols.Length; i++)
            {
                if (ds.ExportedSymbols[i].Name?.StartsWith(IteratorPrefix) ?? false)
                    iteratorMap[ds.ExportedSymbols[i].Name.Substring(IteratorPrefix.Length)] = i;
            }

            foreach (var sym in ds.ExportedSymbols)
            {
                // "!= true" also skips symbols whose name is null.
                if (sym.Name?.StartsWith(ConstEntityPrefix) != true)
                    continue;
                var expr = sym.MatchingInfo;
                var ei = expr.InnerExpressionEncoding?.Resolve();

                // Keeps only symbols whose resolved inner encoding is a FunctionSymbol with
                // FinalType "tracepoint"; a null resolution fails the cast and is skipped.
                if ((ei as Definition.FunctionSymbol)?.FinalType != "tracepoint")
                    continue;
                // For example "__tracepoint_foo" yields "foo", which is then looked up in
                // iteratorMap as the suffix of "__traceiter_foo".
                string tracePointName = sym.Name.Substring(ConstEntityPrefix.Length);

                if (!iteratorMap.TryGetValue(tracePointName, out var iteratorIndex))
                {
                    AddWarning("Failed to locate tracepoint iterator for " + tracePointName);
                    continue;
                }

                var iterator = ds.ExportedSymbols[iteratorIndex];
                expr = iterator.MatchingInfo;
                if (!expr.Flags.IsFunction)
                {
                    AddWarning(string.Format("{0} is not a function", iterator));
                    continue;
                }

                var binding = new NamedTracepoint(this, module.Module, tracePointName, sym.Value, iterator);
                // The argument list holds only pointer parameters after the first, so an iterator
                // without such parameters is dropped with a warning.
                if (binding.Arguments.ItemCount == 0)
                {
                    AddWarning(string.Format("{0} has no arguments", iterator));
                    continue;
                }

                result.Add(binding);
            }
        }

        return result.ToArray();
    }

    public ITracepointProvider[] FindByName(string kind)
    {
        // Always returns null.
        return null;
    }

    public string Description => "Kernel tracepoints";
    public string DisplayName => ProviderName;
    public TracepointTypeIcon Icon => TracepointTypeIcon.KernelTracepoint;

    private class NamedTracepoint : TracepointNode, ITracepointInfo
    {
        private readonly PersistentTracepointLocation _PersistentLocation;
        private readonly string tracePointName;
        private readonly IModule module;
        private readonly KernelTracepointProvider owner;
        public readonly ulong Address;
        public readonly TraceableItemList Arguments;

        public NamedTracepoint(KernelTracepointProvider owner,
            IModule module, string tracePointName,
            ulong address, FdeIndex.Symbol2 iteratorEntry)
        {
            this.owner = owner;
            this.tracePointName = tracePointName;
            this.module = module;
            Address = address;
            // A null module gives a location with a null qualifier.
            _PersistentLocation =
                new PersistentTracepointLocation(ProviderName, module?.Qualifier, tracePointName);

            var args = new List<TraceableItemList.ItemEntry>();
            // Starting at -1 makes the first increment yield 0. Non-pointer parameters still
            // advance the index, so operands follow the original parameter positions shifted down
            // by one.
            int argumentIndex = -1;
            var calleeType = iteratorEntry.MatchingInfo;
            foreach (var t in calleeType.ParametersInOrder())
            {
                argumentIndex++;

                var parameter = t.Flags;
                if (!parameter.IsPointer)
                    continue;
                var t_inner = t.InnerExpressionEncoding?.Resolve();
                // The parameter at index 0 is never exposed as an argument. For example, a pointer
                // at position 2 becomes immediate operand 1.
                if (t_inner == null || argumentIndex == 0)
                    continue;
                args.Add(new TraceableItemList.ItemEntry(parameter.Name,
                    t_inner, new TraceOperand.ImmediateOperand(argumentIndex - 1),
                    TypeSizeResolver.GetAvailableDisposalActions(calleeType.GetParameterType(parameter))));
            }

            Arguments = new TraceableItemList(args, "Tracepoint Arguments", owner.process.Platform,
                owner.process.Target, iteratorEntry.MatchingInfo.Type.MaximumDereferenceDepth);
        }

        public override string ToString()
        {
            // Returns the bare tracepoint name, the same value as Condition.
            return Condition;
        }

        public PersistentTracepointLocation Location => _PersistentLocation;
        /// <summary>
        /// Builds a new array from the process's data items and this tracepoint's Arguments on
        /// every read.
        /// </summary>
        public ITraceableDataItem[] DataItems => DataExtensions.PrependSlow<ITraceableDataItem>(owner.process.DataItems, Arguments).ToArray();
        public string Condition => tracePointName;
        public SourceLine Kind => default(SourceLine);
        public TracepointNode[] Children => null;

        public TracepointTypeIcon Icon => TracepointTypeIcon.KernelTracepoint;
        public IModule Module => module;
        public string Description => "Named tracepoint (" + tracePointName + ")";

        public IProbe CreateProbe()
        {
            // The probe is named by the full "__tracepoint_" symbol and is given the number of
            // collected arguments.
            return new ProbeFactory.ProbeBuilder(ConstEntityPrefix + tracePointName, Arguments.ItemCount);
        }
    }
}
