using System;

/// <summary>
/// A feed of real-time watch packets that a debug method supplies itself (instead of the session's
/// tagged data channel): RealTimeWatchBackend runs it on its own thread (RunFromWorkerThread reads
/// until Stop) and parses what DataReceived hands over; ResetDetected tells that the target
/// restarted its stream.
/// </summary>
internal interface ICustomRealTimeWatchDataSource
{
	event Action<byte[], int, int> DataReceived;

	event Action ResetDetected;

	void RunFromWorkerThread();

	void Stop();
}
