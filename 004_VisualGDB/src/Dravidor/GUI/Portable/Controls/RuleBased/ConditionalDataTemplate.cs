/*
 * Lets a data template decide whether it fits an item, checking the item's string form against
 * ExpectedValue and its runtime type against DataType; the list type holds such templates.
 */
using System;
using System.Collections.Generic;
using System.Windows;

namespace Dravidor.GUI.Portable.Controls.RuleBased
{
    public class ConditionalDataTemplate : DataTemplate
    {
        public string ExpectedValue { get; set; }

        public virtual bool IsMatch(object item, DependencyObject container)
        {
            var text = ExpectedValue;
            // A null item never matches a set ExpectedValue, because its string form is then null.
            if (text != null && item?.ToString() != text)
                return false;

            // A DataType that is unset or not a Type places no restriction on the item.
            if (DataType is Type type)
            {
                if (item != null && type.IsAssignableFrom(item.GetType()))
                    return true;
                return false;
            }

            return true;
        }
    }

    public class ConditionalDataTemplateCollection : List<ConditionalDataTemplate>
    {
    }
}
