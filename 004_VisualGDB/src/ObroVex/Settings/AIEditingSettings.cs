/*
 * Holds an AI editor setting: a context discovery iteration count, defaulting to 1.
 */
using Dravidor;
using System.Windows;
using System.Windows.Controls;

namespace ObroVex.Settings
{
	[ClassTag("AI Editor")]
	public class AIEditingSettings
	{
		public int ContextDiscoveryIterationCount = 1;
	}
}
