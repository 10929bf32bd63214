/*
 * Keeps one colour collection per registered enum type, with a settable colour record for each
 * named enum value, keyed by that value as an int. RegisterEnum creates the collection, stores it
 * by type and registers it with the ThemingEngine under the theme path joined to the caller's
 * path. When publishing is on, it also hands the collection to the engine, so the engine's enum
 * brush lookups can find it. An enum must be registered before GetColorsForEnum can read it. A
 * colour left at default(Color) counts as unset and yields null.
 */
using MeldeTia.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Media;

namespace Dravidor.GUI.Portable.Theming
{
	// Manages enum-based colors registered under a common theme path.
	public class EnumColorManager : IEnumColorRegistrar, IEnumColorManager, IEnumColorManager2
	{
        private ThemingEngine _ThemingEngine;
        private readonly string _ThemePath;
        private readonly bool _PublishToService;

        private Dictionary<System.Type, EnumColorCollection> _ColorsByType = new Dictionary<System.Type, EnumColorCollection>();

        public EnumColorManager(ThemingEngine themingEngine, string themePath, bool publishToGUIService)
        {
            _ThemingEngine = themingEngine;
            _ThemePath = themePath;
            _PublishToService = publishToGUIService;
        }

        /// <summary>
        /// Forwards to the engine's CommonColorGeneration; the manager keeps no count of its own.
        /// </summary>
        public int Generation => _ThemingEngine.CommonColorGeneration;

        // Returns the color assigned to an enum value, or null if it is not registered or not set
        public Color? GetTokenColor(object tokenValue)
        {
            if (tokenValue == null)
                return null;

            // Lookup uses the runtime type of the boxed value, so an int or an unregistered enum
            // finds nothing. Convert.ToInt32 throws OverflowException for enum values outside the
            // int range.
            if (_ColorsByType.TryGetValue(tokenValue.GetType(), out var coll))
                return coll.GetTokenColor(Convert.ToInt32(tokenValue));
            return null;
        }

        private void DoRegisterCollection(Type enumType, EnumColorCollection coll, string path)
        {
            _ColorsByType[enumType] = coll;
            // The path is joined with a backslash; for the engine's CommonColors and a path of
            // Tokens, the result is Common Colors\Tokens.
            _ThemingEngine.DoRegisterForThemableObject(_ThemePath + "\\" + path, coll);
            if(_PublishToService)
                _ThemingEngine.RegisterEnumColorCollection(enumType, coll);
        }

        [ProvidesChunk]
        public IEnumColorCollection<TEnum> GetColorsForEnum<TEnum>() where TEnum : Enum
        {
            if(_ColorsByType.TryGetValue(typeof(TEnum), out var untypedCollection))
            {
                // RegisterEnum stores only a TypedTokenColorCollection<TEnum> under typeof(TEnum),
                // so this cast succeeds for any enum it registered.
                if (untypedCollection is IEnumColorCollection<TEnum> typed)
                    return typed;
            }

            throw new Exception(typeof(TEnum) + " is not registered with the color manager");
        }

        /// <summary>
        /// Registers an enum as a pool of token colors and returns the collection that can be used to change them.
        /// </summary>
        [ProvidesChunk]
        public IEditableEnumColorCollection<TEnum> RegisterEnum<TEnum>(string path, ColorRegistrationFlags flags = ColorRegistrationFlags.SkipZeroEnumValue) where TEnum : Enum
        {
            if (_ColorsByType.TryGetValue(typeof(TEnum), out var existing))
            {
                // Getting the existing collection back requires ReturnExistingIfPresent; without
                // it, a second registration throws. Passed flags replace the default, so setting
                // only ReturnExistingIfPresent also turns SkipZeroEnumValue off for a new
                // collection.
                if ((flags & ColorRegistrationFlags.ReturnExistingIfPresent) != 0)
                    return (IEditableEnumColorCollection<TEnum>)existing;
                else
                    throw new Exception($"{typeof(TEnum)} is already registered");
            }

            var typed = new TypedTokenColorCollection<TEnum>((flags & ColorRegistrationFlags.SkipZeroEnumValue) != 0);
            DoRegisterCollection(typeof(TEnum), typed, path);
            return typed;
        }

        /// <summary>
        /// The interface form registers the enum and discards the returned collection.
        /// </summary>
        void IEnumColorRegistrar.RegisterEnum<TEnum>(string path, ColorRegistrationFlags flags)  => RegisterEnum<TEnum>(path, flags);

        
        /// <summary>
        /// This collection is both the themable object registered with the engine and the
        /// IIndexedColorCollection that the engine reads brushes from.
        /// </summary>
        private class EnumColorCollection : ColorCollectionBase, IIndexedColorCollection
        {
            private Type _EnumType;
            private Dictionary<int, TokenColorRecord> _Values = new Dictionary<int, TokenColorRecord>();

            public EnumColorCollection(Type enumType, bool skipZero)
            {
                _EnumType = enumType;
                // When two enum names share a value, the later field replaces the earlier record,
                // so the record carries the later name. With skipZero, a member whose value is 0
                // gets no record, so reads and writes for it are ignored.
                foreach (var fld in enumType.GetFields(BindingFlags.Public | BindingFlags.Static))
                {
                    var value = Convert.ToInt32(fld.GetValue(null));
                    if (skipZero && value == 0)
                        continue;
                    _Values[value] = new TokenColorRecord(fld);
                }
            }

            /// <summary>
            /// An unknown index and an unset colour both give null.
            /// </summary>
            public Brush GetBrushByIndex(int index) => _Values.GetOrDefault(index)?.Brush;

            protected void SetColorByIndex(int index, Color color)
            {
                if (_Values.GetOrDefault(index) is TokenColorRecord rec)
                    rec.Value = color;
            }

            /// <summary>
            /// Returns an array copy of the records, one per stored value.
            /// </summary>
            public override IEnumerable<INotifyChanged> EnumerateItems() => _Values.Values.ToArray();

            /// <summary>
            /// Returns a color value or null if the color has not been explicitly set
            /// </summary>
            internal Color? GetTokenColor(int value)
            {
                if(_Values.TryGetValue(value, out var record))
                {
                    var color = record.Value;
                    // default(Color) has every channel at zero, so a colour explicitly set to
                    // transparent black also reads as unset.
                    if (color == default(Color))
                        return null;
                    return color;
                }

                return null;
            }

            protected class TokenColorRecord : ISetting<Color>, ISettingBase, INotifyChanged
            {
                Color _Value;

                private Brush _CachedBrush;
                public TokenColorRecord(FieldInfo fld)
                {
                    Name = fld.Name;
                }

                public Color Value
                {

                    get { return _Value; }
                    set
                    {
                        // Returning early on an equal value keeps the cached brush.
                        if (_Value == value)
                            return;

                        _Value = value;
                        _CachedBrush = null;
                    }
                }

                public string Name { get; }

                public Brush Brush
                {
                    get
                    {
                        // While the colour is still default, no brush is made and null is
                        // returned. After a change, the next read builds a new SolidColorBrush.
                        if (_CachedBrush == null)
                        {
                            if (_Value != default(Color))
                                _CachedBrush = new SolidColorBrush(_Value);
                        }
                        return _CachedBrush;
                    }
                }
            }
        }
        
        private class TypedTokenColorCollection<TEnum> : EnumColorCollection, IEnumColorCollection<TEnum>, IEditableEnumColorCollection<TEnum> where TEnum:Enum
        {
            public TypedTokenColorCollection(bool skipZero) : base(typeof(TEnum), skipZero)
            {
            }

            /// <summary>
            /// The enum value is converted to its int value to index the records, the same key the
            /// constructor stored.
            /// </summary>
            public Brush GetBrush(TEnum value) => GetBrushByIndex(Convert.ToInt32(value));

            public void SetColor(TEnum value, Color color) => SetColorByIndex(Convert.ToInt32(value), color);
        }
    }
}
