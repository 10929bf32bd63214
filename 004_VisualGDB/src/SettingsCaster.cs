using System;

/// <summary>
/// Casts the settings object handed to a property page or subsystem to the type it edits.
/// </summary>
static class SettingsCaster
{
	public static T Cast<T>(object settings) where T : class
	{
		if (settings == null)
			return null;
		if (settings is T result)
			return result;
		throw new InvalidCastException($"Unexpected settings object: {settings.GetType().Name} (expected {typeof(T).Name})");
	}

	public static T CastToReferenceType<T>(this object settings) where T : class => Cast<T>(settings);

	/// <summary>
	/// Base of the property page descriptors: two descriptors of one type make the same page.
	/// </summary>
	public abstract class PropertyPageFactoryBase
	{
		public virtual bool IsEquivalentTo(IPropertyPageDescriptor other) => other != null && other.GetType() == GetType();
	}
}
