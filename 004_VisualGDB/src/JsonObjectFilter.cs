/*
 * Lazily yields a JsonEntry for each document whose JSONExtra text parses to a Dictionary. A null
 * input yields nothing.
 */
using System.Collections.Generic;

public static class JsonObjectFilter
{
	public static IEnumerable<JsonEntry> SelectJsonEntries(IEnumerable<Document> filter)
	{
		foreach (Document descriptor in filter ?? new Document[0])
			if (descriptor.JSONExtra != null)
			{
				Dictionary json = null;
				// Parse exceptions are swallowed, so malformed text skips that document.
				try
				{
					Dictionary dict = JsonReader.ParseDocument(descriptor.JSONExtra) as Dictionary;
					if (dict != null)
						json = dict;
				}
				catch
				{
				}
				if (json != null)
					yield return new JsonEntry(descriptor, json);
			}
	}
}
