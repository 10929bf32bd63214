/*
 * Shows an annotation content object inside a button and passes clicks on to it. Any exception
 * from the handler is reported through PortableGUIService instead of leaving the event handler.
 * The label also declares three styled brush properties for the normal, hover and pushed states,
 * plus a HighlightLink flag.
 */
using MeldeTia.Tools;
using Dravidor.GUI.Portable.Abstractions;
using Dravidor.GUI.Portable.Services;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Dravidor.GUI.Portable.AdvancedEditor.CodeAnnotations
{
	public partial class SimpleCodeAnnotationLabel : UserControl
	{
		public bool HighlightLink { get; set; } = true;

		private readonly ISimpleCodeAnnotationLabelContent _Content;

		public SimpleCodeAnnotationLabel(ISimpleCodeAnnotationLabelContent content)
		{
			InitializeComponent();
			// InitializeComponent must run first so that the XAML-defined button exists.
			button.Content = content;
			_Content = content;
		}

		/// <summary>
		/// Each brush property is registered with a null default and no flags.
		/// </summary>
		public static readonly StyledProperty<Brush> NormalColorProperty =
				PortablePropertyFactory<Brush>.Register<SimpleCodeAnnotationLabel>(nameof(NormalColor), null, PortablePropertyFlags.None);
		
		public static readonly StyledProperty<Brush> HoverColorProperty =
				PortablePropertyFactory<Brush>.Register<SimpleCodeAnnotationLabel>(nameof(HoverColor), null, PortablePropertyFlags.None);

		public static readonly StyledProperty<Brush> PushedColorProperty =
				PortablePropertyFactory<Brush>.Register<SimpleCodeAnnotationLabel>(nameof(PushedColor), null, PortablePropertyFlags.None);
		
		public Brush NormalColor
		{
			get { return NormalColorProperty.GetValue(this); }
			set { NormalColorProperty.SetValue(this, value); }
		}

		public Brush HoverColor
		{
			get { return HoverColorProperty.GetValue(this); }
			set { HoverColorProperty.SetValue(this, value); }
		}

		public Brush PushedColor
		{
			get { return PushedColorProperty.GetValue(this); }
			set { PushedColorProperty.SetValue(this, value); }
		}

		void Link_Clicked(object sender, System.Windows.RoutedEventArgs e)
		{
			try
			{
				// With no content, a click does nothing.
				_Content?.HandleClickOrThrow();
			}
			catch(Exception ex)
			{
				PortableGUIService.ReportException(this, ex);
			}
		}

		protected override Size MeasureOverride(Size constraint)
		{
			return base.MeasureOverride(constraint);
		}
	}
}
