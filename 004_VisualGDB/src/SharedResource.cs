/*
 * Reference-counts a parse result held in a DependencyReader. ResourceHandle instances share
 * ownership of it, and the reader is disposed when the last handle is released. Acquire creates a
 * handle. UpdateIfChanged rechecks the reader only when the change counter moves or a second has
 * passed.
 */
using System;
using System.Threading;
using MeldeTia.Tools;
using CppProjectEngine.Interfaces;

public class SharedResource : IDisposable
{
    int refCount;
    public readonly ISemanticOutline Owner;
    readonly DependencyReader reader;
    readonly ProjectCodeSense project;

    static int _counter;
    public readonly int Id;

    DateTime lastCheckTime;
    long lastCheckedVersion = -1;

    public SharedResource(ProjectCodeSense project, ISemanticOutline owner, DependencyReader reader)
    {
        Owner = owner;
        this.project = project;
        this.reader = reader;
        // The shared static counter is incremented atomically, so every instance gets a distinct
        // Id starting at 1.
        Id = Interlocked.Increment(ref _counter);
    }

    /// <summary>
    /// Each parse result has its own version (its Id).
    /// </summary>
    public int Version => Id;

    /// <summary>
    /// What the engine reported for the parsed file.
    /// </summary>
    public DependencyReader.ParseResults Result => Owner.Results;

    public bool IsCurrent()
    {
        return project.IsParseResultValid(reader);
    }

    public void Dispose()
    {
        // Exceptions from disposing the reader are swallowed.
        try
        {
            reader?.Dispose();
        }
        catch
        {
        }
    }

    public static ResourceHandle Acquire(SharedResource resource)
    {
        if (resource == null)
            return null;
        return new ResourceHandle(resource);
    }

    internal DependencyReader GetTarget()
    {
        return reader;
    }

    public byte[] GetContent()
    {
        return reader.GetData(ContentKind2.Source);
    }

    internal bool UpdateIfChanged(PathUtilities2 paths, bool requireComplete)
    {
        var r = reader;
        if (r == null)
            return false;

        long version = paths.ChangeCounter;
        // A success recorded for the same counter within the last second is reused without asking
        // the reader, even when requireComplete differs from the earlier call. For example, a
        // check at counter 5 followed 0.5 s later by another at 5 returns true at once, while at
        // 1.2 s the reader is checked again.
        if (version == lastCheckedVersion)
        {
            if ((DateTime.Now - lastCheckTime).TotalSeconds < 1)
                return true;
        }

        if (!r.IsValid())
            return false;
        if (requireComplete && !r.IsComplete)
            return false;

        // Only successful checks are recorded, so a failure is rechecked on the next call.
        lastCheckedVersion = version;
        lastCheckTime = DateTime.Now;
        return true;
    }

    public class ResourceHandle : IDisposable
    {
        public SharedResource Target
        {
            get
            {
                return _Target;
            }
        }

        SharedResource _Target;
        public ResourceHandle(SharedResource target)
        {
            _Target = target;
            // Each handle adds one reference. The first handle takes the count from 0 to 1.
            Interlocked.Increment(ref Target.refCount);
        }

        public void Dispose()
        {
            // Swapping in null makes repeated Dispose calls, including the one from the finalizer,
            // do nothing after the first.
            var res = Interlocked.Exchange(ref _Target, null);
            if (res == null)
                return;

            if (Interlocked.Decrement(ref res.refCount) == 0)
                res.Dispose();
        }

        ~ResourceHandle()
        {
            Dispose();
        }

        public ResourceHandle Clone()
        {
            return new ResourceHandle(_Target);
        }

        public EntityReferences FindReferences(SymbolInfo entity, string queryText, bool requiresUniqueEntityList, FindOptions options)
        {
            // Returns null if the handle has been disposed or no references were collected.
            var obj = _Target?.GetTarget()?.CollectReferences(entity, queryText, requiresUniqueEntityList, (int)options);
            if (obj == null)
                return null;
            return new EntityReferences(entity, obj.Version) { References = obj.ParseIncludes() };
        }
    }
}
