/*
 * Holds an on/off setting for an editable target script as a bindable property that raises
 * PropertyChanged and notifies the owning script on each assignment, and renders it as 1 or 0.
 */
using System.ComponentModel;
using System.Windows;

namespace OpenOCDPackage
{
    public class BooleanConfigValue : ConfigValueBase, INotifyPropertyChanged
    {
        private bool _Value;
        public bool DefaultValue;

        public bool Value
        {
            get
            {
                return _Value;
            }
            set
            {
                // Both notifications fire on every assignment, even when the value is unchanged.
                _Value = value;
                if (PropertyChanged != null)
                {
                    PropertyChanged(this, new PropertyChangedEventArgs("Value"));
                }
                _Script?.OnConfigValueChanged(this);
            }
        }
        public override string ValueAsString
        {
            get
            {
                // True becomes "1", false becomes "0".
                return (Value ? "1" : "0");
            }
        }

        public string Description
        {
            get;
            set;
        }

        private EditableTargetScript _Script;

        public BooleanConfigValue(EditableTargetScript script, string name, bool defValue, string description) : base(name)
        {
            // Value is set before _Script is assigned, so the first assignment does not notify the
            // script.
            Value = DefaultValue = defValue;
            Description = description;
            _Script = script;
        }

        public override string ToString()
        {
            return Name;
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
