/*
 * Turns the object tree's log calls into lines of the program's diagnostic log, each led by the
 * node's path in brackets and, where one is given, the category. Plain text and settings changes
 * go through Write at the Info level, exceptions go to Error, and NodeLogger lines flagged as
 * warnings go to Warning. GetLogger builds the prefix once, so each NodeLogger call only puts it
 * before the text. BeginOperation wraps the log's measure in a scope that disposes it.
 */
using System;

/// <summary>
/// The log of an object tree. Each message names the node it comes from and, for categorized
/// messages, the category; everything goes to the program's diagnostic log.
/// </summary>
public class LogManager
{
	public void Write(string text)
	{
		Diagnostics2.Log.Info(text);
	}

	public void Log<TCategory>(DocumentHost node, TCategory category, string text, LogLevel2 flags) where TCategory : Enum
	{
		// For node path "A/B", category Build and text "done" this writes "[A/B] Build: done"; a
		// null node gives "[] Build: done".
		Write(string.Format("[{0}] {1}: {2}", node?.Path, category, text));
	}

	public void Log(DocumentHost node, string message, Exception exception, ProbeOptions options)
	{
		Diagnostics2.Log.Error(exception, string.Format("[{0}] {1}", node?.Path, message));
	}

	public void LogException(Exception exception)
	{
		Diagnostics2.Log.Error(exception, "unhandled exception");
	}

	/// <summary>
	/// A writer of settings changes of the node: each write is logged as "setting = value".
	/// </summary>
	public ISettingWriter<TCategory> GetLogCategory<TCategory>(DocumentHost node, TCategory category) where TCategory : Enum
	{
		return new SettingWriter<TCategory>(this, node);
	}

	public ILogger GetLogger<TCategory>(DocumentHost node, TCategory category) where TCategory : Enum
	{
		return new NodeLogger(this, string.Format("[{0}] {1}: ", node?.Path, category));
	}

	sealed class SettingWriter<TCategory> : ISettingWriter<TCategory> where TCategory : Enum
	{
		readonly LogManager _Manager;
		readonly DocumentHost _Node;

		public SettingWriter(LogManager manager, DocumentHost node)
		{
			_Manager = manager;
			_Node = node;
		}

		public void Write(TCategory type, string value)
		{
			_Manager.Write(string.Format("[{0}] {1} = {2}", _Node?.Path, type, value));
		}
	}

	sealed class NodeLogger : ILogger
	{
		readonly LogManager _Manager;
		readonly string _Prefix;

		public NodeLogger(LogManager manager, string prefix)
		{
			_Manager = manager;
			_Prefix = prefix;
		}

		public bool IsActive => true;

		public void Log(string text, Constants flags = Constants.Default)
		{
			// Error is tested before Warning, so flags holding both bits go to Error; flags
			// holding neither go to Info through Write.
			if ((flags & Constants.Error) != 0)
				Diagnostics2.Log.Error(null, _Prefix + text);
			else if ((flags & Constants.Warning) != 0)
				Diagnostics2.Log.Warning(_Prefix + text);
			else
				_Manager.Write(_Prefix + text);
		}

		public void LogException(Exception exception, string text = null, ProbeOptions options = ProbeOptions.None)
		{
			Diagnostics2.Log.Error(exception, _Prefix + (text ?? "exception"));
		}

		public IOperationScope BeginOperation(string name, int id = -1, ScopeOptions options = ScopeOptions.None)
		{
			// Disposing the returned scope disposes the measure named by the prefix and the
			// operation name.
			return new OperationScope(Diagnostics2.Log.Measure(_Prefix + name, -1));
		}

		sealed class OperationScope : IOperationScope
		{
			readonly IDisposable _Measure;

			public OperationScope(IDisposable measure)
			{
				_Measure = measure;
			}

			public void Dispose() => _Measure.Dispose();
		}
	}
}
