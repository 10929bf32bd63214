/*
 * Pairs a document path with source coordinates in a position object and declares the interfaces
 * around it, including a locator that adds a primary action kind to an endpoint pair.
 */
using ZalmeZa.Editor.Coordinates;
using ZalmeZa.Documents;

public static partial class DocumentLocations
{
	public class DocumentPosition : IDocumentPosition, IPosition
	{
		/// <summary>
		/// Both fields are set once in the constructor and never reassigned, so a position does not
		/// change after creation.
		/// </summary>
		private readonly SourceCoordinates m_Coordinates;
		private readonly DocumentPath m_Document;

		public DocumentPosition(DocumentPath document, SourceCoordinates coordinates)
		{
			m_Document = document;
			m_Coordinates = coordinates;
		}

		public SourceCoordinates Coordinates => m_Coordinates;

		public DocumentPath Document => m_Document;
	}

	public interface IPositionProvider : IPosition
	{
		IPosition GetPosition();
	}

	public interface IDocumentPosition : IPosition
	{
		DocumentPath Document { get; }
		SourceCoordinates Coordinates { get; }
	}

	public interface IDocumentLocator : IEndpointPair
	{
		ActionKind Primary { get; }
	}
}
