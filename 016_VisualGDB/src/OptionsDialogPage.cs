/*
 * Builds an options page whose property grid shows the public fields of a settings type, found by
 * reflection, instead of the page's own properties. On the first access to AutomationObject, each
 * non-static, non-skipped field becomes a descriptor, and qualifying struct fields can be
 * flattened into their sub-fields. A type description provider attached to this instance then
 * serves the list. Saving is delegated to the settings provider.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;
using CppEngine.Statements;
using CppProjectEngine.Interfaces;
using Microsoft.VisualStudio.Shell;

public abstract partial class OptionsDialogPage : DialogPage
{
	private bool loaded;

	protected abstract IReflectableSettings SettingsProvider { get; }

	protected abstract bool ReflectSubFields { get; }

	protected abstract FieldInfo SettingsField { get; }

	public override object AutomationObject
	{
		get
		{
			// Built once: loaded is set only after the descriptors are registered. A null provider
			// returns null without setting it, so the next access tries again.
			if (!loaded)
			{
				IReflectableSettings provider = SettingsProvider;
				if (provider == null)
					return null;

				object defaults = provider.GetDefaultSettings();
				FieldInfo settingsField = SettingsField;
				var descriptors = new List<PropertyDescriptor>();

				foreach (FieldInfo @field in settingsField.FieldType.GetFields())
				{
					if (@field.IsStatic || provider.ShouldSkipReflectingField(@field))
						continue;

					// An expanded field contributes one descriptor per sub-field, with the owning
					// field path [settingsField, field]. A sub-field whose descriptor throws is
					// reported and skipped, while failures at the top level propagate.
					if (ReflectSubFields && ShouldExpand(@field.FieldType, settingsField.FieldType))
					{
						foreach (FieldInfo subField in @field.FieldType.GetFields())
						{
							if (subField.IsStatic || provider.ShouldSkipReflectingField(subField))
								continue;

							try
							{
								AddDescriptor(descriptors, FieldDescriptor.Create(this, subField, provider, new[] { settingsField, @field }, @field, defaults));
							}
							catch (Exception ex)
							{
								ErrorReporter.ReportException(ex);
							}
						}
					}
					else
						AddDescriptor(descriptors, FieldDescriptor.Create(this, @field, provider, new[] { settingsField }, null, defaults));
				}

				// With no descriptors no provider is attached, and the page's default properties
				// remain visible.
				if (descriptors.Count > 0)
					System.ComponentModel.TypeDescriptor.AddProvider(new PropertyListProvider(descriptors), this);

				loaded = true;
			}

			return this;
		}
	}

	private static bool ShouldExpand(Type fieldType, Type ownerType)
	{
		// Only non-enum structs from the settings type's assembly or the formatting-settings
		// assembly are flattened; classes and enums stay as single entries.
		if (!fieldType.IsValueType || fieldType.IsEnum)
			return false;

		return fieldType.Assembly == ownerType.Assembly || fieldType.Assembly == typeof(StatementFormattingSettings).Assembly;
	}

	private static void AddDescriptor(List<PropertyDescriptor> descriptors, FieldDescriptor descriptor)
	{
		if (descriptor != null)
			descriptors.Add(descriptor);
	}

	public override void SaveSettingsToStorage()
	{
		SettingsProvider?.Save();
	}

	public override void LoadSettingsFromStorage()
	{
	}

	private class PropertyListProvider : TypeDescriptionProvider
	{
		private readonly List<PropertyDescriptor> propertyList;

		public PropertyListProvider(List<PropertyDescriptor> properties)
		{
			propertyList = properties;
		}

		public override ICustomTypeDescriptor GetTypeDescriptor(Type objectType, object instance)
		{
			return new PropertyListDescriptor(base.GetTypeDescriptor(objectType, instance), propertyList);
		}

		private class PropertyListDescriptor : CustomTypeDescriptor
		{
			private readonly List<PropertyDescriptor> customProperties;

			public PropertyListDescriptor(ICustomTypeDescriptor parent, List<PropertyDescriptor> properties)
				: base(parent)
			{
				customProperties = properties;
			}

			public override PropertyDescriptorCollection GetProperties()
			{
				return new PropertyDescriptorCollection(customProperties.ToArray());
			}

			public override PropertyDescriptorCollection GetProperties(Attribute[] attributes)
			{
				// The attribute filter is ignored, so every call returns the full custom list.
				return GetProperties();
			}
		}
	}
}
