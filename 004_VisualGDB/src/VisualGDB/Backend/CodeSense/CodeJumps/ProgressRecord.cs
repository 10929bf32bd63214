/*
 * Two plain display records: one for a progress line with two texts and a value, and one for a
 * message that counts as an error only when it is built from an exception.
 */
namespace VisualGDB.Backend.CodeSense.CodeJumps
{
	public class ProgressRecord
	{
		public ProgressRecord (string primaryText, string secondaryText, double progress)
		{
			PrimaryText = primaryText;
			SecondaryText = secondaryText;
			Progress = progress;
		}

		public string PrimaryText { get; }
		public string SecondaryText { get; }
		public double Progress { get; }

		/// <summary>
		/// Negative or NaN progress counts as indeterminate; -1, for example, is indeterminate,
		/// while 0.5 is not.
		/// </summary>
		public bool IsIndeterminate { get { return Progress < 0 || double.IsNaN(Progress); } }
	}

	public class MessageRecord
	{
		public readonly System.Exception Exception;

		public MessageRecord (System.Exception exception)
		{
			Exception = exception;
			// Text is taken from the exception's message.
			Text = exception.Message;
			IsError = true;
		}

		public MessageRecord (string text)
		{
			Text = text;
			IsError = false;
		}

		public string Text { get; }

		public bool IsError { get; }
	}
}
