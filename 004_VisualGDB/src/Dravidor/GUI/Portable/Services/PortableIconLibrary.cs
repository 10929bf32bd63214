using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Media.Imaging;
using Dravidor.GUI.Portable.Abstractions;
using Dravidor.GUI.Portable.Controls.RuleBased;

namespace Dravidor.GUI.Portable.Services
{
	/// <summary>
	/// The icons of enum values that the host registers (as encoded image bytes per value). A
	/// RuleBasedImage without explicit rules looks its Value up here.
	/// </summary>
	public class PortableIconLibrary : IPresentationRuleCollection
	{
		class RegisteredEnum
		{
			public Func<object, byte[]> LoadImageBytes;
			public int Size;
			public readonly Dictionary<object, PresentationRule> Rules = new Dictionary<object, PresentationRule>();
		}

		readonly Dictionary<Type, RegisteredEnum> _Enums = new Dictionary<Type, RegisteredEnum>();

		public void RegisterHardcodedEnum<TEnum>(Func<TEnum, byte[]> loadImageBytes, int size) where TEnum : Enum
			=> RegisterHardcodedEnum(typeof(TEnum), value => loadImageBytes((TEnum)value), size);

		/// <summary>
		/// A later registration of the same enum replaces the earlier one and drops the icons
		/// loaded through it.
		/// </summary>
		public void RegisterHardcodedEnum(Type enumType, Func<object, byte[]> loadImageBytes, int size)
		{
			if (enumType == null)
				throw new ArgumentNullException(nameof(enumType));
			lock (_Enums)
				_Enums[enumType] = new RegisteredEnum { LoadImageBytes = loadImageBytes ?? throw new ArgumentNullException(nameof(loadImageBytes)), Size = size };
		}

		/// <summary>
		/// Returns null for a null key, a key of an unregistered type, or a value without an
		/// image. Each value's image is decoded once and then reused.
		/// </summary>
		public PresentationRule LookupRule(object key)
		{
			if (key == null)
				return null;

			RegisteredEnum entry;
			lock (_Enums)
			{
				if (!_Enums.TryGetValue(key.GetType(), out entry))
					return null;
				if (entry.Rules.TryGetValue(key, out var cached))
					return cached;
			}

			PresentationRule rule = null;
			var bytes = entry.LoadImageBytes(key);
			if (bytes != null && bytes.Length > 0)
			{
				var image = new BitmapImage();
				image.BeginInit();
				image.CacheOption = BitmapCacheOption.OnLoad;
				image.StreamSource = new MemoryStream(bytes);
				image.EndInit();
				image.Freeze();
				rule = new PresentationRule { Value = key.ToString(), Text = key.ToString(), Image = image, ForcedImageSize = entry.Size };
			}

			lock (_Enums)
				entry.Rules[key] = rule;
			return rule;
		}

		/// <summary>
		/// An invalid (empty) image source when the key has no icon.
		/// </summary>
		public PortableImageSource ResolveIcon(object key)
		{
			var rule = LookupRule(key);
			if (rule?.Image == null)
				return default(PortableImageSource);
			return new PortableImageSource(rule.Image, rule.ForcedImageSize);
		}
	}
}
