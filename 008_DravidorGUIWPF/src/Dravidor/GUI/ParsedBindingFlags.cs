using System;
using System.Windows;    
using System.Windows.Controls;

namespace Dravidor.GUI
{
	/// <summary>
	/// Powers of two, so the options can be combined with |.
	/// </summary>
	[Flags]
	public enum ParsedBindingFlags
	{
		None = 0,
		SetDirectlyIfNoBinding = 1,
		FallbackToDataContext = 2,
		AllowReverseConversion = 4,
		ClearDependencyProperties = 8,
		DeferToParent = 16
	}
}
