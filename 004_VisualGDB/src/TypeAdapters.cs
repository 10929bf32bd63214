/// <summary>
/// Lets a holder of a derived type be used as a holder of its base type by wrapping it. Each read
/// of Value forwards to the wrapped holder, so changes in the source stay visible.
/// </summary>
public static class TypeAdapters
{
    public static IValueHolder<TBase> Upcast<TBase, TChild>(IValueHolder<TChild> child) where TChild : TBase
    {
        return new CovariantWrapper<TBase, TChild>(child);
    }

    class CovariantWrapper<TBase, TChild> : IValueHolder<TBase>
               where TChild : TBase
    {
        readonly IValueHolder<TChild> src;
        public CovariantWrapper(IValueHolder<TChild> src)
        {
            this.src = src;
        }

        public TBase Value
        {
            get { return src.Value; }
        }
    }
}
