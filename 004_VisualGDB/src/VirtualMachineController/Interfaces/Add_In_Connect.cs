/*
 * Declares the contracts a virtual machine engine implements, so different engines can be handled
 * the same way. An engine reports its internal and display names, prompts, known machines and file
 * filter. It can install itself, creates new machines through an IValueResolver, and starts
 * debugging through a DebuggingVMHost. A separate config action pairs a caption with a Run method
 * that acts on a VirtualMachineHost.
 */
using Extensibility;
using EnvDTE;
using EnvDTE80;
using Microsoft.VisualStudio.CommandBars;
using MeldeTia;
using MeldeTia.Serialization;
using MeldeTia.Validators;
using System.ComponentModel.Design;
using System.IO;
using System.Management;
using System.Windows.Forms;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.Win32;
using Ssh;
using System.Windows;
using System.Windows.Documents;
using System.Diagnostics.CodeAnalysis;
using BSPEngine.BSPGen;
using BSPEngine;

using MeldeTia.XML;
using MeldeTia.Logging;
using MeldeTia.WizardLogging;
using MeldeTia.VC;
using MeldeTia.VC.Serialization;
using MeldeTia.Validators.Interfaces;
using Dravidor;
using System.Xml.Serialization;
using DravidorDevCore.CMake;
using DravidorDevCore.Designers;
using DravidorDevCore.FontProvider;
using DravidorDevCore.LicensingManagement;
using DravidorDevCore.Licensing.MachineID;
using DravidorDevCore.ManagedCommands;
using DravidorDevCore.ProjectCreation;
using DravidorDevCore.ProjectGen;
using DravidorDevCore.Serialization;
using DravidorDevCore.Settings;
using DravidorDevCore.ThirdPartyAdapters.BSPGenerator;
using DravidorDevCore.ThirdPartyAdapters.BinaryInformation;
using DravidorDevCore.ToolWindows;
using DravidorDevCore.ToolWindows.CMake.Configurator;
using GardaTec;
using GardaTec.Extensions;
using ZalmeZa;
using ZalmeZa.GUI;
using System.Resources;
using MeldeTia.Cygwin;
using DravidorDevCore;
using GardaTec.Imaging;
using ToggleButton = System.Windows.Controls.Primitives.ToggleButton;
using stdole;
using DravidorDevCore.ThirdPartyAdapters.NVStudio;
using DravidorDevCore.ThirdPartyAdapters.CUDA;
using MeldeTia.ToolDeployment;
using DravidorDevCore.Toolchains.NVStudio;
using DravidorDevCore.SchemaGen;
using VirtualMachineController;
using MeldeTia.UnitTesting;
using System.Xml.Schema;
using System.Security.Cryptography.X509Certificates;
using System.EnterpriseServices;
using Microsoft.VisualStudio.Extensibility.Symbols;
using DravidorDevCore.Corto;
using System.Windows.Controls;
using System.Windows.Threading;
using DravidorDevCore.PeripheralRegisters.RegisterWindow;
using MeldeTia;
using Dravidor;
using System.Xml.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using Microsoft.Win32.SafeHandles;
using StreamWriter = System.IO.StreamWriter;
using System.Numerics;
using DravidorDevCore.Serialization.Serializers;

namespace VirtualMachineController.Interfaces
{
	/// <summary>
	/// Pairs a caption (Text) with an operation applied to a VirtualMachineHost; threading and
	/// failure handling are left to implementers.
	/// </summary>
	public interface IVirtualMachineConfigAction
	{
		string Text { get; }
		void Run(VirtualMachineHost host);
	}

	/// <summary>
	/// InternalName and UserFriendlyName are separate members, so the identifier used in code can
	/// differ from the label shown to users.
	/// </summary>
	public interface IVirtualMachineEngine
	{
		string InternalName { get; }
		string UserFriendlyName { get; }
		IVirtualMachineConfigPrompt[] Prompts { get; }
		IKnownVirtualMachine[] KnownVMs { get; }
		/// <summary>
		/// ToolDirectory and BaseVMDirectory have setters, so a caller can change them after the
		/// engine object exists.
		/// </summary>
		string ToolDirectory { get; set; }
		string BaseVMDirectory { get; set; }
		string MainExecutableName { get; }
		/// <summary>
		/// Pairs with Install: a caller can check CanAutoInstall before calling Install.
		/// </summary>
		bool CanAutoInstall { get; }
		void Install();
		string VMFileFilter { get; }
		/// <summary>
		/// Creation takes an IValueResolver rather than a VirtualMachineHost, so it relies only on
		/// resolving values and not on a running host.
		/// </summary>
		NewVirtualMachine CreateNewVM(IValueResolver host);
		/// <summary>
		/// Debugging uses a DebuggingVMHost, a different host type from the one config actions
		/// receive.
		/// </summary>
		void BeginDebuggingVM(DebuggingVMHost host);

		/// <summary>
		/// Resolves a machine from a path supplied by the caller rather than from KnownVMs; the
		/// contract does not say how an unrecognized path is reported.
		/// </summary>
		IKnownVirtualMachine GetVMFromExplicitPath(string path);
	}
}
