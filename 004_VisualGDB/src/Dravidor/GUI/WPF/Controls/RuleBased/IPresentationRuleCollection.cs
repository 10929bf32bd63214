/*
 * Contract for finding a presentation rule by an arbitrary key object.
 */
using System.Windows;
using System.Windows.Markup;

namespace Dravidor.GUI.WPF.Controls.RuleBased
{
	public interface IPresentationRuleCollection
	{
		PresentationRule LookupRule(object key);
	}
}
