/*
 * Finds a sysroot folder for the project's selected toolchain and uses it to convert paths between
 * absolute form, sysroot-relative form prefixed with "=" and project-relative form. ResolveSysroot
 * computes the folder once and caches it in _sysrootFolder, with _computedSysrootFolder marking
 * the cache as filled. TryRelativizePath and TryResolvePath both read it through
 * ResolveSysroot(false). Reset clears the cache so the next call searches again. When
 * _needsToMakeRelative is false, no sysroot is returned and only project-relative conversion
 * applies.
 */
using System;
using System.IO;
using System.Linq;
using VisualGDB.Backend.NewToolchainEngine;
using BSPEngine;

internal class SysrootResolver {
    readonly string _projectFolder;
    bool _computedSysrootFolder;
    string _sysrootFolder;
    bool _needsToMakeRelative;
    IToolchainSettings _userProject;

    public SysrootResolver(string projectFolder, bool needsToMakeRelative, IToolchainSettings userProject) {
        _projectFolder = projectFolder;
        _needsToMakeRelative = needsToMakeRelative;
        _userProject = userProject;
    }

    public string ResolveSysroot(bool throwOnErrors) {
        if (!_needsToMakeRelative)
            return null;

        // A cached null result is recomputed only when the caller asks for exceptions, so that
        // retry can surface the error that produced the null.
        if (_computedSysrootFolder) {
            if (_sysrootFolder != null || !throwOnErrors)
                return _sysrootFolder;
        }

        _computedSysrootFolder = true;
        try {
            _sysrootFolder = null;

            // The first "--sysroot=" flag whose folder exists wins; "--sysroot=C:\sys" yields
            // "C:\sys". A failure on one flag is ignored and the loop moves to the next.
            string[] flags = _userProject.AllCompilerAndLinkerFlagsRelatedToSysroot?.ToArray();
            if (flags == null)
                flags = new string[0];
            foreach (string f in flags) {
                try {
                    if (f != null && f.StartsWith("--sysroot=")) {
                        string folder = f.Substring("--sysroot=".Length);
                        if (Directory.Exists(folder)) {
                            _sysrootFolder = folder;
                            break;
                        }
                    }
                } catch { }
            }


            ToolchainInfo ts = _userProject.SelectedToolchain;
            if (_sysrootFolder == null) {
                // The toolchain binding's relative sysroot is tried first. toolchain.xml in the
                // toolchain directory is read only when the binding does not supply one.
                if (ts != null && 
                    ts.ToolchainBinding != null && 
                    ts.ToolchainBinding.Toolchain != null && ts.ToolchainBinding.Toolchain.RelativeSysrootPath != null) {
                    string folder = Path.Combine(ts.ToolchainDirectory, ts.ToolchainBinding.Toolchain.RelativeSysrootPath);
                    if (Directory.Exists(folder))
                        _sysrootFolder = folder;
                } else if (ts != null && ts.ToolchainDirectory != null) { 
                    string toolchainFile = Path.Combine(ts.ToolchainDirectory, "toolchain.xml");
                    try {
                        if (File.Exists(toolchainFile)) {
                            string relativeSysrootPath = XmlTools.LoadObject<Toolchain>(toolchainFile, new Type[0]).RelativeSysrootPath;
                            if (!String.IsNullOrEmpty(relativeSysrootPath) && Directory.Exists(Path.Combine(ts.ToolchainDirectory, relativeSysrootPath)))
                                _sysrootFolder = Path.Combine(ts.ToolchainDirectory, relativeSysrootPath);
                        }
                    } catch { }
                }
            }
            // The last fallback is the directory that holds the GCC executable.
            if (_sysrootFolder == null)
                _sysrootFolder = Path.GetDirectoryName(ts.GetToolPath(KnownToolchainTool.GCC));
        
        } catch {
            // When the error is swallowed, the cache flag is already set, so whatever
            // _sysrootFolder held is kept and returned.
            if (throwOnErrors)
                throw;
        }
        return _sysrootFolder;
    }

    public bool TryRelativizePath(ref string filePath, bool throwOnErrors) {
        string sysrootFolder = ResolveSysroot(false);
        if (sysrootFolder != null) {
            try {
                string fp = Path.GetFullPath(filePath);
                string sf = Path.GetFullPath(sysrootFolder);

                if (fp.StartsWith(sf + '\\', StringComparison.InvariantCultureIgnoreCase)) {
                    filePath = '=' + fp.Substring(sf.Length).Replace('\\', '/');
                    return true;
                }

            } catch { }
        }

        // The project-relative fallback runs only when throwOnErrors is true. A rooted result,
        // such as a path on another drive, is rejected. An empty result means the project folder
        // itself and becomes ".".
        if (throwOnErrors) {
            try {
                string relative = NativePath.GetRelativePath2(_projectFolder, filePath, false);
                if (relative != null && !Path.IsPathRooted(relative)) {
                    filePath = relative.Replace('\\', '/');
                    if (filePath == "") 
                        filePath = ".";

                    return true;
                }

            } catch { }
        }

        return false;
    }

    public bool TryResolvePath(ref string filePath) {
        string sysrootFolder = ResolveSysroot(false);
        // "=/usr/include" becomes the sysroot joined with "usr/include".
        if (sysrootFolder != null && filePath != null && filePath.StartsWith("=/")) {
            try {
                filePath = Path.Combine(sysrootFolder, filePath.Substring(2));
                return true;
            } catch { return false; }
        } else {
            try {
                // Rooted paths are left unchanged and return false.
                if (!Path.IsPathRooted(filePath)) {
                    filePath = Path.GetFullPath(Path.Combine(_projectFolder, filePath));
                    return true;
                }
            } catch { }

            return false;
        }
    }

    public void Reset() {
        _sysrootFolder = null;
        _computedSysrootFolder = false;
    }
}
