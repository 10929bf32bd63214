// Stand-in for the IDE's common project system (namespace Microsoft.VisualStudio.ProjectSystem):
// the project model and lock service that the IDE hands to the core's up-to-date check provider
// (part 001) and debug launch provider (part 016). Only the members the core calls.
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Threading;
using System.Threading.Tasks;

namespace Microsoft.VisualStudio.ProjectSystem
{
	/// <summary>
	/// The project capabilities expression that a MEF part applies to.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = false)]
	[MetadataAttribute]
	public sealed class AppliesToAttribute : Attribute
	{
		public AppliesToAttribute(string appliesTo)
		{
			AppliesTo = appliesTo;
		}

		public string AppliesTo { get; }
	}

	public interface UnconfiguredProject
	{
		string FullPath { get; }
	}

	public interface ProjectConfiguration
	{
		string Name { get; }
		IReadOnlyDictionary<string, string> Dimensions { get; }
	}

	public interface ConfiguredProject
	{
		UnconfiguredProject UnconfiguredProject { get; }
		ProjectConfiguration ProjectConfiguration { get; }
	}

	public interface IProjectLockService
	{
		Task<ProjectLockReleaser> ReadLockAsync(CancellationToken cancellationToken = default(CancellationToken));
	}

	/// <summary>
	/// A held read lock: gives the MSBuild project of a configured project while it is held.
	/// </summary>
	public struct ProjectLockReleaser : IDisposable
	{
		readonly Func<ConfiguredProject, CancellationToken, Task<Microsoft.Build.Evaluation.Project>> _getProject;
		readonly Action _release;

		public ProjectLockReleaser(Func<ConfiguredProject, CancellationToken, Task<Microsoft.Build.Evaluation.Project>> getProject, Action release)
		{
			_getProject = getProject;
			_release = release;
		}

		public Task<Microsoft.Build.Evaluation.Project> GetProjectAsync(ConfiguredProject configuredProject, CancellationToken cancellationToken = default(CancellationToken))
		{
			if (_getProject == null)
				throw new InvalidOperationException("The lock is not held.");
			return _getProject(configuredProject, cancellationToken);
		}

		public void Dispose()
		{
			_release?.Invoke();
		}
	}
}

namespace Microsoft.VisualStudio.ProjectSystem.Build
{
	public enum BuildAction
	{
		Build = 1,
		Rebuild = 2,
	}

	public interface IBuildUpToDateCheckProvider
	{
		Task<bool> IsUpToDateAsync(BuildAction buildAction, System.IO.TextWriter logger, CancellationToken cancellationToken = default(CancellationToken));
		Task<bool> IsUpToDateCheckEnabledAsync(CancellationToken cancellationToken = default(CancellationToken));
	}
}
