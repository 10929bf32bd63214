/*
 * Wraps a COM class for managed callers: new ShellApplication() makes the runtime create the COM
 * object named by the Guid attribute. Every method is extern with InternalCall and no body, so
 * each call is forwarded by the runtime to that object. Arguments and results cross as VARIANTs,
 * BSTRs, interface or IDispatch pointers as each MarshalAs says, and any state lives in the COM
 * object.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

/// <summary>
/// FCanCreate marks the class as creatable, and ClassInterfaceType.None stops the runtime from
/// generating a class interface, so members are reached through the class itself and the interfaces
/// it implements.
/// </summary>
[ComImport]
[TypeLibType(TypeLibTypeFlags.FCanCreate)]
[Guid("13709620-C279-11CE-A49E-444553540000")]
[ClassInterface(ClassInterfaceType.None)]
[ComVisible(true)]
public class ShellApplication : ShellBase, IShellApi
{
	/// <summary>
	/// DispId values must match the identifiers the COM object reports, because late-bound calls
	/// are routed by that number; dir travels as a VARIANT and the returned interface pointer is
	/// wrapped as a ShellFolder.
	/// </summary>
	[MethodImpl(MethodImplOptions.InternalCall)]
	[DispId(1610743810)]
	[return: MarshalAs(UnmanagedType.Interface)]
	public virtual extern ShellFolder NameSpace([In] [MarshalAs(UnmanagedType.Struct)] object dir);

	/// <summary>
	/// hwnd is passed as a plain int and title as a BSTR; rootFolder carries [Optional], so callers
	/// may leave it out.
	/// </summary>
	[MethodImpl(MethodImplOptions.InternalCall)]
	[DispId(1610743811)]
	[return: MarshalAs(UnmanagedType.Interface)]
	public virtual extern ShellFolder BrowseForFolder([In] int hwnd, [In] [MarshalAs(UnmanagedType.BStr)] string title, [In] int options, [In] [Optional] [MarshalAs(UnmanagedType.Struct)] object rootFolder);

	/// <summary>
	/// The result is an IDispatch pointer typed only as object, so callers reach its members by
	/// late binding, for example through dynamic.
	/// </summary>
	[MethodImpl(MethodImplOptions.InternalCall)]
	[DispId(1610743812)]
	[return: MarshalAs(UnmanagedType.IDispatch)]
	public virtual extern object Windows();

	[MethodImpl(MethodImplOptions.InternalCall)]
	[DispId(1610743813)]
	public virtual extern void Open([In] [MarshalAs(UnmanagedType.Struct)] object dir);

	[MethodImpl(MethodImplOptions.InternalCall)]
	[DispId(1610743814)]
	public virtual extern void Explore([In] [MarshalAs(UnmanagedType.Struct)] object dir);

	/// <summary>
	/// Each parameterless void method from here through RefreshMenu sends no data and returns none;
	/// DispIds from NameSpace to ControlPanelItem run one apart.
	/// </summary>
	[MethodImpl(MethodImplOptions.InternalCall)]
	[DispId(1610743815)]
	public virtual extern void MinimizeAll();

	[MethodImpl(MethodImplOptions.InternalCall)]
	[DispId(1610743816)]
	public virtual extern void UndoMinimizeALL();

	[MethodImpl(MethodImplOptions.InternalCall)]
	[DispId(1610743817)]
	public virtual extern void FileRun();

	[MethodImpl(MethodImplOptions.InternalCall)]
	[DispId(1610743818)]
	public virtual extern void CascadeWindows();

	[MethodImpl(MethodImplOptions.InternalCall)]
	[DispId(1610743819)]
	public virtual extern void TileVertically();

	[MethodImpl(MethodImplOptions.InternalCall)]
	[DispId(1610743820)]
	public virtual extern void TileHorizontally();

	[MethodImpl(MethodImplOptions.InternalCall)]
	[DispId(1610743821)]
	public virtual extern void ShutdownWindows();

	[MethodImpl(MethodImplOptions.InternalCall)]
	[DispId(1610743822)]
	public virtual extern void Suspend();

	[MethodImpl(MethodImplOptions.InternalCall)]
	[DispId(1610743823)]
	public virtual extern void EjectPC();

	[MethodImpl(MethodImplOptions.InternalCall)]
	[DispId(1610743824)]
	public virtual extern void SetTime();

	[MethodImpl(MethodImplOptions.InternalCall)]
	[DispId(1610743825)]
	public virtual extern void TrayProperties();

	[MethodImpl(MethodImplOptions.InternalCall)]
	[DispId(1610743826)]
	public virtual extern void Help();

	[MethodImpl(MethodImplOptions.InternalCall)]
	[DispId(1610743827)]
	public virtual extern void FindFiles();

	[MethodImpl(MethodImplOptions.InternalCall)]
	[DispId(1610743828)]
	public virtual extern void FindComputer();

	[MethodImpl(MethodImplOptions.InternalCall)]
	[DispId(1610743829)]
	public virtual extern void RefreshMenu();

	[MethodImpl(MethodImplOptions.InternalCall)]
	[DispId(1610743830)]
	public virtual extern void ControlPanelItem([In] [MarshalAs(UnmanagedType.BStr)] string fileName);

	/// <summary>
	/// Both names go as BSTRs, and the answer comes back as a plain int rather than a VARIANT.
	/// </summary>
	[MethodImpl(MethodImplOptions.InternalCall)]
	[DispId(1610809344)]
	public virtual extern int IsRestricted([In] [MarshalAs(UnmanagedType.BStr)] string group, [In] [MarshalAs(UnmanagedType.BStr)] string restriction);

	/// <summary>
	/// Only file is required; the four optional parameters are VARIANTs, so each may be omitted or
	/// given any value the marshaler can place in a VARIANT.
	/// </summary>
	[MethodImpl(MethodImplOptions.InternalCall)]
	[DispId(1610809345)]
	public virtual extern void ShellExecute([In] [MarshalAs(UnmanagedType.BStr)] string file, [In] [Optional] [MarshalAs(UnmanagedType.Struct)] object arguments, [In] [Optional] [MarshalAs(UnmanagedType.Struct)] object directory, [In] [Optional] [MarshalAs(UnmanagedType.Struct)] object operation, [In] [Optional] [MarshalAs(UnmanagedType.Struct)] object show);

	/// <summary>
	/// All three strings carry [Optional] with no default, so an omitted one is passed as null.
	/// </summary>
	[MethodImpl(MethodImplOptions.InternalCall)]
	[DispId(1610809346)]
	public virtual extern void FindPrinter([In] [Optional] [MarshalAs(UnmanagedType.BStr)] string name, [In] [Optional] [MarshalAs(UnmanagedType.BStr)] string location, [In] [Optional] [MarshalAs(UnmanagedType.BStr)] string model);

	/// <summary>
	/// The VARIANT result is unwrapped to a managed object whose runtime type depends on what the
	/// COM object returns, so callers check it before casting.
	/// </summary>
	[MethodImpl(MethodImplOptions.InternalCall)]
	[DispId(1610809347)]
	[return: MarshalAs(UnmanagedType.Struct)]
	public virtual extern object GetSystemInformation([In] [MarshalAs(UnmanagedType.BStr)] string name);

	/// <summary>
	/// persistent is taken as a VARIANT rather than bool, and the result is an untyped VARIANT;
	/// ServiceStop below has the same shape.
	/// </summary>
	[MethodImpl(MethodImplOptions.InternalCall)]
	[DispId(1610809348)]
	[return: MarshalAs(UnmanagedType.Struct)]
	public virtual extern object ServiceStart([In] [MarshalAs(UnmanagedType.BStr)] string serviceName, [In] [MarshalAs(UnmanagedType.Struct)] object persistent);

	[MethodImpl(MethodImplOptions.InternalCall)]
	[DispId(1610809349)]
	[return: MarshalAs(UnmanagedType.Struct)]
	public virtual extern object ServiceStop([In] [MarshalAs(UnmanagedType.BStr)] string serviceName, [In] [MarshalAs(UnmanagedType.Struct)] object persistent);

	[MethodImpl(MethodImplOptions.InternalCall)]
	[DispId(1610809350)]
	[return: MarshalAs(UnmanagedType.Struct)]
	public virtual extern object IsServiceRunning([In] [MarshalAs(UnmanagedType.BStr)] string serviceName);

	[MethodImpl(MethodImplOptions.InternalCall)]
	[DispId(1610809351)]
	[return: MarshalAs(UnmanagedType.Struct)]
	public virtual extern object CanStartStopService([In] [MarshalAs(UnmanagedType.BStr)] string serviceName);

	[MethodImpl(MethodImplOptions.InternalCall)]
	[DispId(1610809352)]
	[return: MarshalAs(UnmanagedType.Struct)]
	public virtual extern object ShowBrowserBar([In] [MarshalAs(UnmanagedType.BStr)] string classId, [In] [MarshalAs(UnmanagedType.Struct)] object show);

	/// <summary>
	/// file is a VARIANT, while category is an optional BSTR passed as null when left out.
	/// </summary>
	[MethodImpl(MethodImplOptions.InternalCall)]
	[DispId(1610874880)]
	public virtual extern void AddToRecent([In] [MarshalAs(UnmanagedType.Struct)] object file, [In] [Optional] [MarshalAs(UnmanagedType.BStr)] string category);

	[MethodImpl(MethodImplOptions.InternalCall)]
	[DispId(1610940416)]
	public virtual extern void WindowsSecurity();

	[MethodImpl(MethodImplOptions.InternalCall)]
	[DispId(1610940417)]
	public virtual extern void ToggleDesktop();

	[MethodImpl(MethodImplOptions.InternalCall)]
	[DispId(1610940418)]
	[return: MarshalAs(UnmanagedType.Struct)]
	public virtual extern object ExplorerPolicy([In] [MarshalAs(UnmanagedType.BStr)] string policyName);

	/// <summary>
	/// Unlike the other queries, this returns bool directly, and setting is a plain int whose
	/// meaning lies with the COM object.
	/// </summary>
	[MethodImpl(MethodImplOptions.InternalCall)]
	[DispId(1610940419)]
	public virtual extern bool GetSetting([In] int setting);

	[MethodImpl(MethodImplOptions.InternalCall)]
	[DispId(1611005952)]
	public virtual extern void WindowSwitcher();

	[MethodImpl(MethodImplOptions.InternalCall)]
	[DispId(1611071488)]
	public virtual extern void SearchCommand();
}
