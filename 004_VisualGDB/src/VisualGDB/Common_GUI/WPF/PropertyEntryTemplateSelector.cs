/*
 * Chooses the WPF data template for a property wrapper based on the kind of property entry it
 * holds. Strings, booleans and integral entries map directly to their templates. Enumerated
 * entries use the editable combo when free entry is allowed, otherwise a list box if their
 * suggestions are short enough, otherwise a fixed combo.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using BSPEngine;

namespace VisualGDB.Common_GUI.WPF
{
    public class PropertyEntryTemplateSelector : DataTemplateSelector
    {
        public DataTemplate Text { get; set; }
        public DataTemplate Boolean { get; set; }
        public DataTemplate Integral { get; set; }
        public DataTemplate EnumeratedComboWithEdit { get; set; }
        public DataTemplate EnumeratedComboWithNoEdit { get; set; }
        public DataTemplate EnumeratedListBox { get; set; }

        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            PropertyWrapper wrapper = item as PropertyWrapper;
            // A null item or a non-wrapper item fails every check and falls through to the base
            // selector.
            if (wrapper?.Property is PropertyEntry.String)
                return Text;

            if (wrapper?.Property is PropertyEntry.Boolean)
                return Boolean;

            if (wrapper?.Property is PropertyEntry.Integral)
                return Integral;

            PropertyEntry.Enumerated enum_prop = wrapper?.Property as PropertyEntry.Enumerated;
            if(enum_prop != null)
            {
                if (enum_prop.AllowFreeEntry)
                    return EnumeratedComboWithEdit;
                else
                {
                    if (CanShowAsListBox(enum_prop))
                        return EnumeratedListBox;

                    return EnumeratedComboWithNoEdit;
                }
            }

            return base.SelectTemplate(item, container);
        }

        static bool CanShowAsListBox(PropertyEntry.Enumerated e)
        {
            // With no suggestion list, the enumerated entry gets the non-editable combo.
            if (e?.SuggestionList == null)
                return false;

            int TotalLength = 0;
            foreach (PropertyEntry.Enumerated.Suggestion v in e.SuggestionList)
                TotalLength += (v.ToString() ?? "").Length + 4;

            // The threshold is read from settings on every call, and a total equal to it rejects
            // the list box.
            return TotalLength < AppHost.ActionRunner.Settings.Common.GUI.HorizontalListBoxThreshold;
        }
    }
}
