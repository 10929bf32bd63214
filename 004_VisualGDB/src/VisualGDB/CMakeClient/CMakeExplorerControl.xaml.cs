/*
 * Enumerates the CMake project tree images; the IconEnum attribute points at the Project
 * Items/CMake set. No member has an explicit value, so each takes its position: None is 0, CMake
 * 1, Progress 2.
 */
using GardaTec;
using System;
using System.Windows.Controls;
using System.Windows;
using ZalmeZa.GUI;
using Microsoft.VisualStudio.Shell;
using MeldeTia;
using BSPEngine;
using EnvDTE;
using System.Management;
using EnvDTE80;
using System.Windows.Media.Media3D;
using System.ComponentModel.Composition;
using System.Windows.Forms;
using MessageBox = System.Windows.MessageBox;
using FileDialog = Microsoft.Win32.FileDialog;
using System.Windows.Documents;
using VisualGDBExtensibility;
using Microsoft.VisualStudio.Shell.Interop;

namespace VisualGDB.CMakeClient
{
	[MeldeTia.Settings.IconEnum("Project Items/CMake")]
	public enum CMakeImageIndex
	{
		None,
		CMake,
		Progress,
		Error,
		CMakeError,
		File_CPP,
		File_CPP_With_Coverage,
		File_CPP_Excluded_From_Build,
		/// <summary>
		/// Folder images come in Closed and Open pairs with adjacent values, such as
		/// Folder_Filter_Closed 8 and Folder_Filter_Open 9.
		/// </summary>
		Folder_Filter_Closed,
		Folder_Filter_Open,
		Folder_Normal_Closed,
		Folder_Normal_Open,
		Folder_CMake_Closed,
		Folder_CMake_Open,
		Folder_Output_Closed,
		Folder_Output_Open,
		Folder_Gear_Closed,
		Folder_Gear_Open,
		File_Generic,
		File_StaticLibrary,
		File_Application,
		File_SharedLibrary,
		File_Header,
		File_Gear,
		File_GenericBuiltFile,
		File_CMake,
		/// <summary>
		/// Members sharing a line still count one by one: Reference is 26 and BrokenReference 27.
		/// </summary>
		Reference,BrokenReference,
		Android,
		Espressif, EspressifError,
		Package,Folder_Package_Closed,Folder_Package_Open,
		Folder_Resource_Closed, Folder_Resource_Open,
		DebugOnlyTarget,
		File_UI,
		UnitTest,
		Nordic,NordicError,
		Chip,
		Script,
		Table,
		Row,
		IXVIRO32CubeMX,
		RaspberryPi,
		/// <summary>
		/// Values follow position, so a member inserted before the end shifts the value of every
		/// member after it.
		/// </summary>
		Renesas
	}
}
