/*
 * Extension helpers for a tracepoint session that cover source navigation, finding resolvers for a
 * source location, and changing the state of stored tracepoints. NavigateToFrame forwards to
 * NavigateToSourceLocation with path mapping enabled.
 */
using System.Linq;
using MeldeTia.Tools;
using ZalmeZa.Documents;
using ZalmeZa.FileFormats.TraceFiles;
using VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Session;

public static class TracepointSessionExtensions
{
	public static void NavigateToFrame(this ITracepointCreatingSession session, BreakpointLocationResolver resolver, NavigationContext context)
	{
		// A null resolver navigates to the default SourceLine.
		session.NavigateToSourceLocation(resolver?.Location ?? default(SourceLine), context, true);
	}

	///<param name="automap"> When true, maps the file path to its local version.</param>
	public static void NavigateToSourceLocation(this ITracepointCreatingSession host, SourceLine loc, NavigationContext context, bool automap)
	{
		if (automap && loc.FilePath != null)
			loc = new SourceLine(host.FileManager?.GetLocalVersionOf(new DocumentPath(loc.FilePath, null, null), "cpp", false).File.FullPath ?? loc.FilePath, loc.LineNumber);
		
		// Without a code view, nothing happens.
		host.CodeView?.GoToLocation(loc, context);
	}

	public static BreakpointLocationResolver[] FindSymbolFrames(this ITracepointCreatingSession session, SourceLocation location)
	{
		// Only resolved symbol sources that can resolve locations contribute, and their resolvers
		// are flattened into one array.
		return session.SymbolManager.ResolveAll(session.Storage.BinaryFiles, session.Storage.Configurations).EnsureNotNull().OfType<ILocationResolverSource>().SelectMany(s => s.GetResolvers(location)).ToArray();
	}

	public static void UpdateTracepointStates(this ITracepointCreatingSession session, TracepointState state, params TracepointGroup[] locations)
	{
		// Both a null and an empty group list are ignored.
		if (locations.IsNullOrEmpty())
			return;

		var persistentLocations = locations.ArraySelect(i => i.Persistent);
		var persistentTracepoints = persistentLocations.ArraySelect(i => session.Storage.GetTracepoint(i).WithState(state));

		// Pending edits for these locations are cleared before the new states are stored.
		session.EditController.ClearPendingChangesForDeletedTracepoints(persistentLocations);
		var changed = session.Storage.Update(true, null, persistentTracepoints);
		// Only the tracepoints that the storage update reports as changed are passed on to be
		// updated.
		session.BeginUpdatingTracepoints(changed);
	}
}
