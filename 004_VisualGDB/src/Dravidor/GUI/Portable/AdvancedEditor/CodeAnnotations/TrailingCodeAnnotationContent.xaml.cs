/*
 * Annotation content whose click runs the model when the model implements IRunnable, and otherwise
 * does nothing.
 */
using MeldeTia.Tools;
using Dravidor.GUI.Portable.Services;
using System.Windows;
using System.Windows.Controls;

namespace Dravidor.GUI.Portable.AdvancedEditor.CodeAnnotations
{
	public partial class TrailingCodeAnnotationContent : UserControl, ISimpleCodeAnnotationLabelContent
	{
		public IStartBase Model { get; }

		public TrailingCodeAnnotationContent(IStartBase model)
		{
			this.Model = model;
			InitializeComponent();
		}

		public void HandleClickOrThrow()
		{
			(this.Model as IRunnable)?.Run();
		}

		protected override Size MeasureOverride(Size constraint)
		{
			return base.MeasureOverride(constraint);
		}
	}
}
