/*
 * Merges requested scopes into a summary's secondary scopes by key. Scopes matching the primary
 * scope are skipped, and a key already present keeps its entry, with its quoting mode raised to
 * the larger of the two.
 */
using Dravidor;
using MeldeTia;
using MeldeTia.Tools;
using System;
using System.Linq;
using ZalmeZa.Parsing.SemanticOutline;

public static class ScopeMerger
{
	public static void MergeScopes(ref ObroVex.Session.ScopedAIEditingRequest.RequestScopeSummary scope, ZalmeZa.Parsing.SemanticOutline.PersistentScope[] requestedScopes)
	{
		if (requestedScopes.IsNullOrEmpty())
			return;

		var merged = scope.SecondaryScopes.EnsureNotNull().ToList();
		// Maps each existing secondary scope's key to its index in merged.
		var mergedOverride = Enumerable.Range(0, scope.SecondaryScopes?.Length ?? 0).ToOverridingDictionary(x => merged[x].ComputeKey());

		foreach (var rs in requestedScopes)
			if (rs.ComputeKey() != scope.PrimaryScope.ComputeKey())
			{
				if (mergedOverride.TryGetValue(rs.ComputeKey(), out var index))
				{
					var m = merged[index];
					m.Mode = ReferencedNodeQuotingMode.Max(m.Mode, rs.Mode);
					merged[index] = m;
				}
				else
					merged.Add(rs);
			}

		// New scopes are appended after existing ones.
		scope.SecondaryScopes = merged.ToArray();
	}
}
