using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using Dravidor.GUI.Portable.Dialogs;
using Dravidor.GUI.Portable.Services;
using ZalmeZa.Commands;

namespace GardaTec.ModernGUI
{
	/// <summary>
	/// The environment presets as the environment set editor edits them: one wrapper per preset,
	/// in the order of the list it was made from. Every change (names, variables, presets added,
	/// cloned or removed) goes straight into that list and its presets.
	/// </summary>
	public class EditableEnvironmentCollection : ObservableCollection<EditableEnvironmentCollection.EnvironmentWrapper>
	{
		private readonly List<NamedEnvironment> _Environments;
		private EnvironmentWrapper _SelectedEnvironment;

		public EditableEnvironmentCollection(List<NamedEnvironment> environments)
		{
			_Environments = environments;
			foreach (var env in environments)
				Add(new EnvironmentWrapper(env));
			_SelectedEnvironment = this.FirstOrDefault();
		}

		public EnvironmentWrapper SelectedEnvironment
		{
			get => _SelectedEnvironment;
			set
			{
				if (_SelectedEnvironment == value)
					return;
				_SelectedEnvironment = value;
				OnPropertyChanged(new PropertyChangedEventArgs(nameof(SelectedEnvironment)));
			}
		}

		/// <summary>
		/// Adds an empty preset at the end and selects it.
		/// </summary>
		public void CreateNewPreset()
		{
			AddEnvironment(new NamedEnvironment { Name = "New environment" });
		}

		/// <summary>
		/// Adds a copy of the preset (its variables and setup files) named "NAME (copy)" and
		/// selects it. Nothing happens without a preset.
		/// </summary>
		public void CloneEnvironment(EnvironmentWrapper environment)
		{
			if (environment == null)
				return;
			var copy = environment.Environment.ToCanonicalType();
			AddEnvironment(new NamedEnvironment { Name = environment.Name + " (copy)", Records = copy.Records, EnvironmentSetupFiles = copy.EnvironmentSetupFiles });
		}

		/// <summary>
		/// Removes the preset once the user agrees (without a GUI service it is removed at once);
		/// the preset after it (else the one before) becomes the selected one.
		/// </summary>
		public void RemoveEnvironment(PortableGUIService service, EnvironmentWrapper environment)
		{
			int index = IndexOf(environment);
			if (index < 0)
				return;
			if (service != null && !service.MessageBoxes.Ask($"Delete the environment preset '{environment.Name}'?", CommonMessageBoxImageType.Question))
				return;

			_Environments.Remove(environment.Environment);
			RemoveAt(index);
			if (SelectedEnvironment == environment)
				SelectedEnvironment = Count == 0 ? null : this[System.Math.Min(index, Count - 1)];
		}

		private void AddEnvironment(NamedEnvironment environment)
		{
			_Environments.Add(environment);
			var wrapper = new EnvironmentWrapper(environment);
			Add(wrapper);
			SelectedEnvironment = wrapper;
		}

		/// <summary>
		/// One preset: its name and its variables, each change written into the preset.
		/// </summary>
		public class EnvironmentWrapper : INotifyPropertyChanged
		{
			public readonly NamedEnvironment Environment;

			public EnvironmentWrapper(NamedEnvironment environment)
			{
				Environment = environment;
				if (environment.Records == null)
					environment.Records = new List<ModifiedEnvirionment.Record>();
				Variables = new ObservableCollection<VariableWrapper>(environment.Records.Select(r => new VariableWrapper(r)));
			}

			public event PropertyChangedEventHandler PropertyChanged;

			public string Name
			{
				get => Environment.Name;
				set
				{
					if (Environment.Name == value)
						return;
					Environment.Name = value;
					PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Name)));
				}
			}

			public ObservableCollection<VariableWrapper> Variables { get; }

			/// <summary>
			/// Adds a variable with an empty name and value at the end, for the user to fill in.
			/// </summary>
			public void AddVariable()
			{
				var record = new ModifiedEnvirionment.Record("", "");
				Environment.Records.Add(record);
				Variables.Add(new VariableWrapper(record));
			}

			public void DeleteVariables(VariableWrapper[] variables)
			{
				foreach (var v in variables)
				{
					Environment.Records.Remove(v.Record);
					Variables.Remove(v);
				}
			}

			public override string ToString() => Name;

			/// <summary>
			/// One variable of the preset.
			/// </summary>
			public class VariableWrapper : INotifyPropertyChanged
			{
				public readonly ModifiedEnvirionment.Record Record;

				public VariableWrapper(ModifiedEnvirionment.Record record)
				{
					Record = record;
				}

				public event PropertyChangedEventHandler PropertyChanged;

				public string Name
				{
					get => Record.VariableName;
					set
					{
						Record.VariableName = value;
						PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Name)));
					}
				}

				public string Value
				{
					get => Record.Value;
					set
					{
						Record.Value = value;
						PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Value)));
					}
				}
			}
		}
	}
}
