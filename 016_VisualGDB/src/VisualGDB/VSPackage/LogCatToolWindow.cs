/*
 * Declares the LogCat and Android file manager tool windows; each one hosts its control through
 * DefaultControlToolWindow and has its own GUID, image and title.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio.Shell;
using VisualGDB.VSPackage;

namespace VisualGDB.VSPackage
{
    /// <summary>
    /// VisualGDBPackage registers this type with ProvideToolWindow, and the shell identifies the
    /// window by this GUID.
    /// </summary>
    [Guid("0A5939C4-2215-493F-815D-DD3AD6DD4669")]
    public class LogCatToolWindow : DefaultControlToolWindow<LogcatControl>
    {
		public LogCatToolWindow()
		    : base(ToolWindowImage.Browser, "LogCat")
		{
		}
    }
    
    [Guid("B3375F6F-B117-40B4-828B-369B289F2CCD")]
    public class AndroidFileManagerToolWindow : DefaultControlToolWindow<FileManagerModel> 
    {
		public AndroidFileManagerToolWindow()
		    : base(ToolWindowImage.Folder, "File Manager") 
    	{
		}
    }

}
