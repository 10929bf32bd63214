/*
 * Builds a name-sorted array of searchable symbols for one document by decoding the global symbol
 * list of its analysis result, while holding the analysis edit lock. With no analysis result, the
 * array is empty and the timestamp keeps its default value. Otherwise the analysis timestamp is
 * stored so callers can detect a stale index.
 */
using System;
using System.Collections.Generic;
using MeldeTia.Tools;
using ZalmeZa.Documents;
using ZalmeZa.Parsing.SemanticOutline;

public class FileSymbolIndex
{
	public readonly SearchResult.Symbol[] symbols;
	public readonly DocumentPath document;
	public readonly DateTime timestamp;

	public FileSymbolIndex(DocumentAnalysisResult doc, DocumentPath currentPath)
	{
		document = currentPath;
		if (doc == null)
		{
			symbols = new SearchResult.Symbol[0];
			return;
		}

		timestamp = doc.GetTimestamp();

		using (doc.EditLock(true, true))
		{
			using (var reader = doc.OpenResource(DocumentAnalysisResult.ResourceType.GlobalSymbolList, true))
			{
				// The buffer begins with a symbol count, held in flags, followed by the offset of
				// a string table. The table holds an entry count, then the array size, then index
				// and string pairs, so unlisted slots stay null.
				var r = new VersionTolerantBinaryReader(reader.GetProvider().ReadToArray() ?? throw new Exception("Could not query the global symbol list from the current file"), 0, -1);
				int flags = r.ReadInt32();
				int auxTableOffset = r.ReadInt32();
				var auxReader = new VersionTolerantBinaryReader(r.Buffer, auxTableOffset, -1);
				int auxCount = auxReader.ReadInt32();
				var auxArray = new string[auxReader.ReadInt32()];
				for (int i = 0; i < auxCount; i++)
				{
					int idx = auxReader.ReadInt32();
					var data = auxReader.ReadString();
					auxArray[idx] = data;
				}

				var result = new List<SearchResult.Symbol>();
				for (int i = 0; i < flags; i++)
				{
					var nameDecorationFlags = r.ReadInt32();
					var type = (SemanticOutlineRecordType) r.ReadByte();
					var path = auxArray.TryGet(r.ReadInt32());
					var name = r.ReadString();
					DriverSpecificSymbolID symID;
					string displayName;
					string overload = null;
					bool useFullName = false;

					// When both top bits are set, the name is already qualified and is shown as it
					// is. Otherwise it is a decorated name shown in short form. When it has more
					// than one component, its parent namespace becomes the overload text.
					if ((nameDecorationFlags & unchecked((int)0xC0000000)) == unchecked((int)0xC0000000))
					{
						symID = DecoratedName.GetIDFromQualifiedName(name);
						displayName = name;
					}
					else
					{
						var decoded = DecoratedName.Parse(name);
						symID = DecoratedName.GetIDFromDecoratedName(name);
						displayName = decoded.Format(NameFormat.Short);
						if (decoded.Components?.Length > 1)
							overload = "in " + decoded.GetParent().Format(NameFormat.Namespace);
					}

					if (displayName.StartsWith("<")) //Do not include anonymous symbols
						continue;

					// Symbols that have no overload text are marked to show their full name.
					if (overload == null)
						useFullName = true;

					result.Add(new SearchResult.Symbol(new DocumentPath(path), symID, SymbolTypeHelper.GetLegacySymbolType(type), "cpp", displayName, overload, useFullName));
				}

				result.Sort((x, y) => x.SymbolID.PrimaryName.CompareTo(y.SymbolID.PrimaryName));
				symbols = result.ToArray();
			}
		}
	}

}
