/*
 * Internal IConverterInfo contract that turns VisualGDBProjectSettings2 into an array of
 * IResolver2.
 */
using VisualGDB;

internal interface ISettingsResolver : IConverterInfo
{
	IResolver2[] ResolveSettings(VisualGDBProjectSettings2 settings);
}
