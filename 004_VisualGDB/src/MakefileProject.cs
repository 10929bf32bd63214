/*
 * Models a makefile-based project node that keeps its name in the PROJECT_NAME variable of a
 * Makefile located from the current configuration's primary makefile. The constructor records the
 * simplified-mode flag before branching on it to pick the target project implementation. The name
 * getter reads that variable and falls back to a stored value, while the name setter writes it and
 * fails when no primary makefile is found. In simplified mode a nested browse object exposes
 * grouping and header-scan settings whose setters refresh the project only when a value actually
 * changes.
 */
using MeldeTia.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using VisualGDB.ExternalProjectSubsystems.Embedded.ESPIDF;

internal partial class MakefileProject : BaseActiveMakefileProject, IMakefileMainUIProject
{
    public MakefileBasedToolchain Target => (MakefileBasedToolchain)base.e;

    public bool IsSimplifiedMode => isSimplified;

    public MakefileProject(ya logWriter, MakefileBasedToolchain projectToolchain, bool simplified = false)
        : base(logWriter, projectToolchain, useComInterface: true, prioritizeCurrentMakefile: true)
    {
        e = logWriter;
        // Must be assigned before the IsSimplifiedMode check below, because that property reads
        // this field.
        isSimplified = simplified;
        c_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2(projectToolchain);
        simplifiedFlag = simplified;
        // Simplified mode uses tMainUI; otherwise du2 is created with CommandId.h.
        if (IsSimplifiedMode)
        {
            targetProject = new tMainUI(logWriter, projectToolchain, null);
        }
        else
        {
            targetProject = new du2(logWriter, projectToolchain,
                           null, new CommandId?(CommandId.h));
        }
    }

    public override bool IsSimplified => IsSimplifiedMode;

    public override string ProjectName
    {
        get
        {
            // Every failure, including a missing primary makefile, is swallowed here, so the
            // getter never throws and returns b_6 instead.
            try
            {
                PathResolver primaryEffectiveMakefileForCurrentConfiguration = Target.e?.l;
                if (primaryEffectiveMakefileForCurrentConfiguration == null)
                {
                    throw new Exception("Failed to locate the primary makefile for the current target");
                }

                // The path is the value d from t1.g2 on the primary makefile's c, with
                // "\\Makefile" appended; if d is C:\proj, the file read is C:\proj\Makefile.
                gy3 makefile = new gy3(t1.g2(primaryEffectiveMakefileForCurrentConfiguration.c).d + "\\Makefile", null);
                string val = makefile.s1("PROJECT_NAME", 0, -1);
                // A null or empty PROJECT_NAME also falls through to b_6.
                if (!string.IsNullOrEmpty(val))
                {
                    return val;
                }
            }
            catch
            {
            }

            return b_6;
        }
    }

    /// <summary>
    /// Unlike the getter, this throws when the primary makefile cannot be located, and it caches
    /// the new name in v1 only after the write succeeds.
    /// </summary>
    public override void ProjectName2(string a)
    {
        PathResolver primaryEffectiveMakefileForCurrentConfiguration = Target.e?.l;
        if (primaryEffectiveMakefileForCurrentConfiguration == null)
        {
            throw new Exception("Failed to locate the primary makefile for the current target");
        }

        DefaultSettings mkFile = t1.g2(t1.g2(primaryEffectiveMakefileForCurrentConfiguration.c).d + "\\Makefile");
        t1.a_8.o(mkFile, "PROJECT_NAME", null, gy3.i1.c, kf1.b).g = es.i(a);
        v1 = a;
    }

    /// <summary>
    /// The two file groups are always created, so only Target.g can be filtered out, leaving two or
    /// three children.
    /// </summary>
    protected override ProjectItem[] GetChildren() => (from v in new ProjectItem[]
    {
        Target.g,
        new MakefileFileGroup(Target, false),
        new MakefileFileGroup(Target, true)
    }
     where v != null
     select v).ToArray();

    protected override object CreateBrowseObject()
    {
        if (IsSimplifiedMode)
            return new ProjectBrowseObject(e, this);
        return base.CreateBrowseObject();
    }

    protected override void AddProperties(List<SourceFileItem> commands)
    {
        base.AddProperties(commands);
    }

    class ProjectBrowseObject : BrowseObject
    {
        public ProjectBrowseObject(ya projectDTE, BaseActiveMakefileProject project)
            : base(projectDTE, project)
        {
            j = projectDTE;
        }

        /// <summary>
        /// Evaluates to null when Target or its m is null.
        /// </summary>
        public string ConfigurationName => ((MakefileProject)esr).Target?.m?.c;

        public bool GroupSourcesByPaths
        {
            get
            {
                return _Project.y.GroupSourcesByPaths;
            }

            set
            {
                // Skipping unchanged values avoids calling b_4_2_2 when nothing changed.
                if (_Project.y.GroupSourcesByPaths == value)
                    return;
                _Project.y.GroupSourcesByPaths = value;
                _Project.b_4_2_2();
            }
        }

        public bool GroupSourcesByTypes
        {
            get
            {
                return _Project.y.GroupSourcesByTypes;
            }

            set
            {
                if (_Project.y.GroupSourcesByTypes == value)
                    return;
                _Project.y.GroupSourcesByTypes = value;
                _Project.b_4_2_2();
            }
        }

        public HeaderScanMode HeaderScanMode
        {
            get
            {
                return j.w.HeaderScanMode;
            }

            set
            {
                // On a real change, i1 runs before m1(false, null).
                if (j.w.HeaderScanMode == value)
                    return;
                j.w.HeaderScanMode = value;
                _Project.i1();
                _Project.m1(false, null);
            }
        }
    }
}
