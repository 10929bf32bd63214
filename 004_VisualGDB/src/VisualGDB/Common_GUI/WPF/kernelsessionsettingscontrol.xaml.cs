/*
 * Provides a WPF control for editing Linux kernel debug-session settings, plus a debug context for
 * kernel-mode embedded debugging. The control keeps its LinuxKernelSessionSettings and its
 * module-build context provider in dependency properties, so a hosting page can bind them. It also
 * exposes two Func events through which the host supplies the in-tree module list and the deploy
 * target. KernelModeEmbeddedDebugContext records whether GDB runs remotely and an auto-detected
 * board name, and turns that name into a synthesized MCU description.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using BSPEngine;
using Microsoft.Win32;
using Dravidor;
using ZalmeZa;
using ZalmeZa.Commands;
using VisualGDB;
using VisualGDB.LinuxKernel;

namespace VisualGDB.Common_GUI.WPF
{ 
  /// <summary>
  /// Interaction logic for KernelSessionSettingsControl.xaml
  /// </summary>
  public partial class KernelSessionSettingsControl : UserControl,INotifyPropertyChanged
  {
    /// <summary>
    /// Registered with a null default, so Settings reads null until a host sets or binds it.
    /// </summary>
    public static readonly DependencyProperty SettingsProperty = DependencyProperty.Register("Settings",typeof(LinuxKernelSessionSettings), typeof(KernelSessionSettingsControl), new PropertyMetadata(null));
    /// <summary>
    /// Registered without metadata, so its default is null for this interface type.
    /// </summary>
    public static readonly DependencyProperty ProjectContextProviderProperty = DependencyProperty.Register("ProjectContextProvider",typeof(IKernelModuleBuildContextProvider), typeof(KernelSessionSettingsControl));
    public event PropertyChangedEventHandler PropertyChanged;

    public KernelSessionSettingsControl()
    {
      InitializeComponent();
    }

    /// <summary>
    /// This is the CLR wrapper only: WPF bindings call GetValue and SetValue directly, so any logic
    /// added to this setter would be bypassed by them.
    /// </summary>
    public LinuxKernelSessionSettings Settings
    {
      get { return (LinuxKernelSessionSettings)GetValue(SettingsProperty); }
      set { SetValue(SettingsProperty, value); }
    }

    internal IKernelModuleBuildContextProvider ProjectContextProvider
    {
      get { return (IKernelModuleBuildContextProvider)GetValue(ProjectContextProviderProperty); }
      set { SetValue(ProjectContextProviderProperty, value); }
    }
    private void BasicListEditor_EditValue(object sender, Dravidor.GUI.Portable.FilesAndLists.EditListEventArgs e)
    {
    }

    /// <summary>
    /// These events act as callbacks that the host answers. An event with no handler is null, and
    /// when several handlers are attached, raising it returns only the last handler's result.
    /// </summary>
    public event Func<InTreeKernelModule[]> ProvideKernelModuleList;
    public event Func<RemoteHostSettings> ProvideDeployTarget;

    private void UpdateDump_Click(object sender, RoutedEventArgs e)
    {
    }
  }

  /// <summary>
  /// Debug context for kernel-mode embedded sessions, built from the remote-GDB flag and the
  /// detected board name.
  /// </summary>
  public class KernelModeEmbeddedDebugContext : IKernelModeDebugContext, IAdvancedProjectDebugContext
  {
    public LoadedBSP.LoadedDebugMethod[] AllMethods
    {
      get { return _AllMethods; }
    }

    public KernelModeEmbeddedDebugContext(bool runsRemotely, string boardName)
    {
      GDBRunsRemotely = runsRemotely;
      AutoDetectedBoardName = boardName;
    }

    public bool GDBRunsRemotely { get; private set; }
    public string AutoDetectedBoardName { get; private set; }
    /// <summary>
    /// Builds a minimal MCU whose configuration dictionary is empty. A null board name falls back
    /// to "Kernel" for both ID and UserFriendlyName; a name such as "board1" is used for both as it
    /// is.
    /// </summary>
    public LoadedBSP.ConfiguredMCU SynthesizeMCU()
    {
      var lm = new LoadedBSP.LoadedMCU();
      lm.ExpandedMCU = new BSPEngine.MCU() { ID = AutoDetectedBoardName ?? "Kernel", UserFriendlyName = AutoDetectedBoardName ?? "Kernel" };
      return new LoadedBSP.ConfiguredMCU(lm, new Dictionary<string, string>());
    }

    LoadedBSP.LoadedDebugMethod[] _AllMethods;
  }
}
