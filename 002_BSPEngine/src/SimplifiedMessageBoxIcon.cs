/*
 * Defines five message box icon kinds with explicit integer values 0 through 4, so casts between
 * these names and numbers stay stable.
 */
using System.Windows.Forms;
using System.Diagnostics.Contracts;
using System.Xml.XPath;
using System.Xml.XmlConfiguration;
using System.Resources;
using System.Runtime.Serialization.Formatters;
using System.Runtime.Serialization.Formatters.Soap;
using System.Runtime.Serialization.Formatters.Binary;
using Microsoft.Win32;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Design;
using System.Collections.Concurrent;
using System.CodeDom;
using System.CodeDom.Compiler;
using System.ServiceModel.Channels;
using System.ServiceModel;
using System.IO.Packaging;


namespace BSPEngine
{
	//User-defined types below:

	public enum SimplifiedMessageBoxIcon
	{
		/// <summary>
		/// Zero is the default for any unset field of this enum type, so an unset value reads as
		/// None.
		/// </summary>
		None = 0,
		Question = 1,
		Information = 2,
		Warning = 3,
		/// <summary>
		/// An integer cast above 4 still converts, but it matches no named member.
		/// </summary>
		Error = 4
	}
}
