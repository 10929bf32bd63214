using System;
using System.Windows.Input;
using VisualGDB.Backend.IUP;
using VisualGDB.Interfaces.Plugins;

namespace VisualGDB.Dialogs
{
	/// <summary>
	/// Base of a package list shown in the package manager: holds the back end that installs the
	/// checked items, asks whether an item's update is hidden, and reports check changes.
	/// </summary>
	public class PMUIBase
	{
		protected readonly ITargetPackageManagerBackend Backend;

		/// <summary>
		/// Answers whether the update that an item offers is hidden by the user.
		/// </summary>
		public Func<IPackageItem, bool> OnHideUpdate;

		public event Action<IPackageItem> CheckedChanged;

		public PMUIBase(ITargetPackageManagerBackend backend)
		{
			Backend = backend;
		}

		protected virtual void OnCheckedChanged(IPackageItem item)
		{
			CheckedChanged?.Invoke(item);
		}

		/// <summary>
		/// The command of an item's row: checks or unchecks the item.
		/// </summary>
		protected class CommandImpl : ICommand
		{
			readonly PMUIBase m_Owner;
			readonly IPackageItem m_Item;

			public CommandImpl(PMUIBase owner, IPackageItem item)
			{
				m_Owner = owner;
				m_Item = item;
			}

			public event EventHandler CanExecuteChanged
			{
				add { }
				remove { }
			}

			public bool CanExecute(object parameter) => m_Owner != null;

			public void Execute(object parameter)
			{
				m_Item.Checked = !m_Item.Checked;
			}
		}
	}
}
