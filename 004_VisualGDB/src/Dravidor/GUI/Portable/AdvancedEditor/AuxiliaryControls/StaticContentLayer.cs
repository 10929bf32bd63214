/*
 * Holds static per-line visuals as visual children and records each accepted holder with its
 * visual in a list. Cleanup removes each record whose holder's last layout generation differs from
 * the one passed in.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace Dravidor.GUI.Portable.AdvancedEditor.AuxiliaryControls
{
	public class StaticContentLayer : Abstractions.PortableContainerVisual, ILineRelatedElementDestinationInternal
	{
		List<ElementRecord> _Elements = new List<ElementRecord>();

		bool ILineRelatedElementDestinationInternal.AttachPresenter(IElementPresenterHolderInternal holder)
		{
			// Holders whose visual is null are still recorded, so cleanup detaches them too.
			var status = holder.Presenter as IStaticLineElementPresenter;
			if (status != null)
			{
				var visual = status.Visual;
				_Elements.Add(new ElementRecord(holder, visual));

				if (visual != null)
					VisualChildren.Add(status.Visual);
				return true;
			}

			return false;
		}

		public void CleanupElementsOutsideGeneration(int? layoutGeneration)
		{
			// Runs backwards so RemoveAt does not shift entries that have not yet been checked.
			for (int i = _Elements.Count - 1; i >= 0; i--)
				if (_Elements[i].Holder.LastLayoutGeneration != layoutGeneration)
				{
					if (_Elements[i].Visual != null)
						VisualChildren.Remove(_Elements[i].Visual);
					_Elements[i].Holder.DetachFromElement();
					_Elements.RemoveAt(i);
				}
		}

		struct ElementRecord
		{
			public IElementPresenterHolderInternal Holder;
			public System.Windows.Media.Visual Visual;

			public ElementRecord(IElementPresenterHolderInternal holder, System.Windows.Media.Visual visual)
			{
				Holder = holder;
				Visual = visual;
			}
		}
	}
}
