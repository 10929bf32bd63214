/*
 * Static helpers that turn a code-jump plane and a symbol kind into a usable plane, display text
 * and a search request. ResolvePlane checks the requested plane against the index kinds for the
 * symbol and falls back to References when the plane is not indexed. The text helpers return the
 * verb, the empty-result message and a count summary for a plane. ToSearchKind maps the plane to
 * the SymbolKind used to start the search.
 */
using System;
using MeldeTia.Tools;
using GalleRio.CppEngine.CodeJumps;

internal static class CodeJumpTexts
{
	/// <summary>
	/// Copies the alpha, red, green and blue channels one by one from the System.Drawing color into
	/// a WPF color.
	/// </summary>
	public static System.Windows.Media.Color ToMediaColor(System.Drawing.Color color)
	{
		return System.Windows.Media.Color.FromArgb(color.A, color.R, color.G, color.B);
	}

	public static bool IsCallPlane(CodeJumpPlane plane)
	{
		return plane == CodeJumpPlane.Calls;
	}

	/// <summary>
	/// A plane is returned only when the symbol's index kinds include the matching flag; everything
	/// else, including a requested References, ends at References. For example, asking for Calls on
	/// a kind without the Calls flag yields References.
	/// </summary>
	public static CodeJumpPlane ResolvePlane(SymbolKind2 kind, CodeJumpPlane plane)
	{
		CppFileSession.IndexKinds kinds = CppFileSession.GetIndexKinds(kind);
		switch (plane)
		{
			case CodeJumpPlane.DataUses:
				if ((kinds & CppFileSession.IndexKinds.DataUses) != 0)
					return plane;
				break;
			case CodeJumpPlane.Calls:
				if ((kinds & CppFileSession.IndexKinds.Calls) != 0)
					return plane;
				break;
			case CodeJumpPlane.Overrides:
				if ((kinds & CppFileSession.IndexKinds.Overrides) != 0)
					return plane;
				break;
			case CodeJumpPlane.Inheritance:
				if ((kinds & CppFileSession.IndexKinds.Inheritance) != 0)
					return plane;
				break;
			// Function-like and function-pointer kinds always keep Implementations. Other kinds
			// fall back to Overrides if that is indexed, and otherwise to References.
			case CodeJumpPlane.Implementations:
				switch (kind)
				{
					case SymbolKind2.Function:
					case SymbolKind2.Method:
					case SymbolKind2.VirtualMethod:
					case SymbolKind2.FunctionPrototype:
					case SymbolKind2.FunctionPointerVariable:
					case SymbolKind2.FunctionPointerField:
					case SymbolKind2.FunctionPointerParameter:
					case SymbolKind2.FunctionPointerType:
						return CodeJumpPlane.Implementations;
				}
				if ((kinds & CppFileSession.IndexKinds.Overrides) != 0)
					return CodeJumpPlane.Overrides;
				break;
		}
		return CodeJumpPlane.References;
	}

	/// <summary>
	/// Returns null for any plane not listed. Implementations reads "assigned pointers" for
	/// function-pointer kinds.
	/// </summary>
	public static string GetPlaneVerb(CodeJumpPlane plane, SymbolKind2 kind)
	{
		switch (plane)
		{
			case CodeJumpPlane.References:
				return "references";
			case CodeJumpPlane.Calls:
				return "calls";
			case CodeJumpPlane.Overrides:
				return "overrides";
			case CodeJumpPlane.Inheritance:
				return "children";
			case CodeJumpPlane.DataUses:
				return "uses";
			case CodeJumpPlane.Implementations:
				if (SymbolKindInfo.IsFunctionPointer(kind))
					return "assigned pointers";
				return "implementations";
			default:
				return null;
		}
	}

	/// <summary>
	/// The reverse flag picks the opposite direction's wording. DataUses has one message for both
	/// directions, and planes not listed, References among them, get null.
	/// </summary>
	public static string GetNoResultsMessage(CodeJumpPlane plane, bool reverse)
	{
		switch (plane)
		{
			case CodeJumpPlane.Inheritance:
				return reverse ? "no parent classes found" : "no child classes found";
			case CodeJumpPlane.Overrides:
				return reverse ? "no overridden methods found" : "no overriding methods found";
			case CodeJumpPlane.Calls:
				return reverse ? "no incoming calls found" : "no outgoing calls found";
			case CodeJumpPlane.DataUses:
				return "no data use entries found";
			case CodeJumpPlane.Implementations:
				return reverse ? "no relevant function pointers found" : "no implementations found";
			default:
				return null;
		}
	}

	/// <summary>
	/// Builds a summary such as "Found 2 outgoing calls and 1 incoming call" from the forward and
	/// backward labels. For References, one label serves both counts. Planes not listed return an
	/// empty string, without the "Found" prefix.
	/// </summary>
	public static string DescribeResults(SymbolKind2 kind, CodeJumpPlane plane, int forwardCount, int backwardCount, bool prefixWithFound)
	{
		CountLabel backward, forward;
		string emptyText;
		switch (plane)
		{
			case CodeJumpPlane.References:
				backward = new CountLabel("reference");
				forward = backward;
				emptyText = "no references";
				break;
			case CodeJumpPlane.Inheritance:
				forward = new CountLabel("base class", "base classes");
				backward = new CountLabel("child class", "child classes");
				emptyText = "no base/child classes";
				break;
			case CodeJumpPlane.Overrides:
				forward = new CountLabel("overridden method");
				backward = new CountLabel("overriding method");
				emptyText = "no overrides";
				break;
			case CodeJumpPlane.Calls:
				backward = new CountLabel("incoming call");
				forward = new CountLabel("outgoing call");
				emptyText = "no calls";
				break;
			case CodeJumpPlane.DataUses:
				forward = new CountLabel("data use");
				backward = new CountLabel("data use");
				emptyText = "no data uses";
				break;
			case CodeJumpPlane.Implementations:
				if (SymbolKindInfo.IsFunctionPointer(kind))
				{
					forward = new CountLabel("assigned pointer");
					backward = new CountLabel("assigned pointer");
					emptyText = "no assigned pointers";
				}
				else
				{
					forward = new CountLabel("implementation");
					backward = new CountLabel("implementation");
					emptyText = "no implementations";
				}
				break;
			default:
				return "";
		}

		// Null results from Format are dropped before joining. If both are null the joined text is
		// "", and the plane's empty text (for example "no calls") is used instead.
		string text = string.Join(" and ", DataExtensions.WhereNotNullArray<string>(new string[] { forward.Format(forwardCount, true), backward.Format(backwardCount, true) }));
		if (text == "")
			text = emptyText;
		if (prefixWithFound)
			text = "Found " + text;
		return text;
	}

	/// <summary>
	/// Planes not listed throw instead of returning a default search kind.
	/// </summary>
	public static SymbolKind ToSearchKind(CodeJumpPlane plane)
	{
		switch (plane)
		{
			case CodeJumpPlane.References:
				return SymbolKind.FindAllReferences;
			case CodeJumpPlane.Calls:
				return SymbolKind.FindCalls;
			case CodeJumpPlane.Overrides:
				return SymbolKind.FindOverrides;
			case CodeJumpPlane.Inheritance:
				return SymbolKind.FindInheritance;
			case CodeJumpPlane.DataUses:
				return SymbolKind.FindDataUses;
			case CodeJumpPlane.Implementations:
				return SymbolKind.FindImplementations;
			default:
				throw new Exception("Unsupported CodeJump plane");
		}
	}
}
