/*
 * Exposes the running IDE extension to an out-of-process test driver over .NET Remoting IPC.
 * Initialize captures the UI synchronization context, opens a named IPC channel and publishes a
 * singleton endpoint. Many remote calls move onto that UI context through DoInvoke, which runs the
 * work synchronously and rethrows any failure wrapped in TargetInvocationException. The nested
 * wrapper classes derive from RemoteObjectWithLease and give the driver remotable views of the
 * peripheral register window and its rows, a Linux target and its processes, and project nodes
 * with their browse objects and property pages. The static package and context fields are shared
 * by every instance and nested class, so Initialize must run before any call that uses them.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.Remoting.Channels;
using EnvDTE;
using ManagedLibSSH2.Connections;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Dravidor;
using MeldeTia;
using MeldeTia.Tools;
using Dravidor.GUI.Portable.SmartTextEditors;
using ZalmeZa.Commands;
using VisualGDB.Add_In.Tool_Windows.WPF;
using VisualGDB.Backend.Embedded.MemoryExplorer;
using VisualGDB.Backend.Packages;
using VisualGDB.GUI.Portable.Embedded.PeripheralRegisters;
using VisualGDB.GUI.WPF;
using VisualGDB.Interfaces.Plugins;
using VisualGDB.VSPackage;
using DownloadablePackageCatalog = VisualGDB.Backend.Packages.DownloadablePackageCatalog;

namespace VisualGDB.AutoTests
{
	public class RemoteControlServer : RemoteObjectWithLease, IRemoteControlServer
	{
		/// <summary>
		/// Used as the IPC port name in Initialize, so a client must connect with this same name.
		/// </summary>
		public const string ChannelName = "DravidorGUITest_RemoteControlPipe";
		/// <summary>
		/// Set by Initialize and read by every instance and nested wrapper; because it is static,
		/// one package is served per process.
		/// </summary>
		private static VisualGDBPackageCommon _Package;
		/// <summary>
		/// Holds the context captured on the thread that runs InitializeContext, and stays null
		/// until then; DoInvoke and several members send work to it.
		/// </summary>
		private static System.Threading.SynchronizationContext _Context;

		delegate _Result NoArgFunction<_Result>();
		/// <summary>
		/// Runs d synchronously on the captured UI context and returns its result. A failure inside
		/// d is rethrown on the calling thread as a TargetInvocationException whose InnerException
		/// is the original exception.
		/// </summary>
		private static _Result DoInvoke<_Result>(NoArgFunction<_Result> d)
		{
			_Result result = default;
			Exception exception = null;
			// Send blocks until the delegate has run, so result and exception are both set by the
			// time it returns.
			_Context.Send(delegate
			{
				try
				{
					result = d();
				}
				catch (Exception ex)
				{
					exception = ex;
				}
			}, null);
			if (exception != null)
				throw new System.Reflection.TargetInvocationException(exception);

			return result;
		}

		public void RequestSignalsDialog()
		{
			// Post queues the work and returns at once, so the remote call completes before the
			// signals dialog opens or closes, and any exception it raises is not reported back to
			// the caller.
			_Context.Post(x =>
			{
				_Package.ShowToolWindow<GDBSessionToolWindow>().WaitUntilInitFinished(true).Controller.ConfigureSignals();
			}, null);
		}

		public string[] GetGDBSessionLog()
		{
			// Waits for the session window to finish initializing, then copies the log message
			// texts into a plain array that can cross the remoting boundary.
			return DoInvoke(delegate
			{
				return _Package.ShowToolWindow<GDBSessionToolWindow>().WaitUntilInitFinished(true).Controller.LogModel
					.GetMessages().Select(x => x.Text).ToList().ToArray();
			});
		}

		/// <summary>
		/// Must be called on the UI thread, because SynchronizationContext.Current is per-thread; a
		/// thread without a context leaves _Context null.
		/// </summary>
		internal static void InitializeContext() { _Context = System.Threading.SynchronizationContext.Current; }

		internal static void Initialize(VisualGDBPackageCommon package)
		{
			_Package = package;
			InitializeContext();
			// The Low type filter level limits which types the binary formatter will deserialize
			// from client messages.
			var serverProvider = new BinaryServerFormatterSinkProvider() {TypeFilterLevel = System.Runtime.Serialization.Formatters.TypeFilterLevel.Low};
			var clientProvider = new BinaryClientFormatterSinkProvider();
			System.Collections.IDictionary properties = new System.Collections.Hashtable();
			properties["portName"] = ChannelName;
			var ipcChannel = new System.Runtime.Remoting.Channels.Ipc.IpcChannel(properties, clientProvider, serverProvider);
			// Passing false registers the channel with ensureSecurity off.
			System.Runtime.Remoting.Channels.ChannelServices.RegisterChannel(ipcChannel, false);

			// The instance is stored before the singleton type is registered, so an active server
			// exists before the endpoint can receive requests.
			RemoteControlServerHelper.ActiveServer = new RemoteControlServer();
			System.Runtime.Remoting.RemotingConfiguration.RegisterWellKnownServiceType(typeof(RemoteControlServerHelper), "RemoteControlServer",
				System.Runtime.Remoting.WellKnownObjectMode.Singleton);
		}

		public string GetProgramConsoleContents()
		{
			return DoInvoke(delegate
			{
				// Reads the text from whichever window the GUI setting selects: the dedicated
				// program console, or the program terminal of the combined console.
				if(!ExtensibilityHelper.Host.GetSettings().Common.GUI.UseCombinedConsoleWindow)
					return _Package.ShowToolWindow<ProgramConsoleToolWindow>().WaitUntilInitFinished(true).GetConsoleText();
				return _Package.ShowToolWindow<CombinedConsoleToolWindow>().WaitUntilInitFinished(true).Controller.ActivateTerminalAndGetAllText(ConsoleOptions.ConsoleKind.Program);
			});
		}

		public string[] LookupMemoryExplorerNode(string path)
		{
			return DoInvoke(delegate
			{
				return _Package.ShowToolWindow<MemoryExplorerToolWindow>().WaitUntilInitFinished(true).Controller.TestUse_FindAndExportNode(path);
			});
		}

		/// <summary>
		/// Calls Send directly instead of DoInvoke, so an exception from the delegate is not
		/// wrapped in TargetInvocationException.
		/// </summary>
		public TestableMemoryUtilizationSummary GetMemoryExplorerStatistics(string memName)
		{
			TestableMemoryUtilizationSummary ret = default;
			_Context.Send(delegate
			{
				var window = _Package.ShowToolWindow<MemoryExplorerToolWindow>().WaitUntilInitFinished(true);
				// Runs the same handler as opening the window from the menu before the usage
				// statistics are read.
				window.OnShownViaMenuCommand();
				ret = window.Controller.TestUse_GetMemoryUse(memName);
			}, null);

			return ret;
		}

		/// <summary>
		/// Remote facade over the hardware register tool control. Each public member of this class
		/// runs its work through DoInvoke on the UI context.
		/// </summary>
		public class PeripheralRegisterController : RemoteObjectWithLease, IPeripheralRegisterController
		{
			private HardwareRegistersToolControl.ControllerImpl _Controller;

			public PeripheralRegisterController(HardwareRegistersToolControl.ControllerImpl embeddedRegisterToolControl)
			{
				_Controller = embeddedRegisterToolControl;
			}

			private HardwareRegistersToolControl.ControllerImpl.HardwareRegisterNodeBase GetRow(int index)
			{
				// Rows are addressed by position in the sequence currently displayed. ElementAt
				// throws for an index outside it, and the cast yields null for a node that is not
				// a HardwareRegisterNodeBase.
				return _Controller.Tree.GetRows().ElementAt(index) as HardwareRegistersToolControl.ControllerImpl.HardwareRegisterNodeBase;
			}

			public bool IsRowExpanded(int row)
			{
				return DoInvoke(() => GetRow(row).IsExpanded());
			}

			public void ScrollRowIntoView(int row)
			{
				DoInvoke(delegate
				{
					// Takes the first ListView found depth-first under the control; First throws
					// if there is none.
					var lv = GetChildrenOfType<System.Windows.Controls.ListView>(_Controller.Control as System.Windows.DependencyObject).First();
					var items = _Controller.Tree.GetRows();
					// Clamps the index to the last row: with 10 rows, a request for row 15 scrolls
					// row 9 into view. With no rows the clamp gives -1, and ElementAt throws.
					lv.ScrollIntoView(GetRow(Math.Min(row, items.Count() - 1)));
					return 0;
				});
			}

			public bool AutoRefreshValues
			{
				set
				{
					DoInvoke(delegate
					{
						_Controller.AutoRefresh = value;
						return 0;
					});
				}
			}

			public Rectangle ToolbarRectangle
			{
				get
				{
					return DoInvoke(delegate
					{
						return GetRectangle(GetChildrenOfType<System.Windows.Controls.ToolBar>(_Controller.Control as System.Windows.DependencyObject).First());
					});
				}
			}

			public string FilterText
			{
				get
				{
					return DoInvoke(delegate
					{
						return _Controller.FilterController.TextFilter;
					});
				}
				set
				{
					DoInvoke(delegate
					{
						_Controller.FilterController.TextFilter = value;
						return 0;
					});
				}
			}

			public bool ScopeToFavorites
			{
				get
				{
					// Reports on only for the FavoritesOnly filter. Setting it to false switches
					// to All, not back to whatever other filter value was active before.
					return DoInvoke(() => _Controller.TypeFilter == HardwareRegistersToolControl.ControllerImpl.TypeFilterEnum.FavoritesOnly);
				}
				set
				{
					DoInvoke(delegate
					{
						_Controller.TypeFilter = value ? HardwareRegistersToolControl.ControllerImpl.TypeFilterEnum.FavoritesOnly : HardwareRegistersToolControl.ControllerImpl.TypeFilterEnum.All;
						return 0;
					});
				}
			}

			public IRow FindRowWithText(string path, int startingIndex)
			{
				return DoInvoke(delegate
				{
					// Scans linearly from startingIndex using exact name equality. A startingIndex
					// at or past the row count returns null without checking any row. Passing the
					// previous match's index plus one finds later rows with the same name.
					for (int i = startingIndex; i < _Controller.Tree.GetRows().Count(); i++)
					{
						// The returned Row keeps only the index, not the node.
						if (GetRow(i).Name == path)
							return new Row(this, i);
					}

					return null;
				});
			}

			/// <summary>
			/// Handle to a register row by position. Each member resolves the index again when
			/// used, so after filtering or expanding changes the list, the same handle points at
			/// whatever row now sits at that position.
			/// </summary>
			public class Row : RemoteObjectWithLease, IRow
			{
				private PeripheralRegisterController _Controller;
				private int _RowIdx;

				public Row(PeripheralRegisterController controller, int rowIdx)
				{
					_Controller = controller;
					_RowIdx = rowIdx;
				}

				public int Index => _RowIdx;

				public string Value
				{
					// Null when the row is any other node type, or when its value string is null.
					get => (_Controller.GetRow(_RowIdx) as HardwareRegistersToolControl.ControllerImpl.RegisterOrSubregisterNode)?.StringValue;
				}

				public void ScrollIntoView()
				{
					_Controller.ScrollRowIntoView(_RowIdx);
				}

				/// <summary>
				/// Must run on the UI thread; every caller here invokes it inside DoInvoke.
				/// ContainerFromIndex returns null for a row whose container has not been
				/// generated, which UI virtualization can cause for off-screen rows, so
				/// ScrollIntoView may be needed first.
				/// </summary>
				private System.Windows.UIElement[] GetCellsFromGUIThread()
				{
					var container = _Controller._Controller.Control as System.Windows.DependencyObject;
					var row = GetChildrenOfType<System.Windows.Controls.ListView>(container).First().ItemContainerGenerator.ContainerFromIndex(_RowIdx);
					if(row is System.Windows.Controls.ListViewItem item)
					{
						var cellPresenter = GetChildrenOfType<System.Windows.Controls.GridViewRowPresenter>(item).FirstOrDefault();
						// The cells come from the presenter's non-public ActualCells property,
						// read through reflection.
						return (cellPresenter.GetType().GetProperty("ActualCells", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
							.GetValue(cellPresenter, new object[] { }) as IEnumerable<System.Windows.UIElement>).ToArray();
					}
					else if(row == null)
						throw new Exception("No container for index: " + _RowIdx);
					else
						throw new Exception("Unexpected container for index: " + row.GetType().FullName);
				}
				public Rectangle GetCellRectangle(int cellIndex)
				{
					return DoInvoke(() => GetRectangle(GetCellsFromGUIThread()[cellIndex]));
				}

				public uint GetCellForeColor(int cellIndex)
				{
					return DoInvoke<uint>(delegate
					{
						var el = GetCellsFromGUIThread()[cellIndex];
						// Looks first for an EditableLabel and falls back to a ComboBox inside the
						// cell; a cell with neither reports color 0.
						var focusedElement = GetChildrenOfType<EditableLabel>(el)?.FirstOrDefault() as System.Windows.FrameworkElement
							?? GetChildrenOfType<System.Windows.Controls.ComboBox>(el)?.FirstOrDefault();
						if (focusedElement == null)
							return 0;
						// Packs the color as ARGB: A=255, R=0x10, G=0x20, B=0x30 gives 0xFF102030.
						// A brush that is not a SolidColorBrush also gives 0, so 0 cannot be told
						// apart from transparent black.
						if(System.Windows.Controls.TextBlock.GetForeground(focusedElement) is System.Windows.Media.SolidColorBrush brush)
							return (uint)(brush.Color.A << 24 | brush.Color.R << 16 | brush.Color.G << 8 | brush.Color.B);
						return 0;
					});
				}

				public bool IsCellStale(int cellIndex)
				{
					return DoInvoke(delegate
					{
						var el = GetCellsFromGUIThread()[cellIndex];
						// A cell counts as stale when its first ContentPresenter is drawn with
						// opacity below 1.
						return GetChildrenOfType<System.Windows.Controls.ContentPresenter>(el).FirstOrDefault().Opacity < 1;
					});
				}
			}

			/// <summary>
			/// Lazy depth-first pre-order walk of the visual tree. A matching child is yielded
			/// before its own descendants, and the parent itself is never yielded. Because the walk
			/// is lazy, the tree is read only while the result is enumerated, which callers here do
			/// inside DoInvoke.
			/// </summary>
			private static IEnumerable<T> GetChildrenOfType<T>(System.Windows.DependencyObject parent)
				where T : System.Windows.DependencyObject
			{
				int childrenCount = System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent);
				for (int i = 0; i < childrenCount; i++)
				{
					var child = System.Windows.Media.VisualTreeHelper.GetChild(parent, i);

					if (child is T)
						yield return (T)child;

					var subResults = GetChildrenOfType<T>(child);
					foreach (var subResult in subResults)
						yield return subResult;
				}
			}

			private static Rectangle GetRectangle(System.Windows.UIElement el)
			{
				// Gives the screen coordinates of the element's top-left corner; PointToScreen
				// throws if the element is not connected to a presentation source.
				System.Windows.Point p = el.PointToScreen(new System.Windows.Point(0, 0));
				System.Windows.Size s = el.RenderSize;
				// The int casts truncate toward zero, so a width of 10.7 becomes 10.
				return new Rectangle((int)p.X, (int)p.Y, (int)s.Width, (int)s.Height);
			}

			public void RefreshValues()
			{
				DoInvoke(delegate
				{
					_Controller.DoManualRefresh();
					return 0;
				});
			}
		}

		/// <summary>
		/// Remote facade over a remote target. Unlike the register controller, its members call the
		/// target on the calling thread and do not go through the UI context.
		/// </summary>
		public class LinuxTargetWrapper : RemoteObjectWithLease, ILinuxTargetWrapper
		{
			private RemoteTarget _Target;

			public LinuxTargetWrapper(RemoteTarget target)
			{
				_Target = target;
			}

			/// <summary>
			/// Wraps a launched remote process. Kill disposes the underlying process object, and
			/// ExitCode blocks until the process exits.
			/// </summary>
			public class AsyncProcess : RemoteObjectWithLease, IAsyncProcess
			{
				private RemoteProcess _Command;

				public AsyncProcess(RemoteProcess cmd)
				{
					_Command = cmd;
				}

				public void Kill()
				{
					_Command.Dispose();
				}

				public bool WaitForExit(int timeout)
				{
					return _Command.WaitForExit(timeout);
				}

				public int ExitCode
				{
					get { return _Command.WaitForExitAndGetResult(); }
				}

				public bool HasExited
				{
					// A zero timeout makes this a non-blocking check.
					get { return _Command.WaitForExit(0); }
				}
			}

			public bool RunCommand(string cmd, string args, string dir = null, bool sudo = false)
			{
				// The sudo flag maps to the SuperUser command flag. The result is reduced to a
				// success flag and the output is discarded.
				return _Target.Run(cmd, args, dir, null, -1, sudo ? VisualGDBExtensibility.CommandFlags.SuperUser : 0, null).IsSuccessful();
			}

			public string[] RunAndGetOutput(out int exitCode, string cmd, string args, string dir = null, bool failOnBadExitCode = true)
			{
				CommandResult result = _Target.Run(cmd, args, dir, null, -1, 0, null);
				// exitCode is assigned before the success check, so the caller gets it even when
				// null is returned.
				exitCode = result.ExitCode;
				if (failOnBadExitCode && !result.IsSuccessful())
					return null;
				// With failOnBadExitCode false, the output is returned whatever the exit code; it
				// is null when the result carries no output array.
				return result.ArrayOutput?.ToArray();
			}

			public string RetreiveFile(string fileName)
			{
				return _Target.RetreiveBinaryFile(fileName);
			}

			public void UploadFile(string file, string contents)
			{
				// The target API takes the directory and the file name separately, so the path is
				// split first.
				_Target.UploadBinaryFile(PathHelper.GetDirectory(file), PathHelper.GetFileName2(file), contents);
			}

			public IAsyncProcess LaunchProcessAsync(string exe, string dir)
			{
				// Launches with an empty argument string and no environment changes.
				return new AsyncProcess(_Target.RunAsyncEx(exe, "", dir, null, 0));
			}

			public IAsyncProcess LaunchProcessAsyncEx(string exe, string args, string dir, string env)
			{
				// The environment comes from a single string parsed by
				// ModifiedEnvirionment.FromSingleString.
				return new AsyncProcess(_Target.RunAsyncEx(exe, args, dir, ModifiedEnvirionment.FromSingleString(env), 0));
			}
		}

		public ILinuxTargetWrapper ConnectToRemoteMachine(string hostName, string userName)
		{
			// Gets a target from the core's cache for this host and user over the Plink transport,
			// inside the UI context.
			return DoInvoke(() => new LinuxTargetWrapper(ExtensibilityHelper.Host.GetCore().GetRemoteTargetFromCache(new RemoteHostSettings
			{
				Transport = TransportType.Plink,
				HostName = hostName,
				UserName = userName
			}, ConnectionMode.Default, null)));
		}

		public void EnableGDBServerPortRedirection(int oldPort, int newPort)
		{
			// Writes static settings directly on the calling thread; only code that reads
			// GdbPortSettings afterwards sees the new ports.
			GdbPortSettings.OldPort = oldPort;
			GdbPortSettings.NewPort = newPort;
		}

		public bool IsDebugSessionActive()
		{
			// A count of 0 gives false and 1 gives true; any other count, such as 2, throws.
			int count = DebugSessionState.SessionCount;
			switch (count)
			{
				case 0:
					return false;
				case 1:
					return true;
				default:
					throw new Exception("Unexpected amount of GDB session wrappers: " + count);
			}
		}

		/// <summary>
		/// Enumerating every type and its public methods forces the assembly's types to load, so a
		/// load failure surfaces here as an exception from GetTypes. On success only the assembly's
		/// file path is returned.
		/// </summary>
		private static string VerifyAsm(Type typeFromAsm)
		{
			var asm = typeFromAsm.Assembly;

			foreach(var type in asm.GetTypes())
			{
				foreach(var method in type.GetMethods())
				{
				}
			}

			return asm.Location;
		}

		public string[] VerifyAssemblyIntegrity()
		{
			var list = new List<string>();
			// Paths are returned in this fixed order: debug session state, package, then language
			// service assembly.
			list.Add(VerifyAsm(typeof(DebugSessionState)));
			list.Add(VerifyAsm(typeof(VisualGDBPackageCommon)));
			list.Add(VerifyAsm(typeof(CppLanguageService.CppLanguageServiceObject)));
			return list.ToArray();
		}

		public HeaderDiscoveryStateSnapshot GetHeaderDiscoveryStateSnapshot()
		{
			// Takes the snapshot from the currently active C++ language service on the calling
			// thread.
			return new HeaderDiscoveryStateSnapshot(CppLanguageService.CppLanguageServiceObject.ActiveService.InnerService.TakeHeaderDiscoverySnapshot());
		}

		public void StartHeaderDiscoveryBarTesting()
		{
			CppLanguageService.CppLanguageServiceObject.ActiveService.InnerService.ForceStartHeaderDiscoveryBar();
		}

		public void StartDebugBarTesting()
		{
			_Package.EnsureAddInIsInitialized(false).DebugController.ShowDebuggerStatusBarForAutotest();
		}

		public void DisableSettingSuggestionPopupsUntilEndOfSession()
		{
			// Sets a static flag on the calling thread; nothing here clears it again.
			ExtensibilityHelper.SuggestionsDisabled = true;
		}

		public void SetEnvironmentVariable(string key, string value)
		{
			// Changes the environment of this IDE process, not of the test driver.
			Environment.SetEnvironmentVariable(key, value);
		}

		public IRemoteControlledAdvancedProject LookupAdvancedProjectByFullName(string name)
		{
			// A missing project and a project without a virtual view each raise an exception that
			// names the cause.
			var project = ExtensibilityHelper.Host.GetAddIn().FindProjectByName(name) ?? throw new Exception("Could not find " + name);
			return new RemoteControlledProject(project.AsVirtual() ?? throw new Exception("Not a virtual project"));
		}

		public string GetActiveClangIntelliSenseDocument()
		{
			// Returns null when no C++ IntelliSense service is active or it reports no details.
			return ExtensibilityHelper.Host.GetAddIn().TryGetActiveCppIntelliSenseService()?.InnerService.MaybeLogSmetDetails()?.FileName;
		}

		public IWPFControlWrapper GetToolWindowContents(string windowTitle)
		{
			return DoInvoke(delegate
			{
				// Returns the first tool window whose caption equals windowTitle exactly and whose
				// DocView is a ToolWindowPane hosting WPF content. A frame with a matching caption
				// but other content is skipped, and the search goes on. Returns null when the
				// frames run out.
				var svc = _Package.GetService<SVsUIShell, IVsUIShell>();
				svc.GetToolWindowEnum(out var enm);
				IVsWindowFrame[] result = new IVsWindowFrame[1];
				// Next fills the one-element buffer; the loop ends when it returns anything but
				// S_OK or fetches no frame.
				while (enm.Next(1, result, out var fetched) == VSConstants.S_OK && fetched == 1)
				{
					result[0].GetProperty((int)__VSFPROPID.VSFPROPID_Caption, out object caption);
					if (caption?.ToString() == windowTitle)
					{
						result[0].GetProperty((int)__VSFPROPID.VSFPROPID_DocView, out object name);
						if ((name is ToolWindowPane toolWindow) && toolWindow.Content is System.Windows.DependencyObject wpfControl)
							return new WPFControlWrapper(wpfControl);
					}
				}

				return null;
			});
		}

		public IPeripheralRegisterController GetPeripheralRegisterWindow()
		{
			// Shows the register window and waits for it to initialize before wrapping its
			// controller.
			return DoInvoke(() => new PeripheralRegisterController(_Package.ShowToolWindow<EmbeddedRegistersToolWindow>().WaitUntilInitFinished(true).Controller));
		}

		public void InstallLatestPackageVersions(string excludedPackagesRegex)
		{
			DoInvoke(delegate
			{
				DownloadablePackageCatalog.PackageSummary[] updates = null;
				// IsMatch is unanchored, so a package is left out when the pattern matches
				// anywhere in its ID: the pattern abc excludes an ID xabcx.
				var re = new System.Text.RegularExpressions.Regex(excludedPackagesRegex);

				// updates is assigned inside the progress runner and read afterwards, so the list
				// depends on RunWithProgress having run the action before it returns.
				ExtensibilityHelper.RunWithProgress(() =>
				{
					// The model is limited to installed packages, so AvailableUpdates lists
					// updates only for those.
					var model = new PackageListModel(null, default(BSPEngine.ToolchainType), false);
					model.FixedPackageFilter = FixedPackageFilter.Installed;
					updates = model.AvailableUpdates.ArrayWhere(p => !re.IsMatch(p.PackageID));
				}, "Checking for updates", "VisualGDB is checking for package updates...", true, null);
				// The filtered list is then passed to the package list window.
				PackageListHelper.ShowPackageList(updates, false);
				return 0;
			});
		}

		public void EnsureSSHConnectionExists(string hostName, string userName, string password)
		{
			// Repeated calls change nothing: if a connection for this host and user already
			// exists, it is left unchanged, even when its saved password differs.
			if (ExtensibilityHelper.Host.GetCore().GetSSHKeys().FindConnection(hostName, userName) != null)
				return;

			// The password is stored only in its protected form, with password authentication
			// selected.
			ExtensibilityHelper.Host.GetCore().GetSSHKeys().AddConnection(new SSHConnectionSettings()
			{
				UserName = userName,
				HostName = hostName,
				EncryptedSavedPassword = PasswordProtector.Protect(password, "com.dravidor.smartty.passwords"),
				AuthenticationType = AuthType.Password
			}, null);
		}

		public void ReloadBSPList()
		{
			ExtensibilityHelper.ReloadPackages();
		}

		public void SetXMingLocation(string location)
		{
			DoInvoke(delegate
			{
				ExtensibilityHelper.Host.GetSettings().Common.Tools.XMingLocation = location;
				// Saves right after the change so the new path persists; both steps run on the UI
				// thread.
				ExtensibilityHelper.Host.GetSettings().Save();
				return 0;
			});
		}

		public void SetCMakeLocation(string location)
		{
			DoInvoke(delegate
			{
				ExtensibilityHelper.Host.GetSettings().Common.Tools.CMakeLocation = location;
				ExtensibilityHelper.Host.GetSettings().Save();
				return 0;
			});
		}

		public bool AndroidStartupDebuggingEnabled
		{
			set
			{
				// Write-only, and unlike the tool locations above, the setting is not saved here.
				DoInvoke(() => ExtensibilityHelper.Host.GetSettings().Android.Debug.DebugAppStartup = value);
			}
		}

		/// <summary>
		/// Remote view of a virtual project; RootNode builds a new NodeWrapper on every access.
		/// </summary>
		private class RemoteControlledProject : RemoteObjectWithLease, IRemoteControlledAdvancedProject
		{
			private ProjectInfo _Project;
			public RemoteControlledProject(ProjectInfo virtualProject)
			{
				_Project = virtualProject;
			}

			public IRemoteControlledProjectNode RootNode => new NodeWrapper(_Project.GetRootItem());

			/// <summary>
			/// Wraps one project tree item. Children, TryGetChildByName and BrowseObject create
			/// fresh wrappers on each call, so wrappers are not cached.
			/// </summary>
			private class NodeWrapper : RemoteObjectWithLease, IRemoteControlledProjectNode
			{
				private AnalysisResult _Item;

				public NodeWrapper(AnalysisResult rootItem)
				{
					_Item = rootItem;
				}

				public string Name => _Item.Label;
				public string FullPath => _Item.GetLogicalItem().Path;

				private class PropertyPageWrapper : RemoteObjectWithLease, IRemoteControlledPropertyPage
				{
					public PropertyPageWrapper(PropertyPageEntry desc)
					{
						// The page type needs a public parameterless constructor; a type that is
						// not an IPropertyPage makes the as-cast null and is rejected.
						var page = Activator.CreateInstance(desc.PageType) as Microsoft.VisualStudio.OLE.Interop.IPropertyPage;
						if (page == null)
							throw new Exception("Invalid property page: " + desc.PageType?.ToString());
						var arrInfo = new Microsoft.VisualStudio.OLE.Interop.PROPPAGEINFO[1];
						// GetPageInfo fills a one-element array, and only the title is kept from
						// it.
						page.GetPageInfo(arrInfo);
						Name = arrInfo[0].pszTitle;
						// Only IVsPropertyPage pages report a category. Others leave Category
						// null, and TryGetPage matches such a page only when called with a null
						// category.
						if (page is IVsPropertyPage vsPage)
							vsPage.CategoryTitle(0, out _Category);
						_Object = desc.Page;
					}
					private string _Category;
					private PropertyTarget _Object;
					private PropertyProvider _Properties;

					public string Name { get; }
					public string Category => _Category;

					/// <summary>
					/// Resolves the provider on first use and calls BeforeLoad once; later calls
					/// reuse it. If the target is not a PropertyProvider, _Properties stays null,
					/// the cast is retried on each call and null is returned.
					/// </summary>
					private PropertyModel.PropertyItem[] ProvideProperties()
					{
						if (_Object != null && _Properties == null)
						{
							_Properties = _Object as PropertyProvider;
							((PropertyProviderBase)_Properties)?.BeforeLoad();
						}

						return _Properties?.GetProperties();
					}

					public string[] PropertyNames => ExtensibilityHelper.RunOnUiReturning(() => ProvideProperties()?.ArraySelect(p => p.Name));

					public string GetPropertyValueAsString(string key)
					{
						// A missing key and a page with no properties both raise the Invalid
						// property exception; the getters and setters below follow the same
						// pattern on the UI thread.
						return ExtensibilityHelper.RunOnUiReturning(() => PropertyValues.GetString(ProvideProperties()?.FirstOrDefault(p => p.Name == key)?.Descriptor ?? throw new Exception("Invalid property: " + key)));
					}

					public string[] GetPropertyValueAsArray(string key)
					{
						return ExtensibilityHelper.RunOnUiReturning(() => PropertyValues.GetArray(ProvideProperties()?.FirstOrDefault(p => p.Name == key)?.Descriptor ?? throw new Exception("Invalid property: " + key)));
					}

					public void SetPropertyValue(string key, string value)
					{
						ExtensibilityHelper.RunOnUi(() => PropertyValues.SetString(ProvideProperties()?.FirstOrDefault(p => p.Name == key)?.Descriptor ?? throw new Exception("Invalid property: " + key), value));
					}

					public void SetPropertyValue(string key, string[] value)
					{
						ExtensibilityHelper.RunOnUi(() => PropertyValues.SetArray(ProvideProperties()?.FirstOrDefault(p => p.Name == key)?.Descriptor ?? throw new Exception("Invalid property: " + key), value));
					}
				}

				private class DummyHost : ContextMenuHost
				{
					public DummyHost() { }
				}

				private class BrowseObjectWrapper : RemoteObjectWithLease, IRemoteControlledBrowseObject
				{
					private BrowseNode _Obj;
					public BrowseObjectWrapper(BrowseNode obj)
					{
						_Obj = obj;
						// Pages are wrapped eagerly here. BrowseObject builds this wrapper on the
						// UI thread, so the page constructors run there too.
						PropertyPages = obj.GetPages()?.ArraySelect(p => new PropertyPageWrapper(p));
					}
					public IRemoteControlledPropertyPage[] PropertyPages { get; }
					public string InstanceName => _Obj.GetOwner().Name;
					public string ClassName => _Obj.GetOwner().ClassName;
					public IRemoteControlledPropertyPage TryGetPage(string name, string category)
					{
						// A null category matches any page with the given name, and the first
						// match in page order wins.
						return PropertyPages.FirstOrDefault(p => p.Name == name && (p.Category == category || category == null));
					}
				}

				public IRemoteControlledBrowseObject BrowseObject
				{
					get
					{
						// The browse object is created on the calling thread; only the wrapping
						// runs on the UI thread.
						var obj = _Item.CreateProperties();
						if (obj == null)
							throw new Exception("No browse object");
						return ExtensibilityHelper.RunOnUiReturning(() => new BrowseObjectWrapper(obj));
					}
				}

				public int IconIndex => Convert.ToInt32(_Item.IconPair.Index);

				/// <summary>
				/// Each access wraps the current children anew.
				/// </summary>
				public IRemoteControlledProjectNode[] Children => _Item.Children2.ArraySelect(n => new NodeWrapper(n));

				public void ExecuteCommand(Guid typeGUID, int intValue, bool background)
				{

					// typeGUID picks which command enum to parse by matching the GUID of one of
					// four enum types. intValue is parsed from its decimal string, so 5 becomes
					// that enum's value 5; Enum.Parse accepts numeric strings even when no member
					// has that value.
					Action action = () =>
					{
						object _enum = null;
						foreach (var type in new[] { typeof(StandardCommand), typeof(DebugCommandSet), typeof(ProjectCommandSet), typeof(BuildCommandSet) })
							if (type.GUID == typeGUID)
							{
								_enum = Enum.Parse(type, intValue.ToString(), true);
								break;
							}

						// An unmatched GUID throws before the context menu target is looked up;
						// the action then runs with an empty DummyHost as its host.
						if (_enum == null)
							throw new Exception("Unknown type GUID: " + typeGUID);
						(_Item.GetContextMenuTarget() ?? throw new Exception("Missing context menu target")).ExecuteContextMenuAction(new DummyHost(), _enum);
					};

					// In background mode the action goes to RunInBackground; otherwise it runs on
					// the UI thread through RunOnUi.
					if (background)
						ExtensibilityHelper.RunInBackground(() => action());
					else
						ExtensibilityHelper.RunOnUi(action);
				}

				public IRemoteControlledProjectNode TryGetChildByName(string name)
				{
					// Takes the first child whose label matches exactly, or returns null if there
					// is none.
					var child = _Item.Children2.FirstOrDefault(x => x.Label == name);
					if (child == null)
						return null;
					return new NodeWrapper(child);
				}
			}
		}
	}
}
