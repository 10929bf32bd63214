/*
 * Identifies one data field of a tracepoint. KeyData holds the identity: tracepoint location, data
 * item and schema node IDs, view ID and fixed item size. The display names are kept outside the
 * key. The read-only properties forward to the key.
 */
using ZalmeZa.FileFormats.TraceFiles;
using MeldeTia.Tools;
using System;

namespace VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.TraceFiles
{
	public struct TraceFieldReference
	{
		public struct KeyData
		{
			public PersistentTracepointLocation Tracepoint;
			public string QualifiedDataItemID;
			public string QualifiedSchemaNodeID;
			public string ViewID;
			public int FixedItemSize;

			public KeyData(PersistentTracepointLocation tracepoint, string qualifiedDataItemID, string qualifiedSchemaNodeID, string viewID, int fixedItemSize)
			{
				this.Tracepoint = tracepoint;
				this.QualifiedDataItemID = qualifiedDataItemID;
				this.QualifiedSchemaNodeID = qualifiedSchemaNodeID;
				this.ViewID = viewID;
				this.FixedItemSize = fixedItemSize;
			}

			/// <summary>
			/// Both operators use the default struct Equals, which compares all five key fields.
			/// </summary>
			public static bool operator !=(KeyData left, KeyData right)
			{
				return !left.Equals(right);
			}

			public static bool operator ==(KeyData left, KeyData right)
			{
				return left.Equals(right);
			}
		}
		public KeyData Key;
		public string UserFriendlyPath;
		public string TracepointName;

		public PersistentTracepointLocation Tracepoint { get { return Key.Tracepoint; } }
		public string QualifiedDataItemID { get { return Key.QualifiedDataItemID; } }
		public string QualifiedSchemaNodeID { get { return Key.QualifiedSchemaNodeID; } }
		public string ViewID { get { return Key.ViewID; } }
		public int FixedItemSize	{ get { return Key.FixedItemSize; } }
		/// <summary>
		/// Requires a non-empty location ID and data item ID; the other key fields are not checked.
		/// </summary>
		public bool IsValid { get { return !string.IsNullOrEmpty(Tracepoint.LocationID) && !Key.QualifiedDataItemID.IsNullOrEmpty(); } }

		/// <summary>
		/// itemPath becomes QualifiedDataItemID. The order of fixedItemSize and viewID is the
		/// reverse of KeyData's constructor.
		/// </summary>
		public TraceFieldReference(PersistentTracepointLocation tracepoint, string tracepointName, string itemPath, string schemaNodeID, string userFriendlyPath, int fixedItemSize, string viewID)
		{
			Key = new KeyData(tracepoint, itemPath, schemaNodeID, viewID, fixedItemSize);
			this.TracepointName = tracepointName;
			this.UserFriendlyPath = userFriendlyPath;
		}

		public override string ToString()
		{
			// Example: tracepoint name "main" and path "x.y" give "main/x.y".
			return TracepointName + "/" + UserFriendlyPath;
		}

		public const string CustomDataObjectName = "DravidorTraceFieldReference";
	}
}
