/*
 * GUID constants as strings, with the color-cache GUID also parsed once into a Guid.
 */
using System;

internal static class ServiceGuids
{
	public const string ProjectGuidText = "79223681-8295-42dc-998c-8ccd3a756eaa";
	public const string ColorCacheGuidText = "1704b2f9-a55f-4908-8b3b-a2070abf9cf4";
	public static readonly Guid ColorCacheGuid = new Guid(ColorCacheGuidText);
}
