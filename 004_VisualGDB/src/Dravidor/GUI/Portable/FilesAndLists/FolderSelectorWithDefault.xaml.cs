/*
 * A WPF folder picker that switches between a default mode and a custom path. Whether its button
 * shows is derived from IsReadOnly and CustomModeEnabled by a nested model. The control's
 * property-change override refreshes that model whenever either property changes. Clicking the
 * button turns on custom mode, and MapPath events from the inner folder selector are re-raised
 * with this control as sender. The other properties are styled properties registered through
 * PortablePropertyFactory with their defaults.
 */
using Dravidor.GUI.Portable.Abstractions;
using Dravidor.GUI.WPF.FilesAndLists;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Dravidor.GUI.Portable.FilesAndLists
{
    public partial class FolderSelectorWithDefault : UserControl
	{
		public ModelImpl Model { get; }

		public FolderSelectorWithDefault()
		{
			// Built before InitializeComponent so the model already exists if a property set while
			// loading reaches Model.UpdateButtonVisibility.
			Model = new ModelImpl(this);
			InitializeComponent();
		}

		public class ModelImpl : ObservableBase
		{
			private readonly FolderSelectorWithDefault _control;

			public ModelImpl(FolderSelectorWithDefault control)
			{
				_control = control;
			}

			/// <summary>
			/// Computed on each read rather than stored, so it only reaches bindings when
			/// UpdateButtonVisibility raises the notification.
			/// </summary>
			public bool ButtonVisible => !_control.IsReadOnly && !_control.CustomModeEnabled;

			public void UpdateButtonVisibility()
			{
				OnPropertyChanged(nameof(ButtonVisible));
			}
		}

		public event System.EventHandler<MapPathEventArgs> MapPath;

		public static readonly StyledProperty<bool> IsReadOnlyProperty = PortablePropertyFactory<bool>.Register<FolderSelectorWithDefault>(nameof(IsReadOnly), false);

		public bool IsReadOnly
		{
			get => IsReadOnlyProperty.GetValue(this);
			set => IsReadOnlyProperty.SetValue(this, value);
		}


		/// <summary>
		/// The button state depends on just these two properties, so other property changes do not
		/// raise a notification.
		/// </summary>
		protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
		{
			base.OnPropertyChanged(e);
			if (IsReadOnlyProperty.MatchesProperty(e.Property) || CustomModeEnabledProperty.MatchesProperty(e.Property))
				Model.UpdateButtonVisibility();
		}


		public static readonly StyledProperty<Brush> DefaultTextBoxBackgroundProperty = PortablePropertyFactory<Brush>.Register<FolderSelectorWithDefault>(nameof(DefaultTextBoxBackground), DefaultTextBoxBackgroundValue);

		public Brush DefaultTextBoxBackground
		{
			get => DefaultTextBoxBackgroundProperty.GetValue(this);
			set => DefaultTextBoxBackgroundProperty.SetValue(this, value);
		}

		/// <summary>
		/// Read once when the property is registered, and used as the default background.
		/// </summary>
		private static Brush DefaultTextBoxBackgroundValue => SystemColors.ControlBrush;

		/// <summary>
		/// Registered as two-way, like DefaultModeLabel and EffectiveText, and also read by
		/// ButtonVisible.
		/// </summary>
		public static readonly StyledProperty<bool> CustomModeEnabledProperty = PortablePropertyFactory<bool>.Register<FolderSelectorWithDefault>(nameof(CustomModeEnabled), false, PortablePropertyFlags.IsTwoWay);

		public bool CustomModeEnabled
		{
			get => CustomModeEnabledProperty.GetValue(this);
			set => CustomModeEnabledProperty.SetValue(this, value);
		}


		public static readonly StyledProperty<string> DefaultModeLabelProperty = PortablePropertyFactory<string>.Register<FolderSelectorWithDefault>(nameof(DefaultModeLabel), null, PortablePropertyFlags.IsTwoWay);

		public string DefaultModeLabel
		{
			get => DefaultModeLabelProperty.GetValue(this);
			set => DefaultModeLabelProperty.SetValue(this, value);
		}

		public static readonly StyledProperty<string> EffectiveTextProperty = PortablePropertyFactory<string>.Register<FolderSelectorWithDefault>(nameof(EffectiveText), null, PortablePropertyFlags.IsTwoWay);



		public string EffectiveText
		{
			get => EffectiveTextProperty.GetValue(this);
			set => EffectiveTextProperty.SetValue(this, value);
		}

		public static readonly StyledProperty<string> FSAccessorKeyProperty = PortablePropertyFactory<string>.Register<FolderSelectorWithDefault>(nameof(FSAccessorKey), ModelTransformerKeys.DefaultFSAccessor);

		public string FSAccessorKey
		{
			get => FSAccessorKeyProperty.GetValue(this);
			set => FSAccessorKeyProperty.SetValue(this, value);
		}

		public static readonly StyledProperty<bool> RequestRelativePathsProperty = PortablePropertyFactory<bool>.Register<FolderSelectorWithDefault>(nameof(RequestRelativePaths), false);

		public bool RequestRelativePaths
		{
			get => RequestRelativePathsProperty.GetValue(this);
			set => RequestRelativePathsProperty.SetValue(this, value);
		}

		public static readonly StyledProperty<AutoPathTransformationTypes> AllowedPathTransformationsProperty = PortablePropertyFactory<AutoPathTransformationTypes>.Register<FolderSelectorWithDefault>(nameof(AllowedPathTransformations), AutoPathTransformationTypes.SubstituteVariables);

		public AutoPathTransformationTypes AllowedPathTransformations
		{
			get => AllowedPathTransformationsProperty.GetValue(this);
			set => AllowedPathTransformationsProperty.SetValue(this, value);
		}


		public static readonly StyledProperty<string> PathTransformerKeyProperty = PortablePropertyFactory<string>.Register<FolderSelectorWithDefault>(nameof(PathTransformerKey), ModelTransformerKeys.DefaultPathTransformer);

		public string PathTransformerKey
		{
			get => PathTransformerKeyProperty.GetValue(this);
			set => PathTransformerKeyProperty.SetValue(this, value);
		}

		public static readonly StyledProperty<string> PersistentDirectoryManagerKeyProperty = PortablePropertyFactory<string>.Register<FolderSelectorWithDefault>(nameof(PersistentDirectoryManagerKey), ModelTransformerKeys.PersistentDirectoriesManager);

		public string PersistentDirectoryManagerKey
		{
			get => PersistentDirectoryManagerKeyProperty.GetValue(this);
			set => PersistentDirectoryManagerKeyProperty.SetValue(this, value);
		}

		/// <summary>
		/// Only turns on custom mode. OnPropertyChanged then refreshes ButtonVisible, which becomes
		/// false and hides the button.
		/// </summary>
		private void Button_Click(object sender, System.Windows.RoutedEventArgs e)
		{
			CustomModeEnabled = true;
		}

		/// <summary>
		/// Passes the same event args object on, so changes a handler makes to e are seen by the
		/// inner selector that raised the event.
		/// </summary>
		private void FolderSelector_MapPath(object sender, MapPathEventArgs e)
		{
			MapPath?.Invoke(this, e);
		}
	}
}
