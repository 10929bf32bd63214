/*
 * Groups several annotation records that share one source location into a single annotation. The
 * reported height is the largest initial height among the records, and the location is taken from
 * the first record. CreateContent builds a horizontal row of each record's control, with spacers
 * between them. DisposeContent later disposes those children.
 */
using Dravidor;
using MeldeTia.Tools.Threading;
using ZalmeZa;
using GalleRio;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using VisualGDB.Backend.Annotations.Public;
using VisualGDB.WPF;
using VisualGDBExtensibility;

class CodeAnnotationPanel : LineGroup, ICodeAnnotation
{
	readonly CodeAnnotationRecord[] Annotations;
	readonly SourceCoordinates m_Location;
	readonly double m_InitialHeight;
	public SourceCoordinates Location
	{
		get { return m_Location; }
	}
	public double Height
	{
		get { return m_InitialHeight;}
	}
	/// <summary>
	/// The records are copied into an array once, so later enumeration doesn't re-run the caller's
	/// sequence. The height starts at the field default of 0 and grows to the largest record
	/// height: records of 20 and 35 give 35. An empty sequence makes First() throw.
	/// </summary>
	public CodeAnnotationPanel(IEnumerable<CodeAnnotationRecord> annotations)
	{
		Annotations = annotations.ToArray();

		foreach(var a in Annotations)
			m_InitialHeight = Math.Max(Height, a.Annotation.InitialHeight);

		m_Location = Annotations.First().Location;
	}
	public System.Windows.FrameworkElement CreateContent()
	{
		var panel = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
		bool first = true;
		// A spacer goes before every control except the first, so three records produce control,
		// spacer, control, spacer, control.
		foreach(var a in Annotations)
		{
			if(!first)
				panel.Children.Add(new CodeAnnotationSpacer());
			panel.Children.Add(a.Annotation.CreateInstance());
			first = false;
		}
		return panel;
	}
	/// <summary>
	/// Only children that implement IDisposable are disposed, spacers included if they do. An
	/// instance that is not a Panel is ignored.
	/// </summary>
	public void DisposeContent(System.Windows.UIElement instance)
	{
		var panel = instance as System.Windows.Controls.Panel;
		if(panel != null)
			foreach(var disposable in panel.Children.OfType<IDisposable>())
				disposable.Dispose();
	}
}
