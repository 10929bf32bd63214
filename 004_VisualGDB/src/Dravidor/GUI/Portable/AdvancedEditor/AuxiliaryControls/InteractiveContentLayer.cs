/*
 * Hosts interactive per-line controls as children of this layer and positions each one at bounds
 * reported by callers. AttachPresenter records each holder under its control, or in a separate set
 * when the presenter has no control. ScheduleArrange stores new bounds and requests at most one
 * arrange until the next pass, and ArrangeOverride applies every stored rectangle.
 * CleanupElementsOutsideGeneration drops each holder whose last layout generation differs from the
 * one given.
 */
using Dravidor.GUI.Portable.Abstractions;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace Dravidor.GUI.Portable.AdvancedEditor.AuxiliaryControls
{
	class InteractiveContentLayer : PortableSimpleControlWithChildren, ILineRelatedElementDestinationInternal, ILineRelatedElementDestinationWithDeferredArrangeLoop
	{
		/// <summary>
		/// Set by the first ScheduleArrange after an arrange and cleared in ArrangeOverride, so
		/// several bound updates between passes cause only one InvalidateArrange.
		/// </summary>
		bool _ArrangePending;

		public bool ScheduleArrange(System.Windows.UIElement control, Rect bounds)
		{
			// Bounds for a control not attached here are ignored, but an arrange is still
			// requested and true is returned.
			if (_Elements.TryGetValue(control, out var d))
				d.LastKnownBounds = bounds;

			if (!_ArrangePending)
			{
				_ArrangePending = true;
				InvalidateArrange();
			}

			return true;
		}

		protected override System.Windows.Size ArrangeOverride(System.Windows.Size finalSize)
		{
			// Elements that have never been given bounds stay unarranged.
			foreach (var el in _Elements.Values)
				if (el.LastKnownBounds != null)
					el.Visual.Arrange(el.LastKnownBounds.Value);

			_ArrangePending = false;
			return finalSize;
		}

		class ElementContext
		{
			public IElementPresenterHolderInternal Holder;
			public IInteractiveLineElementPresenter Presenter;
			public UIElement Visual;
			public Rect? LastKnownBounds;

			public ElementContext(IElementPresenterHolderInternal holder, IInteractiveLineElementPresenter presenter, UIElement control)
			{
				Holder = holder;
				Presenter = presenter;
				Visual = control;
			}
		}

		Dictionary<UIElement, ElementContext> _Elements = new Dictionary<UIElement, ElementContext>();
		HashSet<IElementPresenterHolderInternal> _DummyPresenters = new HashSet<IElementPresenterHolderInternal>();

		public bool AttachPresenter(IElementPresenterHolderInternal holder)
		{
			// Non-interactive presenters are refused with false; interactive ones with no control
			// are still accepted and kept only so that cleanup can notify them.
			var ip = holder.Presenter as IInteractiveLineElementPresenter;
			if (ip != null)
			{
				var visual = ip.Control;
				if (visual != null)
				{
					// Attaching the same control again replaces its stored context.
					_Elements[visual] = new ElementContext(holder, ip, visual);
					Children.Add(ip.Control);
				}
				else
					_DummyPresenters.Add(holder);

				return true;
			}

			return false;
		}

		public void CleanupElementsOutsideGeneration(int? layoutGeneration)
		{
			// Iterates over a snapshot because entries are removed inside the loop.
			foreach (var kv in _Elements.ToArray())
				if (kv.Value.Holder.LastLayoutGeneration != layoutGeneration)
				{
					Children.Remove(kv.Value.Visual);
					kv.Value.Holder.DetachFromElement();
					_Elements.Remove(kv.Key);
					// The presenter is told last, after its control has left the children and its
					// holder has been detached.
					kv.Value.Presenter.OnRemovedFromEditor();
				}

			foreach (var dp in _DummyPresenters.ToArray())
				if (dp.LastLayoutGeneration != layoutGeneration)
				{
					(dp.Presenter as IInteractiveLineElementPresenter)?.OnRemovedFromEditor();
					_DummyPresenters.Remove(dp);
				}
		}
	}
}
