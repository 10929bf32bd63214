// Stand-in for the IDE's code schema of graph documents (namespace
// Microsoft.VisualStudio.Progression.CodeSchema): the node and link categories and the node
// properties that part 016's code map sets. The categories are the served GraphModel's code
// schema ones; the properties it does not define are registered in a schema of this stand-in.
using Microsoft.VisualStudio.GraphModel;
using Microsoft.VisualStudio.GraphModel.Schemas;

namespace Microsoft.VisualStudio.Progression.CodeSchema
{
    public static class NodeCategories
    {
        public static GraphCategory Method => CodeNodeCategories.Method;
        public static GraphCategory Field => CodeNodeCategories.Field;
        public static GraphCategory Class => CodeNodeCategories.Class;
    }

    public static class LinkCategories
    {
        public static GraphCategory Calls => CodeLinkCategories.Calls;
        public static GraphCategory Contains => GraphCommonSchema.Contains;
        public static GraphCategory InheritsFrom => CodeLinkCategories.InheritsFrom;
        public static GraphCategory Implements => CodeLinkCategories.Implements;
        public static GraphCategory FieldReference => CodeLinkCategories.References;
    }

    /// <summary>
    /// The schema of the node properties below, added to a graph with its other schemas.
    /// </summary>
    public static class DgmlCommonSchema
    {
        public static readonly GraphSchema Schema = new GraphSchema("CodeMapNodeProperties");
    }

    public static class DgmlProperties
    {
        public static GraphProperty Label => GraphCommonSchema.Label;
        public static readonly GraphProperty Description = DgmlCommonSchema.Schema.Properties.AddNewProperty("Description", typeof(string));
        public static readonly GraphProperty Language = DgmlCommonSchema.Schema.Properties.AddNewProperty("Language", typeof(string));
        public static readonly GraphProperty QueryPath = DgmlCommonSchema.Schema.Properties.AddNewProperty("QueryPath", typeof(string));
    }

    public static class GraphObjectExtensions
    {
        public static readonly GraphProperty IsCursorLocation = DgmlCommonSchema.Schema.Properties.AddNewProperty("IsCursorLocation", typeof(bool));
    }
}
