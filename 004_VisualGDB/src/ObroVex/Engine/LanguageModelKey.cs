using System;

namespace ObroVex.Engine
{
	/// <summary>
	/// Names one model of one configured AI endpoint. It is saved with the requests of a session,
	/// so that a later step can find the same model again.
	/// </summary>
	public struct LanguageModelKey : IEquatable<LanguageModelKey>
	{
		public string EndpointID;
		public string ModelID;

		public LanguageModelKey(string endpointID, string modelID)
		{
			EndpointID = endpointID;
			ModelID = modelID;
		}

		public bool Equals(LanguageModelKey other) => EndpointID == other.EndpointID && ModelID == other.ModelID;

		public override bool Equals(object obj) => obj is LanguageModelKey other && Equals(other);

		public override int GetHashCode() => (EndpointID?.GetHashCode() ?? 0) * 31 + (ModelID?.GetHashCode() ?? 0);

		public static bool operator ==(LanguageModelKey a, LanguageModelKey b) => a.Equals(b);

		public static bool operator !=(LanguageModelKey a, LanguageModelKey b) => !a.Equals(b);

		public override string ToString() => EndpointID + "/" + ModelID;
	}
}
