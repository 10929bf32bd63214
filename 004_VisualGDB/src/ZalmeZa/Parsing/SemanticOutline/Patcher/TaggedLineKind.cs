using Dravidor;
using ZalmeZa.Core.Settings;
using System.Windows;
using VendorSDKManager;
using VendorSDKManager.Backend.ESP32;
using VisualGDB.Backend.Common.IXVIRO32CubeMonitor;

namespace ZalmeZa.Parsing.SemanticOutline.Patcher
{
	/// <summary>
	/// Unknown is value 0, so an uninitialized kind reads as Unknown.
	/// </summary>
	public enum TaggedLineKind
	{
		Unknown,
		New,
		Edited
	}
}
