/*
 * A content control that picks each content item's template in a fixed order. Event handlers go
 * first, then the first ConditionalDataTemplate in DataTemplates whose IsMatch accepts the item,
 * and last the base DataTemplateSelector behaviour. The nested selector is installed in the
 * constructor and keeps a reference to the control. It reads the control's event and list on every
 * selection, so changes to DataTemplates apply at the next selection.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

namespace Dravidor.GUI.Portable.Controls.RuleBased
{
    [ContentProperty(nameof(DataTemplates))]
    public class RuleBasedContentControl : ContentControl
    {
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
        public ConditionalDataTemplateCollection DataTemplates { get; set; } = new ConditionalDataTemplateCollection();

        public RuleBasedContentControl()
        {
            ContentTemplateSelector = new SimpleRuleBasedSelector(this);
        }

        /// <summary>
        /// Asked before the rules; a template that a handler sets wins over them.
        /// </summary>
        public event EventHandler<SelectManualTemplateEventArgs> SelectManualTemplate;

        class SimpleRuleBasedSelector : DataTemplateSelector
        {
            RuleBasedContentControl _Presenter;
            public SimpleRuleBasedSelector(RuleBasedContentControl ruleBasedContentPresenter)
            {
                _Presenter = ruleBasedContentPresenter;
            }

            public override DataTemplate SelectTemplate(object item, DependencyObject container)
            {
                // Fresh args per call; with several handlers, whatever Template the args hold
                // after all of them have run is used.
                var manual = new SelectManualTemplateEventArgs(item);
                _Presenter.SelectManualTemplate?.Invoke(_Presenter, manual);
                if (manual.Template != null)
                    return manual.Template;
                // List order decides overlaps: the earliest matching template wins.
                foreach(var t in _Presenter.DataTemplates)
                    if(t.IsMatch(item, container))
                        return t;
                return base.SelectTemplate(item, container);
            }
        }
    }
}
