/*
 * Two report tag types; None is 0, so an unset field holds it.
 */
using System.Xml.Serialization;

namespace ZalmeZa.Debugging.Tracing.Annotations
{
	public enum AIReportTagType
	{
		None,
		GenericLink,
	}
}
