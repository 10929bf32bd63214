using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;

/// <summary>
/// Downloads large files over several HTTP connections at once, each fetching one byte range
/// (AppHost.Downloader).
/// </summary>
public class FileDownloader
{
	/// <summary>
	/// A plain client for single requests (through the system's proxy).
	/// </summary>
	public WebClient GetClient() => AppHost.CreateWebClient();

	/// <summary>
	/// A download of a file of known size to targetPath; Start begins it.
	/// </summary>
	public DownloadTask CreateTask(string url, string targetPath, long size) => new DownloadTask(url, targetPath, size);

	/// <summary>
	/// The absolute target of a redirect that the request did not follow (such as from https to
	/// http); null when the error is no redirect.
	/// </summary>
	public static string GetRedirectUrl(Exception error)
	{
		var response = (error as WebException)?.Response as HttpWebResponse;
		if (response == null)
			return null;
		int code = (int)response.StatusCode;
		if (code < 300 || code >= 400)
			return null;
		string location = response.Headers[HttpResponseHeader.Location];
		if (string.IsNullOrEmpty(location))
			return null;
		return new Uri(response.ResponseUri, location).ToString();
	}

	public delegate void SpeedReportHandler(DownloadTask sender, long done, long total, long bytesPerSecond);

	public class DownloadTask : IDisposable
	{
		readonly string _Url, _TargetPath;
		readonly long _Size;
		readonly List<Thread> _Threads = new List<Thread>();
		readonly List<Exception> _Errors = new List<Exception>();
		readonly List<HttpWebRequest> _Requests = new List<HttpWebRequest>();
		readonly ManualResetEvent _Finished = new ManualResetEvent(false);
		long _Done;
		volatile bool _Aborted;
		Thread _Reporter;
		DateTime _StartTime;

		/// <summary>
		/// Raised about twice a second while the download runs, with the average speed so far.
		/// </summary>
		public event SpeedReportHandler SpeedReported;

		internal DownloadTask(string url, string targetPath, long size)
		{
			_Url = url;
			_TargetPath = targetPath;
			_Size = size;
		}

		/// <summary>
		/// Splits the file into one range a thread and starts them.
		/// </summary>
		public void Start(int threadCount)
		{
			using (var file = new FileStream(_TargetPath, FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
				file.SetLength(_Size);

			_StartTime = DateTime.Now;
			long chunk = (_Size + threadCount - 1) / threadCount;
			for (int i = 0; i < threadCount; i++)
			{
				long from = i * chunk, to = Math.Min(_Size, from + chunk) - 1;
				if (from > to)
					break;
				var thread = new Thread(() => DownloadRange(from, to)) { IsBackground = true, Name = "Download " + from + "-" + to };
				_Threads.Add(thread);
			}
			foreach (var thread in _Threads)
				thread.Start();

			_Reporter = new Thread(ReportSpeed) { IsBackground = true };
			_Reporter.Start();
		}

		void DownloadRange(long from, long to)
		{
			try
			{
				var request = (HttpWebRequest)WebRequest.Create(_Url);
				request.Proxy = AppHost.SystemProxy;
				request.AddRange(from, to);
				lock (_Requests)
					_Requests.Add(request);
				if (_Aborted)
					throw new OperationCanceledException();

				using (var response = (HttpWebResponse)request.GetResponse())
				{
					if (response.StatusCode != HttpStatusCode.PartialContent)
						throw new Exception("The server does not support partial downloads");
					using (var source = response.GetResponseStream())
					using (var file = new FileStream(_TargetPath, FileMode.Open, FileAccess.Write, FileShare.ReadWrite))
					{
						file.Position = from;
						long remaining = to - from + 1;
						byte[] buffer = new byte[65536];
						while (remaining > 0)
						{
							if (_Aborted)
								throw new OperationCanceledException();
							int count = source.Read(buffer, 0, (int)Math.Min(buffer.Length, remaining));
							if (count <= 0)
								throw new EndOfStreamException("The server closed the connection early");
							file.Write(buffer, 0, count);
							remaining -= count;
							Interlocked.Add(ref _Done, count);
						}
					}
				}
			}
			catch (Exception ex)
			{
				lock (_Errors)
					_Errors.Add(ex);
				Abort();
			}
		}

		void ReportSpeed()
		{
			while (!_Finished.WaitOne(500))
			{
				long done = Interlocked.Read(ref _Done);
				double seconds = Math.Max((DateTime.Now - _StartTime).TotalSeconds, 0.001);
				SpeedReported?.Invoke(this, done, _Size, (long)(done / seconds));
			}
		}

		/// <summary>
		/// Stops every thread; Wait then returns and GetErrors names the cause.
		/// </summary>
		public void Abort()
		{
			_Aborted = true;
			HttpWebRequest[] requests;
			lock (_Requests)
				requests = _Requests.ToArray();
			foreach (var request in requests)
			{
				try
				{
					request.Abort();
				}
				catch
				{
				}
			}
		}

		public void Wait()
		{
			foreach (var thread in _Threads)
				thread.Join();
			_Finished.Set();
			_Reporter?.Join();
			if (_Aborted)
			{
				lock (_Errors)
				{
					if (_Errors.Count == 0)
						_Errors.Add(new OperationCanceledException());
				}
			}
		}

		/// <summary>
		/// The errors of the threads; null when all ranges arrived.
		/// </summary>
		public Exception[] GetErrors()
		{
			lock (_Errors)
				return _Errors.Count == 0 ? null : _Errors.ToArray();
		}

		public void Dispose()
		{
			Abort();
			_Finished.Set();
		}
	}
}
