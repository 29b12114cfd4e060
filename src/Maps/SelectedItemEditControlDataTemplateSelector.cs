/*
 * Picks the WPF data template for a main tab item from the type of its content view model and
 * looks the template up by key from the container element. The base selector maps each known
 * content type to a fixed key and falls back to a no-layer template for any other type. The header
 * selector first gives angle and line measurements their own templates, then reuses the base
 * mapping with "_header" added to each key by its FindResource override. Items that are not tab
 * view models, and containers that are not FrameworkElements, get null and an error log.
 */
using System.Windows;
using System.Windows.Controls;
using Maps.Plugins.Services;
using Maps.UI.ViewModels;

namespace Maps
{
    public class SelectedItemEditControlDataTemplateSelector : DataTemplateSelector
    {
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            var element = container as FrameworkElement;

            // A null item or a container that is not a FrameworkElement goes straight to the null
            // return.
            if (element != null && item != null)
            {
                var tabItem = item as MainTabControlTabItemViewModel;

                // A non-null item of any other type also ends at the null return.
                if (tabItem != null)
                {
                    // The checks run in this order and the first type that matches picks the key,
                    // which matters only for a view model that matches more than one type.
                    if (tabItem.ContentViewModel is PluginLayerEditControlViewModel)
                    {
                        return FindResource(element, "PluginControlTemplate");
                    }

                    if (tabItem.ContentViewModel is MeasurementViewModel)
                    {
                        return FindResource(element, "MeasurementControl");
                    }

                    if (tabItem.ContentViewModel is FontFormatTabViewModel)
                    {
                        return FindResource(element, "FontFormatTabViewModel");
                    }

                    if(tabItem.ContentViewModel is AnnotationViewModel)
                    {
                        return FindResource(element, "AnnotationControl");
                    }

                    if (tabItem.ContentViewModel is GridSquaresViewModel)
                    {
                        return FindResource(element, "GridSquaresControl");
                    }

                    if (tabItem.ContentViewModel is HolderLayerViewModel)
                    {
                        return FindResource(element, "HolderControl");
                    }

                    if (tabItem.ContentViewModel is ImageEditControlViewModel)
                    {
                        return FindResource(element, "ImageEditControl");
                    }

                    if (tabItem.ContentViewModel is GroupEditControlViewModel)
                    {
                        return FindResource(element, "GroupEditControl");
                    }

                    if (tabItem.ContentViewModel is OverviewViewerControlViewModel)
                    {
                        return FindResource(element, "OverviewTabControl");
                    }

                    if (tabItem.ContentViewModel is MultiChannelCorrelationViewModel)
                    {
                        return FindResource(element, "VisualizationControl");
                    }

                    // Calls the element's FindResource directly, not the virtual helper, so the
                    // header selector also gets the plain NoLayerControl key with no suffix.
                    return element.FindResource("NoLayerControl") as DataTemplate;
                }
            }

            // Not a selected layer item (group layer fx), return null.
            Log.Error("No template resource found while selecting template.");

            return null;
        }

        /// <summary>
        /// Overridable so that a derived selector can change the key. WPF's FindResource throws
        /// when the key is missing, and the as-cast gives null when the resource is not a
        /// DataTemplate.
        /// </summary>
        protected virtual DataTemplate FindResource(FrameworkElement element, string resourceName)
        {
            return element.FindResource(resourceName) as DataTemplate;
        }
    }

    public class TabHeaderDataTemplateSelector : SelectedItemEditControlDataTemplateSelector
    {
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            var tabItem = item as MainTabControlTabItemViewModel;
            if (tabItem != null)
            {
                var element = container as FrameworkElement;
                if (element != null)
                {
                    // Measurement types other than angle and line fall through to the base
                    // mapping, which then resolves MeasurementControl_header.
                    if (tabItem.ContentViewModel is MeasurementViewModel measurement)
                    {
                        // For example, an angle measurement resolves to
                        // AngleMeasurementControl_header through the override below.
                        if(measurement.CurrentMeasurementLayer.MeasurementType == Rendario.Applications.Perseus.Project.MeasurementType.Angle)
                        {
                            return FindResource(element, "AngleMeasurementControl");
                        }

                        if (measurement.CurrentMeasurementLayer.MeasurementType == Rendario.Applications.Perseus.Project.MeasurementType.Line)
                        {
                            return FindResource(element, "LineMeasurementControl");
                        }                        
                    }                    
                }
            }
            return base.SelectTemplate(item, container);
        }

        /// <summary>
        /// For example, GridSquaresControl becomes GridSquaresControl_header.
        /// </summary>
        protected override DataTemplate FindResource(FrameworkElement element, string resourceName)
        {
            return element.FindResource(resourceName + "_header") as DataTemplate;
        }
    }
}
