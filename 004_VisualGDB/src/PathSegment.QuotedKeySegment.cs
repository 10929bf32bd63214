public abstract partial class PathSegment
{
    public partial class QuotedKeySegment : PathSegment
    {
        public QuotedKeySegment(string key)
        {
            this.a = key;
        }

        /// <summary>
        /// Escapes backslashes first, so the backslashes added for quotes are not doubled. For
        /// example, a"b becomes ["a\"b"].
        /// </summary>
        public override string Path => "[\"" + this.a.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"]";
    }
}
