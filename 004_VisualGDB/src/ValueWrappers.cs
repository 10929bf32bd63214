/// <summary>
/// Wraps any value as a color-mappable item whose equality and hash follow the wrapped value, so
/// two wrappers of equal values compare equal.
/// </summary>
public static class ValueWrappers
{
    public static IColorMappable Wrap<Ty>(Ty value)
    {
        return new ValueWrapper<Ty>(value);
    }

    private class ValueWrapper<Ty> : IColorMappable
    {
        private Ty _value;
        /// <summary>
        /// Backing store for PresenterCache. It takes no part in equality, so wrappers with
        /// different caches still compare equal.
        /// </summary>
        private object _presenterCache;

        public ValueWrapper(Ty value)
        {
            _value = value;
        }

        public ItemFlags Flags => ItemFlags.None;

        public object RawValueForColorMapping => _value;

        public object PresenterCache
        {
            get { return _presenterCache; }
            set { _presenterCache = value; }
        }

        public override bool Equals(object obj)
        {
            // Wrappers with a different type argument never compare equal, even around equal
            // values.
            var other = obj as ValueWrapper<Ty>;
            // Null wrapped values are compared through the default comparer.
            return other != null && System.Collections.Generic.EqualityComparer<Ty>.Default.Equals(other._value, _value);
        }

        public override int GetHashCode()
        {
            return System.Collections.Generic.EqualityComparer<Ty>.Default.GetHashCode(_value);
        }
    }
}
