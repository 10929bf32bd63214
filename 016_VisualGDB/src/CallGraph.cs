using System.Collections.Generic;
using ZalmeZa.Tools;

/// <summary>
/// The entities around one source location as the code database gives them for the code map
/// (ProjectCodeSense.BuildCallGraph): the entities by their key in this graph, and with
/// CallGraphOptions.IncludeNesting the scopes with their members.
/// </summary>
public class CallGraph
{
    public class Entity
    {
        /// <summary>
        /// The entity's ID across the whole code database (the code map node's ID).
        /// </summary>
        public string GlobalID;
        public string Name;
        public string DemangledName;

        public string GetDemangledName() => DemangledName ?? Name ?? GlobalID;

        /// <summary>
        /// The code map's key of the entity: its global ID, with the name when it has one.
        /// </summary>
        public CppSession.SourceDescriptor ToKey() => new CppSession.SourceDescriptor(GlobalID, !string.IsNullOrEmpty(Name), Name);
    }

    public class NestingTable
    {
        public class Scope
        {
            public struct Member
            {
                public uint EntityKey;
                public GeneralizedSymbolType Kind;
            }

            /// <summary>
            /// The key of the entity that the scope is (a type, a namespace).
            /// </summary>
            public uint EntityKey;
            public GeneralizedSymbolType Kind;
            public Member[] Members;
        }

        public readonly Dictionary<uint, Scope> Scopes = new Dictionary<uint, Scope>();
    }

    /// <summary>
    /// Null when the graph was built without CallGraphOptions.IncludeEntities.
    /// </summary>
    public Dictionary<uint, Entity> Entities;

    /// <summary>
    /// Null when the graph was built without CallGraphOptions.IncludeNesting.
    /// </summary>
    public NestingTable Nesting;
}
