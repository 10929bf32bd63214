/*
 * Event arguments that carry the progress object for a project setup step.
 */
using System;

using GalleRio.IntelliSense;

namespace GalleRio.CppEngine
{
	public class ProjectSetupProgressEventArgs : EventArgs
	{
		public IntelliSenseSetupProgressObject ProgressObject;
	}
}
