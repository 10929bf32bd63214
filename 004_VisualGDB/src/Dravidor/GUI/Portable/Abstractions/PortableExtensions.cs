/*
 * Extension methods that map portable-named operations onto WPF elements, input events, drawing
 * contexts, colours and rectangles. The DrawingContext helpers push a clip, transform or opacity
 * and return a handle whose disposal pops it. CreateSelfDetachingChunkConsumer hands theme chunks
 * to a consumer. It follows the element's Loaded and Unloaded events and subscribes to a chunk
 * source while the element is loaded. The chunk sources come from a table keyed by theming engine
 * and chunk type, so one engine gives one source per chunk type.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using VisualGDBExtensibility;
using System.Windows.Input;

namespace Dravidor.GUI.Portable.Abstractions
{
	public static class PortableExtensions
	{
		public static Point? TranslatePointPortable(this UIElement element, Point point, UIElement relativeTo)
		{
			// WPF's TranslatePoint returns a plain Point, so the nullable result here always has a
			// value.
			return element.TranslatePoint(point, relativeTo);
		}

		/// <summary>
		/// RenderSize is set by layout, so it is zero before the element is first arranged.
		/// </summary>
		public static Size GetPortableSize(this UIElement element) => element.RenderSize;

		public static double GetActualWidth(this FrameworkElement element) => element.ActualWidth;
		public static double GetActualHeight(this FrameworkElement element) => element.ActualHeight;

		/// <summary>
		/// Hidden elements are collapsed, so they take no space.
		/// </summary>
		public static void SetVisibilityPortable(this UIElement element, bool visible) => element.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;

		/// <summary>
		/// IsVisible is also false when an ancestor is hidden or the element is not in a displayed
		/// tree, unlike the Visibility property.
		/// </summary>
		public static bool IsVisiblePortable(this UIElement element) => element.IsVisible;

		public static PointerUpdateKind GetPointerUpdateKind(this MouseButtonEventArgs evt)
		{
			// ChangedButton names the button that caused the event, and that button's current
			// state tells a press from a release. Example: a right-button up event finds
			// RightButton Released and returns RightButtonReleased. XButton1 and XButton2 give
			// Invalid.
			switch (evt.ChangedButton)
			{
				case MouseButton.Left:
					return (evt.LeftButton == MouseButtonState.Pressed) ? PointerUpdateKind.LeftButtonPressed : PointerUpdateKind.LeftButtonReleased;
				case MouseButton.Right:
					return (evt.RightButton == MouseButtonState.Pressed) ? PointerUpdateKind.RightButtonPressed : PointerUpdateKind.RightButtonReleased;
				case MouseButton.Middle:
					return (evt.MiddleButton == MouseButtonState.Pressed) ? PointerUpdateKind.MiddleButtonPressed : PointerUpdateKind.MiddleButtonReleased;
				default:
					return PointerUpdateKind.Invalid;
			}
		}

		public static void DrawRoundedRectangle(this DrawingContext ctx, Brush brush, Pen pen, Rect rectangle, double radius)
		{
			// Uses the same radius on both axes.
			ctx.DrawRoundedRectangle(brush, pen, rectangle, radius, radius);
		}

		public static void CaptureMouse(this MouseEventArgs args, FrameworkElement control, bool capture)
		{
			// While the control holds capture, mouse events keep reaching it after the pointer
			// leaves its bounds. False releases the capture.
			if (capture)
				control.CaptureMouse();
			else
				control.ReleaseMouseCapture();
		}
		public static bool IsLeftButtonDown(this MouseEventArgs e, FrameworkElement control) => e.LeftButton == MouseButtonState.Pressed;
		public static bool IsMiddleButtonDown(this MouseEventArgs e, FrameworkElement control) => e.MiddleButton == MouseButtonState.Pressed;
		public static bool IsRightButtonDown(this MouseEventArgs e, FrameworkElement control) => e.RightButton == MouseButtonState.Pressed;

		public static void AddPreviewKeyDown(this UIElement element, KeyEventHandler handler) => element.PreviewKeyDown += handler;
		public static void RemovePreviewKeyDown(this UIElement element, KeyEventHandler handler) => element.PreviewKeyDown -= handler;

		public static bool IsMouseOverPortable(this IInputElement control) => control.IsMouseOver;
		public static Point WithX(this Point point, double x) => new Point(x, point.Y);
		public static Point WithY(this Point point, double y) => new Point(point.X, y);
		public static Size WithWidth(this Size size, double width) => new Size(width, size.Height);
		public static Size WithHeight(this Size size, double height) => new Size(size.Width, height);

		public static IDisposable PushClip(this DrawingContext ctx, Rect rect)
		{
			// Pop removes the most recent push, so the returned handles must be disposed in
			// reverse order of pushing, for example with nested using blocks.
			ctx.PushClip(new RectangleGeometry(rect));
			return new ActionDisposable(ctx.Pop);
		}

		public static IDisposable MonitorVisibility(this UIElement element, Action<bool> handler) => PortableSimpleControl.MonitorVisibility(element, handler);

		/// <summary>
		/// Calls the handler with true when the element itself gets keyboard focus and with false
		/// when it loses it (focus on a child does not count); disposing stops the calls.
		/// </summary>
		public static IDisposable MonitorDirectFocus(this UIElement element, Action<bool> handler)
		{
			// NewValue of IsKeyboardFocusedChanged is a bool, which makes the cast valid.
			DependencyPropertyChangedEventHandler onChanged = (s, e) => handler((bool)e.NewValue);
			element.IsKeyboardFocusedChanged += onChanged;
			return new ActionDisposable(() => element.IsKeyboardFocusedChanged -= onChanged);
		}

		public static IDisposable PushTranslateTransform(this DrawingContext ctx, double x, double y)
		{
			// Same reverse-order disposal rule as PushClip.
			ctx.PushTransform(new TranslateTransform(x, y));
			return new ActionDisposable(ctx.Pop);
		}

		/// <summary>
		/// 1 draws opaque, 0 invisible; disposing pops the opacity.
		/// </summary>
		public static IDisposable PushOpacityPortable(this DrawingContext ctx, double opacity)
		{
			ctx.PushOpacity(opacity);
			return new ActionDisposable(ctx.Pop);
		}

		public static System.Windows.Media.Color ToColor(this PortableColor color)
		{
			// The packed value holds alpha in the top byte, then red, green and blue. Example:
			// 0x80FF0000 gives A=0x80, R=0xFF, G=0, B=0.
			uint argb = color.ToInt();
			return System.Windows.Media.Color.FromArgb((byte)((argb >> 24) & 0xFF), (byte)((argb >> 16) & 0xFF), (byte)((argb >> 8) & 0xFF), (byte)(argb & 0xFF));
		}

		public static PortableColor ToPortableColor(this System.Windows.Media.Color color)
		{
			// Argument order matches ToColor's unpacking: alpha, red, green, blue.
			return new PortableColor(color.A, color.R, color.G, color.B);
		}

		public static Rect WithOffset(this Rect rect, Vector vec)
		{
			// Moves the rectangle by the vector and keeps its size.
			return new Rect(rect.X + vec.X, rect.Y + vec.Y, rect.Width, rect.Height);
		}

		public static Rect Inflated(this Rect rect, double dx, double dy)
		{
			// Rect is a struct, so only the local copy is changed. Each side moves outward by dx
			// or dy. Example: (0,0,10,10) inflated by 2 and 1 gives (-2,-1,14,12).
			rect.Inflate(dx, dy);
			return rect;
		}
	
		/// <summary>
		/// Hands the control's theme chunk (e.g. GraphPresenterTheme) to the consumer while the
		/// control is loaded: once when it loads and again on each change of the chunk. The chunk
		/// comes from the theming engine of the control's GUI service, under its Service name; with
		/// no service, the chunk's defaults are handed over once. Disposing the handle detaches it.
		/// </summary>
		public static IDisposable CreateSelfDetachingChunkConsumer<TChunk>(this FrameworkElement element, Action<TChunk> consumer) where TChunk : class, new()
		{
			return new ChunkConsumer<TChunk>(element, consumer);
		}

		/// <summary>
		/// Keyed weakly by engine, so an entry lives as long as its engine and does not keep the
		/// engine alive. Each dictionary maps a chunk type to its registered source.
		/// </summary>
		private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Dravidor.GUI.Portable.Theming.ThemingEngine, System.Collections.Generic.Dictionary<Type, object>> _ChunkSources = new System.Runtime.CompilerServices.ConditionalWeakTable<Dravidor.GUI.Portable.Theming.ThemingEngine, System.Collections.Generic.Dictionary<Type, object>>();

		/// <summary>
		/// One chunk source per engine and chunk type, so that every control of a kind shares the
		/// same chunk.
		/// </summary>
		private static IWritableValueSource<TChunk> GetChunkSource<TChunk>(Dravidor.GUI.Portable.Theming.ThemingEngine engine) where TChunk : class, new()
		{
			var sources = _ChunkSources.GetOrCreateValue(engine);
			// The lock serializes the lookup and the registration, so two threads asking for the
			// same chunk type on one engine get one source.
			lock (sources)
			{
				if (!sources.TryGetValue(typeof(TChunk), out var source))
				{
					// The chunk's path is the Name of its ServiceAttribute when present, otherwise
					// the type's simple name. Example: an unattributed class GraphPresenterTheme
					// registers as "GraphPresenterTheme".
					var path = (Attribute.GetCustomAttribute(typeof(TChunk), typeof(ServiceAttribute)) as ServiceAttribute)?.Name ?? typeof(TChunk).Name;
					sources[typeof(TChunk)] = source = engine.RegisterReflectableChunk<TChunk>(path, null);
				}
				return (IWritableValueSource<TChunk>)source;
			}
		}

		/// <summary>
		/// Holds at most one subscription, to the source of the engine found at the last attach.
		/// Loaded re-attaches it, and Unloaded or Dispose drops it.
		/// </summary>
		private class ChunkConsumer<TChunk> : IDisposable where TChunk : class, new()
		{
			private readonly FrameworkElement _Element;
			private readonly Action<TChunk> _Consumer;
			private IWritableValueSource<TChunk> _Source;

			public ChunkConsumer(FrameworkElement element, Action<TChunk> consumer)
			{
				_Element = element;
				_Consumer = consumer;
				_Element.Loaded += OnLoaded;
				_Element.Unloaded += OnUnloaded;
				// Loaded does not fire for an element that is already loaded, so the first attach
				// happens here in that case.
				if (_Element.IsLoaded)
					Attach();
			}

			private void OnLoaded(object sender, RoutedEventArgs e) => Attach();

			private void OnUnloaded(object sender, RoutedEventArgs e) => Detach();

			private void Attach()
			{
				// Drops any earlier subscription first, so repeated Loaded events never leave two
				// handlers on a source.
				Detach();
				var engine = Dravidor.GUI.Portable.Services.PortableGUIService.LocateOnce(_Element, false)?.ThemingEngine;
				if (engine == null)
				{
					// No subscription is kept on this path, so later theme changes are not seen
					// until the element loads again.
					_Consumer(new TChunk());
					return;
				}
				_Source = GetChunkSource<TChunk>(engine);
				// The handler is subscribed before Current is handed over.
				_Source.Changed += OnChunkChanged;
				_Consumer(_Source.Current);
			}

			private void Detach()
			{
				// With no source attached, this only clears the field.
				if (_Source != null)
					_Source.Changed -= OnChunkChanged;
				_Source = null;
			}

			/// <summary>
			/// Hands the new chunk value straight to the consumer.
			/// </summary>
			private void OnChunkChanged(IValueSource<TChunk> sender, ValueChangedEventArgs<TChunk> args) => _Consumer(args.Value);

			public void Dispose()
			{
				// Unhooks the element events as well as the source, so no further calls reach the
				// consumer through this handle.
				_Element.Loaded -= OnLoaded;
				_Element.Unloaded -= OnUnloaded;
				Detach();
			}
		}
	}

}
