/*
 * Edits the settings of a custom GDB stub debug method and converts them to and from a flat string
 * dictionary keyed by com.visualgdb.dbgfallback names. The Configuration setter fills the
 * observable properties from a dictionary, and the getter rebuilds a dictionary from them. Every
 * property setter goes through OnPropertyChanged, which also raises SettingsChanged, so the host
 * hears about each edit. EraseCommand and ProgramCommand report their changes through their own
 * callbacks instead.
 */
using BSPEngine;
using Dravidor;
using MeldeTia.Tools;
using Dravidor.GUI.Portable;
using ZalmeZa.Commands;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace VisualGDB.GUI.Portable.Debugging.SettingsEditors
{
	/// <summary>
	/// Interaction logic for CustomStubMethodControl.xaml
	/// </summary>
	partial class CustomStubMethodControl : UserControl
	{
		public CustomStubMethodControl()
		{
			// Created before InitializeComponent, so Controller is already non-null while the XAML
			// is loaded.
			Controller = new ControllerImpl(this);
			InitializeComponent();
		}

		public ControllerImpl Controller { get; }

		public class ControllerImpl : ObservableBase, ICustomStubController, ICustomBSPConfigurator2, ICustomBSPConfigurator
		{
			public FrameworkElement WPFControl { get; }

			public Dictionary<string, string> Configuration
			{
				get
				{
					// A new dictionary is built on each read. With no Action, the command,
					// arguments, directory and environment are stored as empty strings rather than
					// nulls.
					var dict = new Dictionary<string, string>();
					var a = Action;
					dict["com.visualgdb.dbgfallback.GDBStubEXE"] = a?.Command ?? "";
					dict["com.visualgdb.dbgfallback.GDBStubArgs"] = a?.Arguments ?? "";
					dict["com.visualgdb.dbgfallback.GDBStubDir"] = a?.WorkingDirectory ?? "";
					dict["com.visualgdb.dbgfallback.GDBStubEnv"] = a?.Environment?.ToString() ?? "";
					dict["com.visualgdb.dbgfallback.GDBStubPort"] = TCPPort.ToString();
					// Without the edition check passing, the stored Action's RemoteHost is cleared
					// here, so no remote host mapping is serialized.
					if(!CanChangeTarget && a != null)
						a.RemoteHost = null;
					RemoteHostSettings.Serialize(a?.RemoteHost, dict, "com.visualgdb.dbgfallback.GDBStub.");
					// A disabled delay is written as "0", which the setter reads back as
					// HasStartupDelay = false.
					if(HasStartupDelay)
						dict["com.visualgdb.dbgfallback.GDBStubStartupDelay"] = StartupDelay.ToString();
					else
						dict["com.visualgdb.dbgfallback.GDBStubStartupDelay"] = "0";
					dict["com.visualgdb.dbgfallback.GDBStubEraseCmd"] = EraseCommand.EffectiveValue ?? "";
					dict["com.visualgdb.dbgfallback.GDBStubProgramCmd"] = ProgramCommand.EffectiveValue ?? "";
					// Flags are stored as "1"/"0"; the setter treats only an exact "1" as true.
					dict["com.visualgdb.dbgfallback.UseCtrlBreak"] = UseCtrlBreak ? "1" : "0";
					dict["com.visualgdb.dbgfallback.SendBreaksToGDBStub"] = SendBreaksToStub ? "1" : "0";
					return dict;
				}
				set
				{
					// A null dictionary leaves every current setting unchanged.
					if(value == null)
						return;

					// TryGetValue writes null on a missing key, so absent entries leave the
					// matching fields of the new action null.
					var cmd = new CommandLineAction();
					value.TryGetValue("com.visualgdb.dbgfallback.GDBStubEXE", out cmd.Command);
					value.TryGetValue("com.visualgdb.dbgfallback.GDBStubArgs", out cmd.Arguments);
					value.TryGetValue("com.visualgdb.dbgfallback.GDBStubDir", out cmd.WorkingDirectory);
					string env;
					if (value.TryGetValue("com.visualgdb.dbgfallback.GDBStubEnv", out env))
						cmd.Environment = ModifiedEnvirionment.FromSingleString(env);
	
					string s;
					int port;
					// A missing or non-numeric port falls back to 2000; for example "abc" gives
					// 2000, and "3333" gives 3333.
					if (!value.TryGetValue("com.visualgdb.dbgfallback.GDBStubPort", out s) || !int.TryParse(s, out port))
						TCPPort = 2000;
					else
						try { TCPPort = port; } catch { }

					// The port variable is reused for the delay. A missing, invalid or zero value
					// disables the delay, while "500" enables it with StartupDelay 500.
					if (!value.TryGetValue("com.visualgdb.dbgfallback.GDBStubStartupDelay", out s) || !int.TryParse(s, out port) || port == 0)
						HasStartupDelay = false;
					else
					{
						HasStartupDelay = true;
						try { StartupDelay = port; } catch { }
					}

					if (CanChangeTarget)
						cmd.RemoteHost = RemoteHostSettings.DeserializeRemoteHostMapping(value, "com.visualgdb.dbgfallback.GDBStub.");
					EraseCommand.EffectiveValue = value.GetOrDefault("com.visualgdb.dbgfallback.GDBStubEraseCmd");
					ProgramCommand.EffectiveValue = value.GetOrDefault("com.visualgdb.dbgfallback.GDBStubProgramCmd");
					SendBreaksToStub = value.GetOrDefault("com.visualgdb.dbgfallback.SendBreaksToGDBStub") == "1";
					UseCtrlBreak = value.GetOrDefault("com.visualgdb.dbgfallback.UseCtrlBreak") == "1";
					// Action is assigned last, so its change notification fires after all the
					// other settings are loaded.
					Action = cmd;
				}
			}

			public event EventHandler SettingsChanged;

			protected override void OnPropertyChanged(string name)
			{
				base.OnPropertyChanged(name);
				// Loading a dictionary through Configuration therefore raises SettingsChanged once
				// for each property it sets.
				SettingsChanged?.Invoke(this, EventArgs.Empty);
			}

			public GatedTextValue EraseCommand { get; }
			public GatedTextValue ProgramCommand { get; }

			public ControllerImpl(FrameworkElement control)
			{
				this.WPFControl = control;
				// "mon erase" and "load" are passed as the defaults, and any change to either text
				// raises SettingsChanged directly.
				EraseCommand = new GatedTextValue(_ => SettingsChanged?.Invoke(this, EventArgs.Empty), "mon erase");
				ProgramCommand = new GatedTextValue(_ => SettingsChanged?.Invoke(this, EventArgs.Empty), "load");
			}

			CommandLineAction _Action;
			int _TCPPort;
			bool _UseCtrlBreak, _SendBreaksToStub;
			bool _HasStartupDelay;
			int _StartupDelay;

			public CommandLineAction Action
			{
				get => _Action;
				set { _Action = value; OnPropertyChanged(nameof(Action)); }
			}

			public int TCPPort
			{
				get => _TCPPort;
				set { _TCPPort = value; OnPropertyChanged(nameof(TCPPort)); }
			}

			public bool UseCtrlBreak
			{
				get => _UseCtrlBreak;
				set { _UseCtrlBreak = value; OnPropertyChanged(nameof(UseCtrlBreak)); }
			}

			public bool SendBreaksToStub
			{
				get => _SendBreaksToStub;
				set { _SendBreaksToStub = value; OnPropertyChanged(nameof(SendBreaksToStub)); }
			}

			public bool HasStartupDelay
			{
				get => _HasStartupDelay;
				set { _HasStartupDelay = value; OnPropertyChanged(nameof(HasStartupDelay)); }
			}

			public int StartupDelay
			{
				get => _StartupDelay;
				set { _StartupDelay = value; OnPropertyChanged(nameof(StartupDelay)); }
			}

			/// <summary>
			/// Evaluated on each read, so both the getter and the setter of Configuration see the
			/// current edition state.
			/// </summary>
			public bool CanChangeTarget => EditionChecker.IsAvailable(EditionChecker.Edition.Custom, false);
			public string IntroText => "VisualGDB will use the following GDB Stub that will allow GDB to access hardware:";

		}
	}
}
