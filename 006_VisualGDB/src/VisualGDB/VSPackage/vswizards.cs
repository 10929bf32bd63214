/*
 * Registers the project creation wizards as COM classes, each with a fixed GUID. Wizards derived
 * from ProjectWizardBase run their template class directly as a WizardRunner. Those derived from
 * WrappedProjectWizard run an IProjectWizard through ProjectWizardAdapter, whose run returns no
 * project. For those, Execute skips the solution save and the C++ language service reattachment
 * that follow a returned project.
 */
using System;
using System.Xml.Serialization;
using Microsoft.Build.Evaluation;
using VisualGDB.Add_In;
using VisualGDB.Importing;
using VisualGDB.Interfaces.Globals;
using VisualGDB.Interfaces.Plugins;
using VisualGDB.VSPackage;
using VisualGDBSchema;
using VisualGDBSchema.Scripts;
using System.Runtime.InteropServices;
using VisualGDB.Wizard;
using GardaTec;
using Dravidor.GUI.Interfaces;
using Dravidor.GUI.Portable.Services;
using Dravidor.GUI.Windows.WPF;
using VisualGDBSchema.Wizards;
using VisualGDB.Wizard.Custom;

namespace VisualGDB.VSPackage
{
	/// <summary>
	/// Generated UUIDs are used when registering the wizards in the registry.
	/// </summary>
	[ComVisible(true), Guid("197A6A0A-F713-44E8-85C3-026069FE37D4")]
	public class AndroidProjectWizard : ProjectWizardBase<AndroidProjectTemplate>    
	{
	}

	/// <summary>
	/// The GUID is the wizard's registered COM identity, so each one must stay unique and
	/// unchanged.
	/// </summary>
	[ComVisible(true), Guid("792CDDD6-8BBD-46E0-AD6C-298C70841279")]
	public class CustomProjectWizard : ProjectWizardBase<CustomProjectWizardImpl>
	{
	}

	[ComVisible(true), Guid("42FCD847-A4F3-4E6F-AF81-22508CE5A751")]
	public class EmbeddedProjectWizard : ProjectWizardBase<EmbeddedProjectTemplate>
	{
	}

	/// <summary>
	/// Takes the same direct path as the Embedded wizard, with its own template class.
	/// </summary>
	[ComVisible(true), Guid("70840D14-6B6E-4946-B131-776D142E3136")]
	public class IXVIRO32CubeMXProjectWizard : ProjectWizardBase<IXVIRO32CubeMXTemplate>
	{
	}

	[ComVisible(true), Guid("0EF8C6E0-06FD-40C3-8602-2F45E398A5D8")]
	public class LinuxProjectWizard : ProjectWizardBase<LinuxProjectTemplate>
	{
	}

	[ComVisible(true), Guid("27D7376D-F486-42C9-97A3-43F8C8C47E72")]
	public class WindowsProjectWizard : ProjectWizardBase<WindowsProjectTemplate>
	{
	}

	/// <summary>
	/// The ESP-IDF, Mbed, nRF Connect, WICED, Xilinx and Raspberry Pi Pico wizards all go through
	/// ProjectWizardAdapter.
	/// </summary>
	[ComVisible(true), Guid("BBEAF9D5-30C5-4BD8-962E-F4C057C57539")]
	public class ESPIDFProjectWizard : WrappedProjectWizard<ESPIDFTemplate>
	{
	}

	[ComVisible(true), Guid("AB7B798F-9649-4809-A63F-079D2EC26617")]
	public class ArduinoProjectWizard : ProjectWizardBase<ArduinoTemplate>
	{
	}

	[ComVisible(true), Guid("10625EE1-FD5D-4740-95B7-192DE036AB59")]
	public class MbedProjectWizard : WrappedProjectWizard<MbedTemplate>
	{
	}

	[ComVisible(true), Guid("6029493D-F8CE-4407-AC9D-072CA34AA134")]
	public class NRFConnectProjectWizard : WrappedProjectWizard<NRFConnectTemplate>
	{
	}

	[ComVisible(true), Guid("3C20AA8D-ABF0-4193-8D7B-78D4A5867730")]
	public class WICEDProjectWizard : WrappedProjectWizard<WICEDTemplate>
	{
	}
	[ComVisible(true), Guid("1DF501C8-6B17-4293-A061-8194CADD0B32")]
	public class XilinxProjectWizard : WrappedProjectWizard<XilinxTemplate>
	{
	}

	[ComVisible(true), Guid("0ECA0EA0-B991-478F-8EF4-0BB644C99E7E")]
	public class RaspberryPiPicoProjectWizard : WrappedProjectWizard<RaspberryPiPicoTemplate>
	{
	}
}
