/*
 * A named, categorized property page whose values are read and written by key, either as one
 * string or a string array.
 */
namespace VisualGDB.AutoTests
{
	public interface IRemoteControlledPropertyPage
	{
		string Name { get; }
		string Category { get; }
		string[] PropertyNames { get; }
		string GetPropertyValueAsString(string key);
		string[] GetPropertyValueAsArray(string key);
		void SetPropertyValue(string key, string value);
		void SetPropertyValue(string key, string[] value);
	}
}
