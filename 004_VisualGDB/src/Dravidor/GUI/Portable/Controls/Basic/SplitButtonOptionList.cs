/*
 * Describes the entries of a split button's drop-down: each option has an icon, text, an icon size
 * that defaults to 32, and its own Click event. Through ContentProperty, markup children fill
 * Options. SplitButtonOptionListBox shows the options with the button's SingleOptionTemplate and
 * treats a selection as a click, which it passes to HandleOptionClick.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Markup;
using System.Windows;
using System.Windows.Controls;
using Dravidor.GUI.Portable.Services;

namespace Dravidor.GUI.Portable.Controls.Basic
{
    [ContentProperty(nameof(Options))]
    public class SplitButtonOptionList
    {
        public SplitButtonOptionList()
        {
        }

        /// <summary>
        /// A null array throws when the foreach loop reads it.
        /// </summary>
        public SplitButtonOptionList(SplitButtonOption[] options)
        {
            foreach (var o in options)
                Options.Add(o);
        }

        public List<SplitButtonOption> Options { get; } = new List<SplitButtonOption>();
    }

    public class SplitButtonOption
    {
        public event EventHandler Click;
        public System.Windows.Media.ImageSource Icon { get; set; }
        public String Text { get; set; }
        public int IconSize { get; set; } = 32;

        internal void RaiseClickEvent() => Click?.Invoke(this, EventArgs.Empty);

        /// <summary>
        /// Without an item template, the list box displays Text through this method.
        /// </summary>
        public override string ToString() => Text;
    }

    public class SplitButtonOptionListBox : AdvancedListBox
    {
        public SplitButtonOptionListBox(SplitButton splitButton, SplitButtonOptionList list)
        {
            ItemTemplate = splitButton.SingleOptionTemplate;
            ItemsSource = list.Options;
            // A selection acts as a click. Because ShowDropDown builds a new list box for each
            // opening, the selection starts empty, and the same option can be picked again next
            // time. Exceptions from handlers are reported through PortableGUIService and not
            // thrown out of the event.
            SelectionChanged += (s, e) =>
            {
                try
                {
                    if (SelectedItem is SplitButtonOption o)
                        splitButton.HandleOptionClick(o);
                }
                catch (Exception ex)
                {
                    PortableGUIService.ReportException(this, ex);
                }
            };
        }
    }
}
