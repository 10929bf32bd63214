/*
 * Turns a makefile assignment into an editable list of values and keeps the list and the
 * assignment in sync. Each registered factory opens the file named in the statement's backtrace as
 * a SourceTokenProvider and wraps one or more variable names. ListProperty caches items parsed
 * from the assignment, and each insert, removal, load or item rename rewrites the whole value
 * through UpdateEntry. SplitListProperty sends each value to one of two ListProperty instances
 * depending on whether it is a relative path. ChainedListProperty, after each rewrite, also makes
 * sure other variables reference this one as "$(name)".
 */
using MeldeTia.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using VisualGDBExtensibility;
using static Makefile;
using static VariableModel;
using ZalmeZa.Editor.Coordinates;
using System.CodeDom.Compiler;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using BSPEngine;

internal class ComponentEditors : StatementRouter<SettingNode, BuildEnvironment4>
{
	/// <summary>
	/// The base gets empty setting and input arrays, so the registered rewriters are what this
	/// router contributes.
	/// </summary>
	public ComponentEditors() : base(new ParserSetting[0], new InputSource[0])
	{
		Register(new ListProperty.SetEditorFactory());
		Register(new SplitListProperty.AbsRelEditorFactory());
		Register(new ChainedListProperty.ChainedEditorFactory());
	}

	private class ListProperty : IVariableSource, IRegistry, IPropertyContainer
	{
		private SourceTokenProvider component;
		protected readonly string name;
		private SettingNode entryValue;

		public ListProperty(SourceTokenProvider component, string name)
		{
			this.component = component;
			this.name = name;
			// The third argument is false here, and entry can stay null. Find and Load call
			// GetItemsList(true), which repeats the lookup with true.
			entry = component.FindOrCreateItem(name, AssignmentOperator.Append, false, null, InsertPosition.After);
		}

		public IEnumerable<ComponentReference> Modules => new[] { entry }.WhereNotNullArray();
		public IEnumerable<KeyValuePair<string, IPropertyContainer>> Registers => new KeyValuePair<string, IPropertyContainer>[] { new KeyValuePair<string, IPropertyContainer>(null, this) };

		private SettingNode entry
		{
			get { return entryValue;
			}
			// ValueSetting marks the cache dirty only for writes that did not come from this list.
			// Changed marks it dirty unconditionally.
			set
			{ entryValue = value;
				if (value != null) {
					value.ValueSetting += OnEntryChanged;
					value.Changed += OnMadeDirty; } } }

		/// <summary>
		/// Only a null or empty key is accepted, because the list has no sub-properties. Any other
		/// key throws when mustExist is true and returns null otherwise.
		/// </summary>
		public IPropertyContainer GetVariables(string key, bool mustExist = true)
		{
			if (key.IsNullOrEmpty())
				return this;
			if (mustExist)
				throw new Exception("ESP-IDF properties do not support sub-properties");
			return null;
		}

		protected virtual void ApplyChainedComponents(SourceTokenProvider component) { }

		/// <summary>
		/// Rebuilds the whole value from every item's Label2, in list order. Passing this to
		/// SetValue lets OnEntryChanged recognise the write as this list's own. Nothing happens
		/// while entry or the item cache is null.
		/// </summary>
		void UpdateEntry()
		{
			if (entry != null && items != null)
			{
				entry.Variables = ItemValue.FromValues(items.ArraySelect(a => a.Label2));
				entry.SetValue(this);
				ApplyChainedComponents(component);
			}
		}

		List<ListItem> items;
		private bool isDirty;

		/// <summary>
		/// Reparses items from the assignment on first use or after a dirty flag. With no entry the
		/// list is empty and is not written back until an entry exists.
		/// </summary>
		List<ListItem> GetItemsList(bool createIfMissing)
		{
			if (entry == null && createIfMissing)
				entry = component.FindOrCreateItem(name, AssignmentOperator.Append, true, null, InsertPosition.After);
			if (items == null || isDirty)
			{
				if (entry == null)
					items = new List<ListItem>();
				else
					items = entry.Variables.GetValues().Select(a => new ListItem(this, a)).ToList();
				isDirty = false;
			}
			return items;
		}

		void OnEntryChanged(object sender, FileStatement<Assignment, SourceTokenProvider>.StatementEventArgs e)
		{
			if (e.Value != this)
				isDirty = true;
		}

		public IEnumerable<INamed> Entries => GetItemsList(false).ToArray();
		void OnMadeDirty(object sender, EventArgs e)
		{
			isDirty = true;
		}

		/// <summary>
		/// Despite its name, this method inserts a new value and returns it. Example: with items
		/// [a, b] and previousItem b, After gives index 2 and appends, while Before inserts at 1,
		/// ahead of b. An unknown or null previousItem appends for After and prepends otherwise.
		/// </summary>
		public INamed Find(INamed previousItem, InsertPosition position, string value)
		{
			var e = new ListItem(this, value);
			var l = GetItemsList(true);
			int i = -1;
			ListItem item = previousItem as ListItem;
			if (item != null)
				i = l.IndexOf(item);
			if (i != -1)
			{
				if (position == InsertPosition.After)
					i++;
				l.Insert(i, e);
			}
			else if (position == InsertPosition.After)
				l.Add(e);
			else
				l.Insert(0, e);

			UpdateEntry();
			return e;
		}

		public string[] Keys => null;

		/// <summary>
		/// This method removes the item and returns whether the list is consistent afterwards. A
		/// missing entry counts as success. An item that is not a ListItem of this list returns
		/// false.
		/// </summary>
		public bool Contains(INamed item)
		{
			if (entry == null)
				return true;
			if (!GetItemsList(false).Remove(item as ListItem))
				return false;

			UpdateEntry();
			return true;
		}

		/// <summary>
		/// Replaces all items. When there is no entry and nothing to load, it returns before an
		/// assignment is created. Null values load as an empty list.
		/// </summary>
		public void Load(string[] values)
		{
			if (entry == null && values.IsNullOrEmpty())
				return;
			var i = GetItemsList(true);
			i.Clear();
			i.AddRange(values.EnsureNotNull().ArraySelect(b => new ListItem(this, b)));
			UpdateEntry();
		}

		public class SetEditorFactory : IStatementRewriter<SettingNode, BuildEnvironment4>
		{
			public string Label => "set";

			public IVariableSource Rewrite(IStatementFactory<SettingNode, BuildEnvironment4> factory, BuildLog2 designerAvailability, CommandArguments commandParams, IRewriteLogger command, bool registerRules)
			{
				var f = factory.CreateStatement(command.Statement.Backtrace.RawFilePath) as SourceTokenProvider;
				if (f == null)
					throw new Exception("Failed to start editing component.mk");
				// The first command argument is the variable name, and any further arguments are
				// ignored by this factory.
				var name = commandParams.Values.FirstOrDefault() ?? throw new Exception("Missing ESP-IDF variable name");
				return new ListProperty(f, name);
			}
		}

		/// <summary>
		/// Setting Label2 immediately rewrites the owner's assignment.
		/// </summary>
		private class ListItem : INamed
		{
			private ListProperty owner;
			private string value;

			public ListItem(ListProperty owner, string value)
			{
				this.owner = owner;
				this.value = value;
			}

			public string Label2
			{
				get { return value; }
				set
				{
					this.value = value;
					owner.UpdateEntry();
				}
			}
		}
	}

	private class SplitListProperty : IVariableSource, IRegistry, IPropertyContainer
	{
		private readonly ListProperty absolute;
		private readonly ListProperty relative;

		public SplitListProperty(ListProperty absolute, ListProperty relative)
		{
			this.absolute = absolute;
			this.relative = relative;
		}

		/// <summary>
		/// Distinct drops a reference reported by both lists, as when both names resolve to the
		/// same assignment.
		/// </summary>
		public IEnumerable<ComponentReference> Modules => absolute.Modules.Concat(relative.Modules).Distinct();
		public IEnumerable<KeyValuePair<string, IPropertyContainer>> Registers => throw new NotSupportedException();

		public IPropertyContainer GetVariables(string key, bool mustExist = true)
		{
			if (key.IsNullOrEmpty())
				return this;
			if (mustExist)
				throw new Exception("ESP-IDF properties do not support sub-properties");
			return null;
		}

		public IEnumerable<INamed> Entries => absolute.Entries.Concat(relative.Entries);

		static bool IsRelative(string val) => PathUtil2.IsRelative(val);

		/// <summary>
		/// The target list is chosen from the new value, not from previousItem. A previousItem from
		/// the other list is not found there, so the value is appended (After) or prepended.
		/// </summary>
		public INamed Find(INamed previousItem, InsertPosition position, string value)
		{
			if (IsRelative(value))
				return relative.Find(previousItem, position, value);
			return absolute.Find(previousItem, position, value);
		}
		public string[] Keys => null;

		public bool Contains(INamed item)
		{
			if (IsRelative(item.Label2))
				return relative.Contains(item);
			return absolute.Contains(item);
		}

		/// <summary>
		/// A null array passes null to both lists, and each treats it as empty.
		/// </summary>
		public void Load(string[] items)
		{
			relative.Load(items?.ArrayWhere(a => IsRelative(a)));
			absolute.Load(items?.ArrayWhere(a => !IsRelative(a)));
		}

		public class AbsRelEditorFactory : IStatementRewriter<SettingNode, BuildEnvironment4>
		{
			public string Label => "absrel";

			public IVariableSource Rewrite(IStatementFactory<SettingNode, BuildEnvironment4> factory, BuildLog2 designerAvailability, CommandArguments commandParams, IRewriteLogger command, bool registerRules)
			{
				var f = factory.CreateStatement(command.Statement.Backtrace.RawFilePath) as SourceTokenProvider;
				if (f == null)
					throw new Exception("Failed to start editing component.mk");
				// The first argument names the absolute-path variable and the second names the
				// relative-path one.
				if(commandParams.Values?.Length != 2)
					throw new Exception("Invalid arguments to " + Label);
				return new SplitListProperty(
					new ListProperty(f, commandParams.Values[0]),
					new ListProperty(f, commandParams.Values[1])
					);
			}
		}
	}



	private class ChainedListProperty : ListProperty
	{
		private readonly string[] otherFiles;

		public ChainedListProperty(SourceTokenProvider component, string name, string[] otherFiles) : base(component, name)
			=> this.otherFiles = otherFiles;

		/// <summary>
		/// Example: with name A and otherFiles [B], if no Append statement for B already lists
		/// "$(A)", one is found or created and "$(A)" is appended. The check prevents the reference
		/// from being added again on each update.
		/// </summary>
		protected override void ApplyChainedComponents(SourceTokenProvider component)
		{
			base.ApplyChainedComponents(component);
			foreach (var file in otherFiles)
			{
				string r = "$(" + name + ")";
				if (component.Statements.FirstOrDefault(f => f.ComponentName == file && f.Kind == AssignmentOperator.Append && f.Variables.GetValues().Contains(r)) == null)
				{
					var entry = component.FindOrCreateItem(file, AssignmentOperator.Append, true, null, InsertPosition.After);
					entry.Variables = ItemValue.Append(entry.Variables, new[] { r });
					entry.SetValue(null);
				}
			}
		}

		public class ChainedEditorFactory : IStatementRewriter<SettingNode, BuildEnvironment4>
		{
			public string Label => "chained";

			public IVariableSource Rewrite(IStatementFactory<SettingNode, BuildEnvironment4> factory, BuildLog2 designerAvailability, CommandArguments commandParams, IRewriteLogger command, bool registerRules)
			{
				var f = factory.CreateStatement(command.Statement.Backtrace.RawFilePath) as SourceTokenProvider;
				if (f == null)
					throw new Exception("Failed to start editing component.mk");
				var name = commandParams.Values.FirstOrDefault() ?? throw new Exception("Missing ESP-IDF variable name");
				// Every argument after the name is another variable that must reference this one.
				return new ChainedListProperty(f, name, commandParams.Values.Skip(1).ToArray());
			}
		}
	}
}
