/*
 * Maps project tree nodes to components: static libraries, files and folders get their own
 * component types, and any other node goes to the base factory.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Xml.Serialization;

internal class ComponentResolver : ComponentFactoryBase
{
    public override ProjectComponent CreateComponent(ProjectContext context, ProjectNode node)
    {
        // This cast runs before any node check, so a context that is not a ProjectHost throws
        // InvalidCastException for every node, folders included.
        ProjectHost host = (ProjectHost)((object)context);
        LibraryNode library = (object)node as LibraryNode;
        if (library != null)
        {
            // A library of any other type skips the file and folder checks and reaches the base
            // factory.
            if (library.d.type == "STATIC_LIBRARY")
            {
                return new StaticLibraryComponent(host, library, false);
            }
        }
        else
        {
            FileNode file = (object)node as FileNode;
            if (file != null)
            {
                return new FileComponent(host, file);
            }
            FolderNode folder = (object)node as FolderNode;
            if (folder != null)
            {
                return new FolderComponent(context, this, folder);
            }
        }
        return base.CreateComponent(context, node);
    }
}
