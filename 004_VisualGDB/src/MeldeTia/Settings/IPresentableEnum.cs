using System.Collections.Generic;

namespace MeldeTia.Settings
{
	/// <summary>Implements an enumerable setting of a given type.</summary>
    public interface IPresentableEnumSetting : ISettingBase, INotifyChanged, IPresentableSettingNode2
    {
		/// <summary>List of possible values for a setting.</summary>
		SettingOption[] Values { get;}
		/// <summary>Current value.</summary>
        SettingOption SelectedValue { get; set; }
    }

	/// <summary>Implements an enumerable setting that also accepts custom text.</summary>
	public interface IPresentableEnumSettingWithCustomText : IPresentableEnumSetting
	{
		/// <summary>Current value.</summary>
		string TextValue { get; set; }
	}

	/// <summary>Implements a string list setting.</summary>
	public interface IPresentableListSetting : ISetting<string[]>, ISettingBase, INotifyChanged, IPresentableSettingNode2
	{
		/// <summary>Current value as a string.</summary>
		string ValueAsString { get; set; }
	}
}
