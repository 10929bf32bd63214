/*
 * Resolves artifact names to source bundles, finds toolchains by id, and expands paths under
 * directories.
 */
using System;
using System.Collections.Generic;
using System.Threading;

public interface IToolchainProvider2
{
	SourceBundle[] ResolveArtifacts(string[] names);
	LookupResult FindToolchain(string id);
	event EventHandler<ProgressArgs> Changed;
	event Action<ThreadStart> ThreadStarted;
	string DisplayName { get; }
	string[] ExpandPaths(string baseDir, string subDir, IEnumerable<string> paths);
}
