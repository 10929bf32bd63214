/*
 * Change-notifying leaf entry with text, an image, a tag, a nullable target byte offset and its
 * outline snapshot.
 */
using System;
using System.ComponentModel;

namespace CppProjectEngine.Interfaces
{
	public interface ILeafItem : INotifyPropertyChanged
	{
		string Text { get; }
		Enum Image { get; }
		object Tag { get; }
		int? TargetByteOffset { get; }
		ISemanticOutline Snapshot { get; }
	}
}
