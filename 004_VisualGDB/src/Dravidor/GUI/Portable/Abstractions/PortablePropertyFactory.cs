using System.Windows;

namespace Dravidor.GUI.Portable.Abstractions
{
	public static class PortablePropertyFactory<T>
	{
		/// <summary>
		/// Registers a dependency property named <paramref name="name"/> on OwnerTy. Changes reach
		/// the owner through its OnPropertyChanged override.
		/// </summary>
		public static StyledProperty<T> Register<OwnerTy>(string name, T defaultValue = default(T), PortablePropertyFlags flags = PortablePropertyFlags.None)
		{
			var options = FrameworkPropertyMetadataOptions.None;
			if ((flags & PortablePropertyFlags.AffectsMeasure) != 0)
				options |= FrameworkPropertyMetadataOptions.AffectsMeasure;
			if ((flags & PortablePropertyFlags.AffectsRender) != 0)
				options |= FrameworkPropertyMetadataOptions.AffectsRender;
			if ((flags & PortablePropertyFlags.IsTwoWay) != 0)
				options |= FrameworkPropertyMetadataOptions.BindsTwoWayByDefault;

			return new StyledProperty<T>(DependencyProperty.Register(name, typeof(T), typeof(OwnerTy), new FrameworkPropertyMetadata(defaultValue, options)));
		}
	}
}
