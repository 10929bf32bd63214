/*
 * Keeps a value in step with an XML file under the user's application data folder. Load rereads
 * the file only when its last write time changes, passes the result to ApplyValue and bumps a
 * counter, while Save writes CreateValue's result back. TrackedObjectStore roots its store under
 * AppHost.DataDirectory and logs failures.
 */
using System;
using BSPEngine;
using System.IO;
using System.Threading;

public abstract class FileBackedValue<_Type>
{
	protected readonly object syncRoot = new object();

	private readonly bool useMyDocuments;

	private readonly string path;

	/// <summary>
	/// Starts at default(DateTime), which equals DateTime.MinValue. A first Load with no file
	/// therefore returns early without calling ApplyValue or raising Version.
	/// </summary>
	private DateTime lastWriteTime;

	private int LoadsCount;

	protected abstract void ApplyValue (_Type value);

	protected abstract _Type CreateValue ();

	public DateTime GetFileTimestamp () => !File.Exists(path) ? DateTime.MinValue : File.GetLastWriteTime(path);

	protected FileBackedValue (string relativePath, bool isMachineSpecific = false, bool useMyDocuments = true)
	{
		Environment.SpecialFolder folder = isMachineSpecific ? Environment.SpecialFolder.LocalApplicationData : Environment.SpecialFolder.ApplicationData;
		this.useMyDocuments = useMyDocuments;
		path = Path.Combine(Environment.GetFolderPath(folder), @"VisualGDB\" + relativePath);
	}

	protected void Load ()
	{
		lock (syncRoot)
		{
			DateTime newTime = GetFileTimestamp();

			if (newTime == lastWriteTime)
				return;

			IncrementVersion ();

			// Cleared first so that if LoadObject throws, the old timestamp is not kept and the
			// next Load retries.
			lastWriteTime = DateTime.MinValue;

			if (newTime != DateTime.MinValue)
			{
				ApplyValue(XmlTools.LoadObject<_Type>(path));
				lastWriteTime = File.GetLastWriteTime (path);
			}
			else
			{
				ApplyValue (default(_Type));
			}
		}
	}

	public int Version
	{
		get
		{
			Load();
			return LoadsCount;
		}
	}

	public virtual void Save ()
	{
		lock (syncRoot)
		{
			if (useMyDocuments)
			{
				try { File.Copy (path, Path.ChangeExtension(path, ".old"), true); }
				catch {}
			}

			XmlTools.SaveObject(CreateValue(), path);
			// Recording the new timestamp stops the next Load from rereading what was just
			// written.
			lastWriteTime = File.GetLastWriteTime (path);
		}
	}

	protected void IncrementVersion ()
	{
		Interlocked.Increment (ref LoadsCount);
	}
}

public class TrackedObjectStore<Ty> : FileStore<Ty> where Ty : XmlTools.SerializableObjectWithFileNameTracking
{
	public TrackedObjectStore (string relativePath, string name, Func<Ty, string> getName)
		: base(Path.Combine(AppHost.DataDirectory, relativePath), name, getName, (string file, Exception ex) => Diagnostics2.Log.Error(ex, "failed to process" + file))
	{
	}
}
