/*
 * Wizard page where the user picks the machine to debug and the GDB to use. Its controller holds
 * these choices as change-notifying properties. Whenever RemoteHost, UsePrebuiltGDB or GDBBinary
 * changes, OnPropertyChanged re-raises the wizard's input-validity event, and
 * CheckInputsAndReturnErrorIfAny then reports the first problem or null. Setting KernelCacheHost
 * pushes host settings into the control's resources and chooses GDB defaults based on whether
 * those settings are valid.
 */
using VisualGDB.Common_GUI.WPF;
using Dravidor;
using System;
using System.Windows;
using System.Windows.Controls;
using VisualGDB.LinuxKernel;
using ZalmeZa.Commands;
using Dravidor.GUI.Portable.Dialogs;

namespace VisualGDB.WPF.Wizards.Linux.KernelRelease
{
  /// <summary>
  /// Interaction logic for AutoDetectHostPage.xaml
  /// </summary>
  internal partial class AutoDetectHostPage : UserControl
  {
    public AutoDetectHostPage()
    {
      InitializeComponent();
      DataContext = Controller = new ControllerImpl(this);
    }

    public ControllerImpl Controller { get; private set; }

    public class ControllerImpl: WizardPageController
    {
      private readonly FrameworkElement _Control;
      /// <summary>
      /// Passes the title "Machine Selection" to the base page and keeps the control so
      /// KernelCacheHost can update its resources.
      /// </summary>
      public ControllerImpl(FrameworkElement control): base(control, "Machine Selection")
      {
        _Control = control;
      }

      /// <summary>
      /// Write-only property. A valid host selects a non-prebuilt, non-local GDB named "gdb"; an
      /// invalid or null host selects the prebuilt local GDB and clears GDBBinary.
      /// </summary>
      public RemoteHostSettings KernelCacheHost
      {
        set
        {
          HostSettingsPersister.ApplyToResources(_Control.Resources, value, null);
          if (RemoteHostSettings.IsValid(value))
          { UsePrebuiltGDB = IsLocalGDB = false; GDBBinary = "gdb"; } //Assume gdb is in path
          else
          { UsePrebuiltGDB = IsLocalGDB = true; GDBBinary = null; }
        }
      }

      RegistryKey _RegKey = new RegistryKey("Wizards\\LinuxKernelRelease");

      void rheRemoteHost_SettingsChanged(object sender, EventArgs e)
      {
        RaiseInputsValidChangedEvent();
      }

      /// <summary>
      /// Checks run in order, so a missing host is reported before a missing GDB. For example, a
      /// valid host with UsePrebuiltGDB false and an empty GDBBinary returns the GDB message, while
      /// UsePrebuiltGDB true passes whatever GDBBinary holds.
      /// </summary>
      public override string CheckInputsAndReturnErrorIfAny()
      {
        if (!RemoteHostSettings.IsValid(RemoteHost))
          return "Please select a machine you are intending to debug";

        if (!UsePrebuiltGDB && string.IsNullOrEmpty(GDBBinary))
          return "Please specify a compatible GDB binary";

        return null;
      }

      /// <summary>
      /// Null stands for the prebuilt GDB; otherwise this is the chosen binary, such as "gdb" after
      /// a valid KernelCacheHost.
      /// </summary>
      public string CompatibleGDB
      {
        get { return UsePrebuiltGDB ? null : GDBBinary; }
      }

      private void fsGDB_FilePathChanged(object sender, EventArgs e)
      {
        RaiseInputsValidChangedEvent();
      }

      /// <summary>
      /// Validity is re-raised before the base notification, and only for the three properties the
      /// checks read; changes to CanEditRemoteHost and IsLocalGDB do not trigger it.
      /// </summary>
      protected override void OnPropertyChanged(string name)
      {
        if(name=="RemoteHost" || name=="UsePrebuiltGDB" || name=="GDBBinary")
          RaiseInputsValidChangedEvent();

 	      base.OnPropertyChanged(name);
      }

      bool _CanEditRemoteHost = true;
      public bool CanEditRemoteHost
      {
        get { return _CanEditRemoteHost; }
        set
        {
          _CanEditRemoteHost = value;
          OnPropertyChanged("CanEditRemoteHost");
        }
      }

      bool _UsePrebuiltGDB;
      /// <summary>
      /// Like the other setters, this one notifies even when the value is unchanged, so reassigning
      /// the same value still re-triggers validation.
      /// </summary>
      public bool UsePrebuiltGDB
      {
        get { return _UsePrebuiltGDB; }
        set
        {
          _UsePrebuiltGDB=value;
          OnPropertyChanged("UsePrebuiltGDB");
        }
      }

      bool _IsLocalGDB;
      public bool IsLocalGDB
      {
        get { return _IsLocalGDB; }
        set
        {
          _IsLocalGDB = value;
          OnPropertyChanged("IsLocalGDB");
        }
      }

      string _GDBBinary;
      public string GDBBinary
      {
        get { return _GDBBinary; }
        set
        {
          _GDBBinary = value;
          OnPropertyChanged("GDBBinary");
        }
      }

      RemoteHostSettings _RemoteHost;
      public RemoteHostSettings RemoteHost
      {
        get { return _RemoteHost; }
        set
        {
          _RemoteHost = value;
          OnPropertyChanged("RemoteHost");
        }
      }
    }
  }
}
