/*
 * Hands out one session per location; each session caches a chunk that it loads from a file and
 * writes back to the same file. A session builds an empty chunk through the subclass's
 * CreateEmptyChunk, then fills it through LoadChunk from the path formed by combining the location
 * with the store's file name. Fetch and Reset mark the session dirty, and Refresh saves only while
 * it is dirty and a chunk is loaded. All sessions of one store share the lazily created transfer
 * context. A ChunkHandle, returned as Info only when a handle path was given, commits by forcing
 * such a save.
 */
using System;
using System.IO;
using MeldeTia.Settings;

public abstract class ChunkStore<TChunk> : IObjectFactory<TChunk> where TChunk : class
{
    readonly string _FileName;
    /// <summary>
    /// When this is null, CreateInfo returns null, so Info yields null for every session of this
    /// store.
    /// </summary>
    readonly string _HandlePath;

    /// <summary>
    /// Created on the first load or save and then reused by every session of this store.
    /// </summary>
    TransferContext _Context;
    protected abstract TChunk CreateEmptyChunk(IWritableValueSource<TChunk> chunk);

    public ChunkStore(string fileName, string handlePath)
    {
        _FileName = fileName;
        _HandlePath = handlePath;
    }

    /// <summary>
    /// When no file exists at the path, nothing is read and the chunk keeps the state
    /// CreateEmptyChunk gave it.
    /// </summary>
    protected virtual void LoadChunk(string path, TChunk output, ChunkState state)
    {
        if (_Context == null)
            _Context = ChunkFormat.k();

        if (File.Exists(path))
        {
            BlockStream stream = BlockStream.f(path, false);
            ChunkFormat.l.a(stream, state, stream.b, null, _Context);
        }
    }

    protected virtual void SaveChunk(string path, TChunk chunk, ChunkState state)
    {
        if (_Context == null)
            _Context = ChunkFormat.k();

        BlockStream stream = new BlockStream(false);
        ChunkFormat.l.b(stream.b, state, null, _Context);
        stream.t(path, WriteMode.a, null);
    }

    #region Implementation of IObjectFactory<TChunk>

    /// <summary>
    /// Each call makes a new session with its own cache, so two sessions for the same location load
    /// and save independently.
    /// </summary>
    public IChunkSession<TChunk> Create(ChunkLocation location)
    {
        return new ChunkSession(this, location);
    }

    IChunkInfo CreateInfo(ChunkSession forSession, ChunkState state)
    {
        if (_HandlePath == null)
            return null;

        return new ChunkHandle(state, _HandlePath, forSession);
    }

    class ChunkSession : IChunkSession<TChunk>, IWritableValueSource<TChunk>, IValueSource<TChunk>, IFlushable
    {
        readonly ChunkStore<TChunk> _Parent;
        readonly ChunkLocation _Location;
        readonly string _CacheFile;

        /// <summary>
        /// Null means the chunk has not been loaded yet; Current, Info and Fetch load it on first
        /// use.
        /// </summary>
        TChunk _CachedChunk;
        /// <summary>
        /// Only Reset increments this; ReloadChunk leaves it unchanged, so Version counts Reset
        /// calls.
        /// </summary>
        int _ChunkReloadCounter;
        /// <summary>
        /// Set by Fetch and Reset, and cleared only after Refresh has saved.
        /// </summary>
        bool _IsDirty;

        /// <summary>
        /// Built in ReloadChunk around the new chunk; the same state is later used for saving and
        /// is passed to Info's handle.
        /// </summary>
        ChunkState _AssociatedSerializationParameters;
        IChunkInfo _AssociatedEntity;

        public event ArgsEventHandler<IValueSource<TChunk>, ValueChangedEventArgs<TChunk>> Changed;

        public ChunkSession(ChunkStore<TChunk> parent, ChunkLocation location)
        {
            _Parent = parent;
            _Location = location;
            _CacheFile = Path.Combine(_Location.d, _Parent._FileName);
        }

        /// <summary>
        /// Loads on first access but does not mark the session dirty, so changes made only through
        /// Current are not written by Refresh.
        /// </summary>
        public TChunk Current
        {
            get
            {
                if (_CachedChunk == null)
                    ReloadChunk();
                return _CachedChunk;
            }
        }

        public int Version
        {
            get
            {
                return _ChunkReloadCounter;
            }
        }

        public IChunkInfo Info
        {
            get
            {
                // If CreateInfo returns null, the field stays null and the creation is attempted
                // again on every access.
                if (_AssociatedEntity == null)
                {
                    if (_CachedChunk == null)
                        ReloadChunk();

                    _AssociatedEntity = _Parent.CreateInfo(this, _AssociatedSerializationParameters);
                }

                return _AssociatedEntity;
            }
        }

        /// <summary>
        /// The state must exist before LoadChunk, because the file is read into that state, which
        /// wraps the freshly created chunk.
        /// </summary>
        void ReloadChunk()
        {
            _CachedChunk = _Parent.CreateEmptyChunk(this);
            _AssociatedSerializationParameters = new ChunkState(_CachedChunk, null, default(ChunkState.j), null);
            _Parent.LoadChunk(_CacheFile, _CachedChunk, _AssociatedSerializationParameters);
        }

        public TChunk Fetch()
        {
            if (_CachedChunk == null)
                ReloadChunk();

            // Callers that take the chunk this way are assumed to change it, so the next Refresh
            // saves.
            _IsDirty = true;

            return _CachedChunk;
        }

        /// <summary>
        /// Nothing is reloaded; the counter goes from, say, 0 to 1, and Changed receives the cached
        /// chunk, which is null if the chunk was never loaded.
        /// </summary>
        public void Reset()
        {
            _IsDirty = true;
            _ChunkReloadCounter++;
            if (Changed != null)
                Changed(this, new ValueChangedEventArgs<TChunk>(_CachedChunk, _ChunkReloadCounter));
        }

        public void Refresh()
        {
            // If Reset is called before any load, the chunk is still null and nothing is written.
            if (!_IsDirty || _CachedChunk == null)
                return;

            _Parent.SaveChunk(_CacheFile, _CachedChunk, _AssociatedSerializationParameters);
            _IsDirty = false;
        }

    }

    class ChunkHandle : IChunkInfo
    {
        readonly ChunkSession _Session;
        readonly ChunkState _State;
        readonly string _FilePath;

        public ChunkState State
        {
            get
            {
                return _State;
            }
        }

        public string FilePath
        {
            get
            {
                return _FilePath;
            }
        }

        public ChunkHandle(ChunkState state, string filePath, ChunkSession session)
        {
            _State = state;
            _FilePath = filePath;
            _Session = session;
        }

        /// <summary>
        /// Fetch loads the chunk if needed and sets the dirty flag, so the following Refresh always
        /// writes the file.
        /// </summary>
        public void Commit()
        {
            _Session.Fetch();
            _Session.Refresh();
        }
    }

    #endregion
}
