/*
 * An IDebuggerTipPopupHost that only exposes a Grid given by the caller as its Control. It does
 * not attach popups to anything, and no code in this class raises its keyboard event.
 */
using System;
using System.Collections.Immutable;
using Dravidor.ObjectSystem;
using Dravidor.GUI.Portable.Converters;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;
using Dravidor.ObjectSystem.Keyboard;
using Dravidor.GUI.Portable;
using Dravidor.GUI.Portable.Abstractions;
using Dravidor.GUI.Portable.AttachedProperties;
using Dravidor.GUI.Portable.Tools;
using ZalmeZa.Editor;
using ZalmeZa.Editor.Coordinates;

namespace Dravidor.GUI.Portable.AdvancedEditor
{
    public class SimplePopupHost : IDebuggerTipPopupHost
    {
        private readonly Grid _Control;

        public SimplePopupHost(Grid control)
        {
            _Control = control;
        }

        /// <summary>
        /// Returns the same Grid passed to the constructor, typed as FrameworkElement.
        /// </summary>
        public FrameworkElement Control => _Control;

        public void AttachPopup(Popup popup)
        {
        }

        public event EventHandler<KeyHandledEventArgs> PreviewPortableKeyboardEvent;
    }
}
