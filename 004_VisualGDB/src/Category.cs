public abstract partial class Symbol
{
    public class Literal : Symbol
    {
        public abstract partial class Category
        {
            /// <summary>
            /// A literal category whose default kind is always Text, built from a name and text.
            /// </summary>
            public class TextCategory : Symbol.Literal.Category
            {
                public override Symbol.CategoryKind DefaultCategory
                {
                    get
                    {
                        // This is constant, so the stored name and text never change the reported
                        // kind.
                        return Symbol.CategoryKind.Text;
                    }
                }

                /// <summary>
                /// Both arguments are stored as given, with no null or empty check here.
                /// </summary>
                public TextCategory(string name, string text)
                {
                    this.Name = name;
                    this.Text = text;
                }
            }
        }
    }
}
