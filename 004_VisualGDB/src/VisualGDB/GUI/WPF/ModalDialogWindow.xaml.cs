/*
 * Pairs an ID string with a version string, both set through the constructor.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Windows.Media.Animation;

namespace VisualGDB.GUI.WPF
{
	public struct IDAndVersion
	{
		public string ID;
		public string Version;

		public IDAndVersion(string id, string version)
		{
			ID = id;
			Version = version;
		}
	}
}
