/*
 * Applies shared resource dictionaries and default styles to controls, sets a default window icon,
 * and maps enum types to brushes. Three registries feed enum lookups: on-demand brush factories,
 * brush sets published by CreateColoredBlockBrushes, and simple colour collections handed over by
 * an EnumColorManager such as CommonColors. TryLookupBrushesForEnum combines them: on-demand
 * brushes win over published paired brushes, and the simple collection is returned alongside.
 * Registered factories supply new chunk instances when the base engine needs one.
 */
using MeldeTia.Tools;
using Dravidor.GUI.Portable.Controls.Specialized;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Dravidor.GUI.Portable.Theming
{
	/// <summary>
	/// ThemingEngine provides common methods for obtaining theme chunks across different frameworks.
	/// </summary>
	public class ThemingEngine : ThemingOrFontEngine
    {
        private string _DefaultWindowIconURL;
        private List<string> _StickyResourceDictionaries = new List<string>();
        
        public readonly EnumColorManager CommonColors;
        public ThemingEngine(string defaultWindowIconURL)
        {
            _DefaultWindowIconURL = defaultWindowIconURL;
            // Publishing is on here, so enums registered through CommonColors become visible to
            // this engine's enum brush lookups.
            CommonColors = new EnumColorManager(this, "Common Colors", true);
        }

    
        public void SetDefaultWindowIcon(Window window)
        {
            // An icon that is already set is kept. Any exception while building the URI or image
            // is swallowed, and the icon stays unset.
            if (window.Icon == null && _DefaultWindowIconURL != null)
                try { window.Icon = new BitmapImage(new Uri(_DefaultWindowIconURL)); } catch (Exception) { }
        }

        public void AddStickyResourceDictionary(Assembly assembly, string relativePath) =>
            _StickyResourceDictionaries.Add("pack://application:,,,/" + assembly.GetName().Name + ";component/" + relativePath);

        public void ThemeControl(FrameworkElement control)
        {
            // Only controls with no style are touched, and only once some dictionary has been
            // added. The dictionaries are merged before the style lookups below so those lookups
            // can find styles defined in them.
            if (_StickyResourceDictionaries.Count > 0 && (control.Style == null))
            {
                foreach (var url in _StickyResourceDictionaries)
                {
                    // Each call creates and loads a new ResourceDictionary from the URI for this
                    // control.
                    ResourceDictionary vsdictionary = new ResourceDictionary() { Source = new System.Uri(url) };
                    control.Resources.MergedDictionaries.Add(vsdictionary);
                }

                if (control is Window)
                    control.Style = control.FindResource(typeof(Window)) as Style;
                else if (control is IThemableRootControl roo)
                    roo.ApplyDefaultStyle();
                else if (control.TryFindResource(control.GetType()) == null)
                    if (control is UserControl uc)
                    {
                        if (uc.TryFindResource(typeof(UserControl)) is Style existing)
                            uc.Style = existing;
                    }
            }
        }

        /// <summary>
        /// Caches the factory result until Reset. A null result is not cached, so the factory runs
        /// again on the next request.
        /// </summary>
        class OnDemandColoredTextBlockBrushes
        {
            private readonly Func<ColoredTextBlockBrushes> _Factory;
            private ColoredTextBlockBrushes _CachedValue;

            public OnDemandColoredTextBlockBrushes(Func<ColoredTextBlockBrushes> factory) => _Factory = factory;
            public ColoredTextBlockBrushes ProvideBrushes()
            {
                if (_CachedValue == null)
                    _CachedValue = _Factory();
                return _CachedValue;
            }

            public void Reset() => _CachedValue = null;
        }

        private Dictionary<Type, IIndexedColorCollection> _EnumColorCollections = new Dictionary<Type, IIndexedColorCollection>();
        private Dictionary<Type, ColoredTextBlockBrushes> _ColoredTextBrushesWrappers = new Dictionary<Type, ColoredTextBlockBrushes>();
        private Dictionary<Type, OnDemandColoredTextBlockBrushes> _OnDemandTextBrushesWrappers = new Dictionary<Type, OnDemandColoredTextBlockBrushes>();
        private ColoredTextBlockStyles _SimpleTextStyles;

        [ProvidesChunk]
        public TypedColoredTextBlockBrushes<TEnum> CreateColoredBlockBrushes<TEnum>(string path, bool publishGlobally) where TEnum : struct, Enum
        {
            var wrapper = new ColoredTextBrushesWrapper<TEnum>();
            // Registering under the path lets the theme fill the brushes. With publishGlobally,
            // the brushes also become findable by enum type, replacing any set published earlier
            // for that enum.
            DoRegisterForThemableObject(path, wrapper);
            if (publishGlobally)
                _ColoredTextBrushesWrappers[typeof(TEnum)] = wrapper.Brushes;
            return wrapper.Brushes;
        }

        public void RegisterDynamicColoredBlockBrushProvider<TEnum>(Func<TypedColoredTextBlockBrushes<TEnum>> factory) where TEnum : struct, Enum
        {
            // The lambda adapts the typed factory to the untyped cache. The factory runs only on
            // the first lookup, and a later registration for the same enum replaces this one.
            _OnDemandTextBrushesWrappers[typeof(TEnum)] = new OnDemandColoredTextBlockBrushes(() => factory());
        }

        /// <summary>
        /// Drops every cached on-demand brush set so the next lookup calls its factory again;
        /// published and simple collections are left as they are.
        /// </summary>
        public void ResetComputedItemCache()
        {
            foreach (var p in _OnDemandTextBrushesWrappers.Values)
                p.Reset();
        }

        public static Color? ParseColorValue(string value) => TreeValueFormatter.ParseColorValue(value);

        [SuppressMessage("Design", "CA1062:Validate arguments of public methods", Justification = "<Pending>")]
        protected override ChunkState WrapReflectableChunk<TChunk>(TChunk chunk)
        {
            if (chunk == null)
                throw new ArgumentNullException(nameof(chunk));
            return new ReflectedThemeChunkWrapper(chunk, null, default(ChunkState.ChunkOptions), null);
        }
        
        internal void RegisterEnumColorCollection(Type enumType, IIndexedColorCollection coll)
        {
            // A null collection throws; a later collection for the same enum replaces the earlier
            // one.
            _EnumColorCollections[enumType] = coll ?? throw new ArgumentNullException(nameof(coll));
        }

        public Brush TryLocateSingleBrush(Enum value)
        {
            // Reads only the simple collection and ignores paired brushes. Gives null when the
            // enum has no simple collection or the value has no brush.
            return TryLookupBrushesForEnum(value.GetType()).SimpleBrushes?.GetBrushByIndex(Convert.ToInt32(value));
        }

        internal struct EnumBrushLookupResult
        {
            public ColoredTextBlockBrushes Brushes;
            public IIndexedColorCollection SimpleBrushes;
            public bool IsValid => Brushes != null || SimpleBrushes != null;

            public EnumBrushLookupResult(ColoredTextBlockBrushes brushes, IIndexedColorCollection simpleBrushes)
            {
                Brushes = brushes;
                SimpleBrushes = simpleBrushes;
            }
        }

        internal EnumBrushLookupResult TryLookupBrushesForEnum(Type enumType)
        {
            if (enumType == null)
                return new EnumBrushLookupResult(null, null);

            // An on-demand factory for the type takes precedence over brushes published for it.
            // Either may be absent, leaving Brushes null.
            var brushes = _OnDemandTextBrushesWrappers.GetOrDefault(enumType)?.ProvideBrushes()
                ?? _ColoredTextBrushesWrappers.GetOrDefault(enumType);
            var simpleBrushes = _EnumColorCollections.GetOrDefault(enumType);
            return new EnumBrushLookupResult(brushes, simpleBrushes);
        }

        /// <summary>
        /// Lets paired foreground and background brushes be read as one brush per enum value; the
        /// side is chosen once, at construction.
        /// </summary>
        private class BrushPairToSingleBrushAdapter<TEnum> : IEnumColorCollection<TEnum> where TEnum : Enum
        {
            private ColoredTextBlockBrushes _Brushes;
            private bool _MapBackground;
            public BrushPairToSingleBrushAdapter(ColoredTextBlockBrushes brushes, bool mapBackground)
            {
                _Brushes = brushes;
                _MapBackground = mapBackground;
            }

            public Brush GetBrush(TEnum value)
            {
                var value2 = Convert.ToInt32(value);
                var pair = _Brushes.BrushesByType.TryGet(value2);
                return _MapBackground ? pair.Background : pair.Foreground;
            }
        }

        [Flags]
        public enum EnumColorsFlags
        {
            None = 0,
            ThrowIfMissing = 1,
            MapBackground = 2,
        }

        /// <summary>
        /// Gets the simple or paired (foreground/background) colors that were published by the editor
        /// </summary>
        [ProvidesChunk]
        public IEnumColorCollection<TEnum> GetColorsForEnum<TEnum>(EnumColorsFlags flags) where TEnum : Enum
        {
            var brushes = TryLookupBrushesForEnum(typeof(TEnum));
            // A simple collection for this exact enum wins. Otherwise paired brushes are adapted,
            // using the background only when MapBackground is set. Otherwise the method returns
            // null, or throws when ThrowIfMissing is set.
            if (brushes.SimpleBrushes is IEnumColorCollection<TEnum> simple)
                return simple;

            if (brushes.Brushes != null)
                return new BrushPairToSingleBrushAdapter<TEnum>(brushes.Brushes, (flags & EnumColorsFlags.MapBackground) != 0);

            if ((flags & EnumColorsFlags.ThrowIfMissing) != 0)
                throw new Exception("Failed to query colors for " + typeof(TEnum).Name);
            else
                return null;
        }

        /// <summary>
        /// Returns only the paired brushes, or null when none are registered or provided on demand.
        /// </summary>
        public ColoredTextBlockBrushes LocatePairedBrushesForEnum<Ty>() => TryLookupBrushesForEnum(typeof(Ty)).Brushes;

        internal ColoredTextBlockStyles TryLookupStylesForEnum(Type styleEnumType)
        {
            // Only TextStyleKind has styles: four, in the order plain, bold, underlined, and bold
            // with underline. They are built on first use and cached; any other type gives null.
            if (styleEnumType == typeof(TextStyleKind))
                return _SimpleTextStyles ?? (_SimpleTextStyles = new ColoredTextBlockStyles(styleEnumType,
                    default(ColoredTextBlockStyles.Style),
                    new ColoredTextBlockStyles.Style { FontWeight = FontWeights.Bold },
                    new ColoredTextBlockStyles.Style { IsUnderlined = true },
                    new ColoredTextBlockStyles.Style { FontWeight = FontWeights.Bold, IsUnderlined = true }
                    ));

            return null;
        }

        private Dictionary<Type, Func<object>> _ChunkFactories = new Dictionary<Type, Func<object>>();
        public void RegisterDefaultChunkFactory<TChunk>(Func<TChunk> factory)
        {
            // Boxes the typed factory into a Func<object>; a later registration for the same type
            // replaces it.
            _ChunkFactories[typeof(TChunk)] = () => factory();
        }

        protected override TChunk CreateNewChunk<TChunk>()
            => _ChunkFactories.GetOrDefault(typeof(TChunk))?.Invoke() as TChunk ?? new TChunk();
        
        [ProvidesChunk]
        public IWritableValueSource<TChunk> RegisterReflectableChunk<TChunk>(string pathFromRoot, TChunk explicitChunk) where TChunk : class, new()
            => DoProvideReflectableChunk(pathFromRoot, explicitChunk);
    }
}
