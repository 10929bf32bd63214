/*
 * Tries each registered factory in registration order and returns the first non-null presenter, or
 * null when none produces one.
 */
using System.Windows;

namespace Dravidor.GUI.Portable.AdvancedEditor.CodeAnnotations
{
    public class CombinedCodeAnnotationPresenterFactory : ICodeAnnotationPresenterFactory, ICodeAnnotationPresenterFactoryCollection
    {
        public void RegisterFactory(ICodeAnnotationPresenterFactory factory)
        {
            _InnerFactories.Add(factory);
        }

        public UIElement CreatePresenter(IPopupHost content)
        {
            foreach (var factory in _InnerFactories)
            {
                var presenter = factory.CreatePresenter(content);
                if (presenter != null)
                    return presenter;
            }
            return null;
        }

        /// <summary>
        /// Starts empty, so CreatePresenter returns null until a factory is registered; duplicates
        /// are kept.
        /// </summary>
        private System.Collections.Generic.List<ICodeAnnotationPresenterFactory> _InnerFactories = new System.Collections.Generic.List<ICodeAnnotationPresenterFactory>();
    }
}
