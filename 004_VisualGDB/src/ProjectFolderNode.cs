/*
 * Represents one CMake target of a Pico SDK project as a tree item.
 */
using System.Windows;
using System.Windows.Controls;
using VisualGDB;
using VisualGDB.CMakeClient;
using ZalmeZa;

/// <summary>
/// Target item for Pico SDK CMake projects.
/// </summary>
class ProjectFolderNode : CMakeTargetItem
{
    public ProjectFolderNode(PicoSDKProjectSubsystem pte, ProjectModel2.ProjectTarget hi) : base(pte, hi, false) { }

    protected override void FilterSourceFiles(ref SourceNodeBase<CMakeProject, CMakeImageIndex, ProjectModel2.ProjectTarget>.FileNode[] a)
    {
        // Only delegates, so the array keeps whatever the base filter leaves in it.
        base.FilterSourceFiles(ref a);
    }
}
