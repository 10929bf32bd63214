using ZalmeZa.Tools;

/// <summary>
/// How the code database names entities for the code map: a node's key is the entity's global ID,
/// and for a named entity the name that location searches use.
/// </summary>
public static class EntityModel
{
    public struct EntityKey
    {
        public readonly string ID;
        public readonly bool HasName;
        public readonly string Name;

        public EntityKey(string id, bool hasName, string name)
        {
            ID = id;
            HasName = hasName;
            Name = name;
        }

        /// <summary>
        /// The name when there is one, else the ID.
        /// </summary>
        public string GetDisplayName()
        {
            return string.IsNullOrEmpty(Name) ? ID : Name;
        }
    }

    /// <summary>
    /// One node of a relation query: the entity and the kinds of edges asked for from it.
    /// </summary>
    public struct RelationQueryNode
    {
        public string ID;
        public bool HasName;
        public EdgeKind Kinds;
    }
}
