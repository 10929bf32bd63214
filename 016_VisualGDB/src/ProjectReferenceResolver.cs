/*
 * Reads reference names out of an OLE data object and resolves them to items in the solution.
 * Construction, reached only through Create, tries ProjectItemsFormat, then StorageItemsFormat,
 * then format 15, stopping at the first that yields names, and records in Origin which one
 * supplied them. When a solution is given and names were found, each name is resolved with
 * GetItemOfProjref, and names that give no hierarchy are dropped. The project file name is read
 * from the same data object whether or not any names were found.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell.Interop;

public class ProjectReferenceResolver
{
    /// <summary>
    /// Direct means the first format supplied the names, Fallback means the second or third did,
    /// and None means none of them did.
    /// </summary>
    public ReferenceSource Origin;
    public readonly string[] ReferenceNames;
    public readonly string ProjectFileName;
    /// <summary>
    /// Stays null when Solution is null or when no names were found.
    /// </summary>
    public ProjectReference[] References;
    public IEnumerable Candidates;

    private ProjectReferenceResolver(IDataObject DataObject, IVsSolution Solution)
    {
        List<string> Names = NativeMemory.ReadStringList(NativeMemory.ProjectItemsFormat, DataObject);
        Origin = ReferenceSource.Direct;
        if (Names.Count == 0)
        {
            Names = NativeMemory.ReadStringList(NativeMemory.StorageItemsFormat, DataObject);
            Origin = ReferenceSource.Fallback;
        }
        // Format 15 is tried only after both named formats came back empty.
        if (Names.Count == 0)
        {
            Names = NativeMemory.ReadStringList(15, DataObject);
            Origin = ReferenceSource.Fallback;
        }
        if (Names.Count == 0)
            Origin = ReferenceSource.None;

        ReferenceNames = Names.ToArray();
        ProjectFileName = NativeMemory.GetProjectFileName(DataObject);

        if (Solution != null)
        {
            if (Origin == ReferenceSource.Fallback || Origin == ReferenceSource.Direct)
                References = ReferenceNames.Select(Name => ResolveReference(Solution, Name)).Where(Reference => Reference.Hierarchy != null).ToArray();
        }
    }

    public static ProjectReferenceResolver Create(IDataObject DataObject, IVsSolution Solution)
    {
        return new ProjectReferenceResolver(DataObject, Solution);
    }

    static ProjectReference ResolveReference(IVsSolution Solution, string Name)
    {
        ProjectReference Result = default(ProjectReference);
        VSUPDATEPROJREFREASON[] Reason = new VSUPDATEPROJREFREASON[1];
        string UpdatedReference;
        // The return code, updated reference and reason are discarded. An entry whose Hierarchy
        // comes back null is filtered out by the constructor.
        Solution.GetItemOfProjref(Name, out Result.Hierarchy, out Result.ItemId, out UpdatedReference, Reason);
        return Result;
    }

    public enum ReferenceSource
    {
        None = 0,
        Legacy = 1,
        Direct = 2,
        Fallback = 3,
    }

    public struct ProjectReference
    {
        public IVsHierarchy Hierarchy;
        public uint ItemId;
    }
}
