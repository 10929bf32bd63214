/*
 * Static helpers that start a WPF drag-and-drop and read the source, typed data and effects of a
 * drag event.
 */
using MeldeTia.Tools;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;

namespace Dravidor.GUI.Portable.Abstractions
{
	public static class PortableDragDrop
	{
		public static void DoDragDrop(DependencyObject source, MouseEventArgs e, object data, DragDropEffects effects, Type keyType = null)
		{
			// With keyType, the data is stored under that type's format, so a receiver can read it
			// with GetDataPortable of keyType even when the object is a subclass.
			if(keyType != null)
				DragDrop.DoDragDrop(source, new System.Windows.DataObject(keyType, data), effects);
			else
				DragDrop.DoDragDrop(source, data, effects);
		}

		public static object GetPortableSource(this DragEventArgs args) => args.Source;

		public static Ty GetDataPortable<Ty>(this DragEventArgs args) where Ty : class
		{
			// Returns null when the event has no data, when nothing is stored under Ty's format,
			// or when the stored object is not a Ty.
			return args.Data?.GetData(typeof(Ty)) as Ty;
		}

		public static void SetEffectsPortable(this DragEventArgs args, DragDropEffects effects)
		{
			args.Effects = effects;
		}
	}
}
