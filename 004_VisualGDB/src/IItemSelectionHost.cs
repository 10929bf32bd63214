/*
 * COM dual, dispatchable interface for reading the selected items, selecting an item and popping
 * up an item menu; the COM object behind it supplies all behaviour.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

/// <summary>
/// Declaration order fixes the vtable slots of this imported interface, so reordering or inserting
/// members breaks early-bound calls.
/// </summary>
[ComImport]
[TypeLibType(TypeLibTypeFlags.FHidden | TypeLibTypeFlags.FDual | TypeLibTypeFlags.FDispatchable)]
[Guid("E7A1AF80-4D96-11CF-960C-0080C7F4EE85")]
[ComVisible(true)]
public interface IItemSelectionHost
{
    [MethodImpl(MethodImplOptions.InternalCall)]
    [DispId(1610743811)]
    [return: MarshalAs(UnmanagedType.Interface)]
    IComCollection SelectedItems();

    [MethodImpl(MethodImplOptions.InternalCall)]
    [DispId(1610743813)]
    void SelectItem([In] [MarshalAs(UnmanagedType.Struct)] ref object item, [In] int selectionType);

    [MethodImpl(MethodImplOptions.InternalCall)]
    [DispId(1610743814)]
    [return: MarshalAs(UnmanagedType.BStr)]
    string PopupItemMenu([In] [MarshalAs(UnmanagedType.Interface)] ISelectableItem item, [In] [Optional] [MarshalAs(UnmanagedType.Struct)] object x, [In] [Optional] [MarshalAs(UnmanagedType.Struct)] object y);
}
