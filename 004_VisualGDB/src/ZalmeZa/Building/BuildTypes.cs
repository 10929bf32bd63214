using EnvDTE;
using EnvDTE80;
using Microsoft.Win32;
using System.CodeDom;
using System.Windows.Forms;
using MeldeTia.Settings;
using System.Xml.Serialization;
using System.Security.Cryptography;
using ZalmeZa.Commands;

namespace ZalmeZa.Building
{
	public enum SimpleBuildOperationType
	{
		Build,
		Rebuild,
		Clean,
		Configure
	}

	/// <summary>
	/// Unlike SimpleBuildOperationType, this has no Configure member, so casting between the two by
	/// value fails for Configure.
	/// </summary>
	public enum VirtualProjectBuildType
	{
		Build,
		Rebuild,
		Clean,
	}

	/// <summary>
	/// Both fields are null in a default-initialised struct.
	/// </summary>
	public struct SimplifiedProjectReference
	{
		public string ShortName;
		public string RelativePath;
	}

	/// <summary>
	/// RawStderr keeps unparsed lines from the error stream apart from Raw ones.
	/// </summary>
	public enum OutputLineType
	{
		Warning,
		Error,
		Info,
		Verbose,
		Raw,
		RawStderr,
		/// <summary>
		/// A line that a build step writes about itself; like Info, it is left out of the build
		/// log when of low importance.
		/// </summary>
		CustomMessage,
		/// <summary>
		/// The unparsed output of a step, by the stream it came on.
		/// </summary>
		StdOut = Raw,
		StdErr = RawStderr,
	}

	public enum BuildMessageNodeType
	{
		None,
		Note,
		Warning,
		Error,
	}

	public enum ErrorSourceIcon
	{
		Build,
		Configuration,
		QuickCheck,
		BuildAndCheck,
		Terminal
	}

	public enum PostBuildLinkIcon
	{
		None,
		Chip,
		Reload
	}
}
