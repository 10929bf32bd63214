/*
 * Implements two attached behaviours that move keyboard focus automatically. AutoFocusMode gives
 * an element a FocuserImpl, which focuses the element on Loaded and again, after a ContextIdle
 * dispatch, whenever its visibility changes. AdvancedFocusRole marks elements as focus initiators
 * or targets. Each visible target walks up the visual tree and registers with its nearest
 * initiator, so a later FocusOnPrimaryTarget call on that initiator can focus one of them. Both
 * behaviours keep their context object in the same FocusingContext property, so setting either one
 * disposes and replaces whatever context the other stored there.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Dravidor.GUI.Portable.Abstractions;

namespace Dravidor.GUI.Portable.AttachedProperties
{
    public partial class AdvancedFocusManager
    {
        public static readonly DependencyProperty AutoFocusModeProperty = DependencyProperty.RegisterAttached("AutoFocusMode", typeof(AutoFocusMode), typeof(AdvancedFocusManager),
                 new PropertyMetadata(AutoFocusMode.None, OnFocusOnLoadChanged));

        public static AutoFocusMode GetAutoFocusMode(DependencyObject obj)
        {
            return (AutoFocusMode)obj.GetValue(AutoFocusModeProperty);
        }

        public static void SetAutoFocusMode(DependencyObject obj, AutoFocusMode value)
        {
            obj.SetValue(AutoFocusModeProperty, value);
        }

        public static readonly DependencyProperty AdvancedFocusRoleProperty = DependencyProperty.RegisterAttached("AdvancedFocusRole", typeof(AdvancedFocusRole), typeof(AdvancedFocusManager),
                 new PropertyMetadata(AdvancedFocusRole.None, OnAdvancedFocusRoleChanged));

        /// <summary>
        /// Holds the element's current context object. Receivers read it when looking up an
        /// initiator, FocusOnPrimaryTarget reads it, and it is disposed each time either attached
        /// property changes.
        /// </summary>
        public static readonly DependencyProperty FocusingContextProperty = DependencyProperty.RegisterAttached("FocusingContext", typeof(IFocusingContext), typeof(AdvancedFocusManager));

        public static AdvancedFocusRole GetAdvancedFocusRole(DependencyObject obj)
        {
            return (AdvancedFocusRole)obj.GetValue(AdvancedFocusRoleProperty);
        }

        public static void SetAdvancedFocusRole(DependencyObject obj, AdvancedFocusRole value)
        {
            obj.SetValue(AdvancedFocusRoleProperty, value);
        }

        /// <summary>
        /// Focuses one element for AutoFocusMode. It lives until the mode changes, when Dispose
        /// removes both its Loaded and visibility subscriptions.
        /// </summary>
        class FocuserImpl : IFocusingContext, IDisposable
        {
            public FocuserImpl(FrameworkElement el, AutoFocusMode mode)
            {
                _Element = el;
                _Mode = mode;
                _Element.Loaded += _Element_Loaded;
                _VisibilityMonitor = PortableSimpleControl.MonitorVisibility(el, OnVisibilityChanged);
            }

            void OnVisibilityChanged(bool obj)
            {
                // Focusing is queued at ContextIdle so it runs after pending layout and render
                // work. DoFocusDelayed rechecks IsLoaded and IsVisible because they may have
                // changed by then.
                _Element.Dispatcher.BeginInvoke(new Action(DoFocusDelayed), System.Windows.Threading.DispatcherPriority.ContextIdle);
            }

            void DoFocus()
            {
                if (_Element is IElementWithFocusHook)
                    ((IElementWithFocusHook)_Element).FocusProgrammatically();
                else
                    _Element.Focus();
                // Select-all runs after either focus path, but only when the element is a TextBox.
                if (_Mode == AutoFocusMode.FocusAndSelectAllOnLoad)
                    if (_Element is TextBox)
                        (_Element as TextBox).SelectAll();
            }

            void DoFocusDelayed()
            {
                try
                {
                    if (_Element.IsLoaded && _Element.IsVisible)
                        DoFocus();
                }
                catch (Exception)
                {
                }
            }

            void _Element_Loaded(object sender, RoutedEventArgs e)
            {
                // Loaded can arrive while the element is still hidden; in that case focusing waits
                // for a visibility change.
                if (_Element.IsLoaded && _Element.IsVisible)
                    DoFocus();
            }

            public void Dispose()
            {
                _Element.Loaded -= _Element_Loaded;
                ActionDisposable.DisposeAndClear(ref _VisibilityMonitor);
            }

            FrameworkElement _Element;
            AutoFocusMode _Mode;
            IDisposable _VisibilityMonitor;
        }

        /// <summary>
        /// Represents a focus target. While its element is visible it stays registered with the
        /// nearest enclosing initiator, and a hidden target drops out of that initiator's set.
        /// </summary>
        class FocusReceiverContext : IFocusingContext, IDisposable
        {
            public FocusReceiverContext(FrameworkElement el, AdvancedFocusRole role)
            {
                _Element = el;
                _Role = role;
                _Element.IsVisibleChanged += _Element_IsVisibleChanged;
                // IsVisibleChanged reports only changes, so an element that is already visible at
                // attach time is registered by calling the handler directly.
                if (_Element.IsVisible)
                    _Element_IsVisibleChanged(_Element, default(DependencyPropertyChangedEventArgs));
            }

            public void Focus()
            {
                if (_Element is IElementWithFocusHook)
                    ((IElementWithFocusHook)_Element).FocusProgrammatically();
                else
                {
                    _Element.Focus();
                    TextBox textBox = _Element as TextBox;
                    // Unlike FocuserImpl, this class skips select-all for elements that take the
                    // focus hook path.
                    if(textBox != null && _Role == AdvancedFocusRole.FocusTargetWithSelectAll)
                        textBox.SelectAll();
                }

            }

            public bool IsVisible => _Element.IsVisible;

            void _Element_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
            {
                // Leaving the old initiator first means every visibility change resolves
                // registration from scratch, and a hidden element ends up registered nowhere.
                _Initiator?.RemoveReceiver(this);
                _Initiator = null;
                if (_Element.IsVisible)
                {
                    try
                    {
                        for (DependencyObject current = System.Windows.Media.VisualTreeHelper.GetParent(_Element); current != null; current = System.Windows.Media.VisualTreeHelper.GetParent(current))
                        {
                            AdvancedFocusRole role = AdvancedFocusManager.GetAdvancedFocusRole(current);
                            // An enclosing target ends the search, so a target nested inside
                            // another target never registers with an initiator above the outer
                            // one.
                            if (role == AdvancedFocusRole.FocusTarget || role == AdvancedFocusRole.FocusTargetWithSelectAll)
                                break;
                            if (role == AdvancedFocusRole.FocusInitiator)
                            {
                                // The cast yields null if the initiator's context is not a
                                // FocusInitiatorContext; the walk still stops here, and nothing is
                                // registered.
                                _Initiator = current.GetValue(AdvancedFocusManager.FocusingContextProperty) as FocusInitiatorContext;
                                _Initiator?.AddReceiver(this);
                                break;
                            }
                        }

                    }
                    catch (Exception)
                    {
                    }
                }
            }

            public void Dispose()
            {
                _Element.IsVisibleChanged -= _Element_IsVisibleChanged;
                _Initiator?.RemoveReceiver(this);
                _Initiator = null;
            }


            /// <summary>
            /// Compares by the underlying element, so two contexts for the same element count as
            /// the same; the result is false for a null argument.
            /// </summary>
            public bool IsSameElement(FocusReceiverContext anotherReceiver)
            {
                return _Element == anotherReceiver?._Element;
            }

            readonly FrameworkElement _Element;
            readonly AdvancedFocusRole _Role;
            FocusInitiatorContext _Initiator;
        }

        class FocusInitiatorContext : IFocusingContext, IDisposable
        {
            /// <summary>
            /// Holds only receivers that are currently visible, because each receiver removes
            /// itself when hidden or disposed.
            /// </summary>
            HashSet<FocusReceiverContext> _ActiveReceivers = new HashSet<FocusReceiverContext>();
            public FocusInitiatorContext(FrameworkElement el)
            {

            }

            internal void AddReceiver(FocusReceiverContext receiver)
            {
                _ActiveReceivers.Add(receiver);
            }

            internal void RemoveReceiver(FocusReceiverContext receiver)
            {
                _ActiveReceivers.Remove(receiver);
            }

            public void FocusOnPrimaryTarget()
            {
                // Focuses whichever registered receiver the set yields first; with no visible
                // receivers nothing happens.
                _ActiveReceivers.FirstOrDefault()?.Focus();
            }

            public void Dispose()
            {
            }
        }

        static void OnFocusOnLoadChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Objects that are not FrameworkElements are ignored. Otherwise the previous context,
            // of either kind, is disposed before the new one is stored.
            if (e.NewValue is AutoFocusMode m && d is FrameworkElement el)
            {
                (d.GetValue(FocusingContextProperty) as IDisposable)?.Dispose();
                if (m == AutoFocusMode.None)
                    d.SetValue(FocusingContextProperty, null);
                else
                    d.SetValue(FocusingContextProperty, new FocuserImpl(el, m));
            }
        }

        static void OnAdvancedFocusRoleChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue is AdvancedFocusRole role && d is FrameworkElement el)
            {
                (d.GetValue(FocusingContextProperty) as IDisposable)?.Dispose();
                // Both FocusTarget roles get a receiver, FocusInitiator gets an initiator, and any
                // other role clears the slot.
                if (role == AdvancedFocusRole.FocusTarget || role == AdvancedFocusRole.FocusTargetWithSelectAll)
                    d.SetValue(FocusingContextProperty, new FocusReceiverContext(el, role));
                else if (role == AdvancedFocusRole.FocusInitiator)
                    d.SetValue(FocusingContextProperty, new FocusInitiatorContext(el));
                else
                    d.SetValue(FocusingContextProperty, null);
            }
        }

        /// <summary>
        /// Does nothing unless the element's stored context is an initiator; for example, it does
        /// nothing on an element whose role is FocusTarget.
        /// </summary>
        public static void FocusOnPrimaryTarget(DependencyObject initiator)
        {
            var role = AdvancedFocusManager.GetAdvancedFocusRole(initiator);
            (initiator.GetValue(AdvancedFocusManager.FocusingContextProperty) as FocusInitiatorContext)?.FocusOnPrimaryTarget();
        }
    }    
}
