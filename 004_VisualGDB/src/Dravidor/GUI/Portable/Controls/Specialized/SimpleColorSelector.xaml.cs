/*
 * Exposes SelectedColor and Colors as styled properties and mirrors them into a ModelImpl that the
 * view can bind to. Property changes are pushed into the model in OnPropertyChanged, and the
 * model's SelectedColor changes are pushed back into the property. The equality checks in the
 * ModelImpl setters end this round trip: writing back the value the model already holds raises no
 * further notification.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Controls.Primitives;
using Dravidor.GUI.Portable.Abstractions;

namespace Dravidor.GUI.Portable.Controls.Specialized
{
	/// <summary>
	/// Interaction logic for SimpleColorSelector.xaml
	/// </summary>
	public partial class SimpleColorSelector : UserControl
	{
		public ModelImpl Model { get; } = new ModelImpl();
		public SimpleColorSelector()
		{
			InitializeComponent();
			// Carries selections made through the model back to the control's property.
			Model.PropertyChanged += (s, e) =>
			{
				if (e.PropertyName == nameof(Model.SelectedColor))
					SelectedColor = Model.SelectedColor;
			};
		}


		public static readonly StyledProperty<Brush> SelectedColorProperty = PortablePropertyFactory<Brush>
					.Register<SimpleColorSelector>(nameof(SelectedColor), null, PortablePropertyFlags.IsTwoWay);

		public Brush SelectedColor
		{
			get => SelectedColorProperty.GetValue(this);
			set => SelectedColorProperty.SetValue(this, value);
		}

		public static readonly StyledProperty<IEnumerable<Brush>> ColorsProperty = PortablePropertyFactory<IEnumerable<Brush>>
					.Register<SimpleColorSelector>(nameof(Colors), null, PortablePropertyFlags.None);


		public IEnumerable<Brush> Colors
		{
			get => ColorsProperty.GetValue(this);
			set => ColorsProperty.SetValue(this, value);
		}

		protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
		{
			base.OnPropertyChanged(e);
			// Carries property changes, such as bindings or setters, into the model.
			if (SelectedColorProperty.MatchesProperty(e.Property))
				Model.SelectedColor = SelectedColor;
			else if (ColorsProperty.MatchesProperty(e.Property))
				Model.Colors = Colors;
		}

		public class ModelImpl : ObservableBase
		{
			Brush _selectedColor;
			IEnumerable<Brush> _colors;

			public Brush SelectedColor
			{
				get => _selectedColor;
				set
				{
					// Skipping unchanged values keeps the two-way sync between the control and the
					// model from looping.
					if (_selectedColor != value)
					{
						_selectedColor = value;
						OnPropertyChanged(nameof(SelectedColor));
					}
				}
			}
			public IEnumerable<Brush> Colors
			{
				get => _colors;
				set
				{
					if (_colors != value)
					{
						_colors = value;
						OnPropertyChanged(nameof(Colors));
					}
				}
			}
		}
	}
}
