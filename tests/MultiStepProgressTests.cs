/*
 * Tests how MultiStepProgress lists queued steps and passes a cancel on to the running step. A
 * SynchronousDispatcher delivers PropertyChanged before the next assertion runs. A cancel made
 * before any step exists is remembered and applied to each step set later. A cancel made while a
 * step runs reaches that step and every step set after it.
 */
using System.Collections.Generic;
using System.ComponentModel;
using MeldeTia.Tasks;
using Xunit;

public class MultiStepProgressTests
{
	/// <summary>
	/// A minimal IRunningTask: IsRunning only turns false when Cancel sets Cancelled, so the test
	/// can read whether the progress object forwarded a cancel.
	/// </summary>
	class Task : IRunningTask
	{
		public bool Cancelled;
		public event PropertyChangedEventHandler PropertyChanged { add { } remove { } }
		public bool IsRunning => !Cancelled;
		public StatusReport StatusMessage => null;
		public void Cancel() => Cancelled = true;
		public bool TryWait(int timeout) => true;
	}

	[Fact]
	public void QueuedTasksAreListedAndACancelBeforeTheStepRunsStopsItOnceItStarts()
	{
		var progress = new MultiStepProgress(new SynchronousDispatcher(null));
		var changes = new List<string>();
		progress.PropertyChanged += (s, e) => changes.Add(e.PropertyName);

		progress.Enqueue(new QueuedTask("Locate symbol main"));
		Assert.Equal("Locate symbol main", progress.Tasks[0].Title);
		Assert.Equal(new[] { "Tasks" }, changes);

		progress.Cancel();
		Assert.True(progress.IsCancelled);
		var step = new Task();
		progress.SetRunningTask(step);
		Assert.True(step.Cancelled);

		// While a step runs, a cancel goes to the step itself, and the steps set after it are
		// cancelled too.
		var next = new Task();
		var fresh = new MultiStepProgress(new SynchronousDispatcher(null));
		fresh.SetRunningTask(next);
		Assert.False(next.Cancelled);
		fresh.Cancel();
		Assert.True(next.Cancelled);
		Assert.True(fresh.IsCancelled);
		var later = new Task();
		fresh.SetRunningTask(later);
		Assert.True(later.Cancelled);
	}
}
