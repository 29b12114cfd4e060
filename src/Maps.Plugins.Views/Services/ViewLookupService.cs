using System;
using System.Collections.Generic;
using System.Windows;
using Maps.Plugins.Interfaces.Services.ViewLookupService;

namespace Maps.Plugins.Views.Services.ViewLookupService
{
    /// <summary>Maps view model classes to factories of their views (content views and dialog windows).</summary>
    public class ViewLookupService : IViewLookupService
    {
        private readonly Dictionary<Type, Func<FrameworkElement>> views = new Dictionary<Type, Func<FrameworkElement>>();
        private readonly Dictionary<Type, Func<Window>> dialogViews = new Dictionary<Type, Func<Window>>();

        public void RegisterView<TViewModel>(Func<FrameworkElement> factory)
        {
            views[typeof(TViewModel)] = factory;
        }

        public void RegisterDialogView<TViewModel>(Func<Window> factory)
        {
            dialogViews[typeof(TViewModel)] = factory;
        }

        public FrameworkElement CreateView(object viewModel)
        {
            return Create(views, viewModel);
        }

        public Window CreateDialogView(object viewModel)
        {
            return Create(dialogViews, viewModel);
        }

        private static T Create<T>(Dictionary<Type, Func<T>> map, object viewModel) where T : FrameworkElement
        {
            if (!map.TryGetValue(viewModel.GetType(), out var factory))
            {
                return null;
            }

            var view = factory();
            view.DataContext = viewModel;
            return view;
        }
    }
}
