using System;

namespace VisualGDB.Backend
{
    /// <summary>
    /// Immutable value holding a report file's type, full path and title, all set once by the
    /// constructor and never changed afterwards.
    /// </summary>
    public struct ProjectReportFileInfo
    {
        public readonly ProjectReportType Type;
        public readonly string FullPath;
        public readonly string Title;

        public ProjectReportFileInfo(ProjectReportType type, string fullPath, string title)
        {
            this.Type = type;
            this.FullPath = fullPath;
            this.Title = title;
        }
    }
}
