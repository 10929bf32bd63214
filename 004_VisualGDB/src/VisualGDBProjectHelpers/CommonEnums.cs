/*
 * Labelled choices for how a debug session starts and how paths are written for the debugger.
 */
using System.Linq;
using Dravidor;
using VisualGDB;
using VisualGDBExtensibility;
using Dravidor.Settings;

namespace VisualGDBProjectHelpers
{
	public enum SessionStartMode
	{
        [DisplayText("Start target with the \"run\" command")]
        UsingRun,
        [DisplayText("Continue debugging with the \"continue\" command")]
        UsingContinue,
        [DisplayText("Stop as if a breakpoint was triggered")]
        NoAutoStart,
        [DisplayText("Attach to a specific PID")]
        AttachToPID,
	}

	/// <summary>
	/// Path styles combine a family flag with a small variant number. flgCygwin (0x1000) and
	/// flgMinGW (0x2000) mark the family and the low bits pick the form. For example,
	/// CygwinCygdrive is 0x1000|3 = 0x1003 and Win10LXSS is 0x2000|4 = 0x2004, so (value &amp;
	/// flgCygwin) != 0 holds for every Cygwin style.
	/// </summary>
	public enum GDBPathStyle
	{
		/// <summary>
		/// Unknown is zero, the enum default, and is labelled as inheriting from the toolchain.
		/// </summary>
		[DisplayText("Inherit from toolchain")]
		Unknown,

        [DisplayText("Remote Unix path")]
        RemoteUnix,

        /// <summary>
        /// Hidden from lists; it serves as the Cygwin family bit for the values below.
        /// </summary>
        [ExcludeFromList]
        flgCygwin = 0x1000,

		[DisplayText("Cygwin [c:/dir/file.cpp]")]
		CygwinUnixSlash = flgCygwin | 1,

		[DisplayText("Cygwin [c:\\dir\\file.cpp]")]
		CygwinWindowsSlash = flgCygwin | 2,

		[DisplayText("Cygwin [/cygdrive/c/dir/file.cpp]")]
		CygwinCygdrive = flgCygwin | 3,

        [ExcludeFromList]
        flgMinGW = 0x2000,

        [DisplayText("MinGW [c:/dir/file.cpp]")]
		MinGWUnixSlash = flgMinGW | 1,

		[DisplayText("MinGW [c:\\dir\\file.cpp]")]
		MinGWWindowsSlash = flgMinGW | 2,

		[DisplayText("MinGW [/c/dir/file.cpp]")]
		MinGWSingleLetterFolder = flgMinGW | 3,

		/// <summary>
		/// Carries the MinGW family bit, so a test against flgMinGW also matches it.
		/// </summary>
		[DisplayText("Windows 10 Linux Subsystem")]
		Win10LXSS = flgMinGW | 4,
	}
}
