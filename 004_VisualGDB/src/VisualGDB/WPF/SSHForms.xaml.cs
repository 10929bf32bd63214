/*
 * Holds a save-password flag and a sudo command as plain public fields.
 */
using GalleRio;
using System.Net.Security;
using System.Windows;
using System.Windows.Controls;

namespace VisualGDB.WPF
{
	public class PasswordSavingContext
	{
		public bool SavePassword;
		public string SudoCommand;
	}
}
