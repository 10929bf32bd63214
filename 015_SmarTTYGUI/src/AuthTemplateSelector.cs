/*
 * Picks a WPF data template for an authentication type: each of the three AuthType values maps to
 * the template held in its matching property, and anything else falls back to the base selector.
 */
using System.Windows;
using System.Windows.Controls;

using VisualTTY;

namespace SmarTTY.GUI
{
	public class AuthTemplateSelector : DataTemplateSelector
	{
		public DataTemplate Password { get; set; }
		public DataTemplate PublicKey { get; set; }
		public DataTemplate OpenSSHKey { get; set; }

		public override DataTemplate SelectTemplate(object item, DependencyObject container)
		{
			if (item is AuthType)
				switch ((AuthType)item)
				{
					case AuthType.OpenSSHKey:
						return OpenSSHKey;
					case AuthType.PublicKey:
						return PublicKey;
					case AuthType.Password:
						return Password;
				}
			// Reached for items that are not an AuthType and for AuthType values the switch does
			// not list.
			return base.SelectTemplate(item, container);
		}
	}
}
