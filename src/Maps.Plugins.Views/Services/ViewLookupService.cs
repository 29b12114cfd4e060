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
            Register(views, typeof(TViewModel), factory);
        }

        public void RegisterDialogView<TViewModel>(Func<Window> factory)
        {
            Register(dialogViews, typeof(TViewModel), factory);
        }

        public FrameworkElement CreateView(object viewModel)
        {
            return Create(views, viewModel);
        }

        public Window CreateDialogView(object viewModel)
        {
            return Create(dialogViews, viewModel);
        }

        private static void Register<T>(Dictionary<Type, Func<T>> map, Type viewModelType, Func<T> factory)
        {
            if (factory == null)
            {
                throw new ArgumentNullException(nameof(factory));
            }

            lock (map)
            {
                map[viewModelType] = factory;
            }
        }

        private static T Create<T>(Dictionary<Type, Func<T>> map, object viewModel) where T : FrameworkElement
        {
            if (viewModel == null)
            {
                return null;
            }

            Func<T> factory = null;
            lock (map)
            {
                for (var type = viewModel.GetType(); type != null && factory == null; type = type.BaseType)
                {
                    map.TryGetValue(type, out factory);
                }
            }

            var view = factory?.Invoke();
            if (view != null)
            {
                view.DataContext = viewModel;
            }

            return view;
        }
    }
}
