using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace Dravidor.GUI.Portable.Services
{
	/// <summary>
	/// The vector glyphs of enum values that the host registers (as path markup drawn in a box of
	/// a fixed design size). Glyphs are stroked, not filled, so they are scaled to the requested
	/// height rather than rasterized.
	/// </summary>
	public class PortableGlyphLibrary
	{
		class RegisteredEnum
		{
			public Func<object, string> LoadPathMarkup;
			public Size DesignSize;
			public PenLineJoin LineJoin;
			public readonly Dictionary<object, Geometry> Geometries = new Dictionary<object, Geometry>();
			public readonly Dictionary<KeyValuePair<object, int>, LoadedVectorGlyph> Scaled = new Dictionary<KeyValuePair<object, int>, LoadedVectorGlyph>();
		}

		readonly Dictionary<Type, RegisteredEnum> _Enums = new Dictionary<Type, RegisteredEnum>();

		/// <summary>
		/// A later registration of the same enum replaces the earlier one and drops the glyphs
		/// loaded through it.
		/// </summary>
		public void RegisterHardcodedEnum(Type enumType, Func<object, string> loadPathMarkup, Size designSize, PenLineJoin lineJoin = PenLineJoin.Round)
		{
			if (enumType == null)
				throw new ArgumentNullException(nameof(enumType));
			if (!(designSize.Width > 0 && designSize.Height > 0))
				throw new ArgumentOutOfRangeException(nameof(designSize));
			lock (_Enums)
				_Enums[enumType] = new RegisteredEnum { LoadPathMarkup = loadPathMarkup ?? throw new ArgumentNullException(nameof(loadPathMarkup)), DesignSize = designSize, LineJoin = lineJoin };
		}

		/// <summary>
		/// Returns the glyph of the value scaled to the requested height, or the default (empty)
		/// glyph for a null value, a value of an unregistered type, a value without a glyph or a
		/// height that is not positive. Each value is parsed once and each height scaled once.
		/// </summary>
		public LoadedVectorGlyph ResolveEnum(object value, VectorGlyphRequest request)
		{
			if (value == null || request.Height <= 0)
				return default(LoadedVectorGlyph);

			RegisteredEnum entry;
			var key = new KeyValuePair<object, int>(value, request.Height);
			lock (_Enums)
			{
				if (!_Enums.TryGetValue(value.GetType(), out entry))
					return default(LoadedVectorGlyph);
				if (entry.Scaled.TryGetValue(key, out var cached))
					return cached;
			}

			Geometry source;
			lock (_Enums)
				entry.Geometries.TryGetValue(value, out source);
			if (source == null)
			{
				var markup = entry.LoadPathMarkup(value);
				if (!string.IsNullOrEmpty(markup))
				{
					source = Geometry.Parse(markup);
					source.Freeze();
				}
			}

			var result = default(LoadedVectorGlyph);
			if (source != null)
			{
				// The design box, not the path's bounds, sets the scale, so glyphs of one set keep
				// their relative sizes and margins.
				double scale = request.Height / entry.DesignSize.Height;
				var scaled = source.Clone();
				scaled.Transform = new ScaleTransform(scale, scale);
				scaled.Freeze();
				result = new LoadedVectorGlyph
				{
					Geometry = scaled,
					EffectiveSize = new Size(entry.DesignSize.Width * scale, request.Height),
					LineJoin = entry.LineJoin,
				};
			}

			lock (_Enums)
			{
				if (source != null)
					entry.Geometries[value] = source;
				entry.Scaled[key] = result;
			}
			return result;
		}
	}
}
