/*
 * Picks the layer-control template for a view model by its type, looking it up by resource key
 * from the container element; null items and items of none of the listed types get the
 * NoLayerControl template.
 */
using System.Windows;
using System.Windows.Controls;
using Rendario.Applications.Perseus.ViewModels;
using Rendario.Applications.Perseus.ViewModels.LayerControlViewModels;

namespace Rendario.Applications.Perseus.MainWindow
{
    public class TileSetControlDataTemplateSelector : DataTemplateSelector
    {
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            var viewElement = container as FrameworkElement;

            // The type checks run in order and the first match wins, so an item matching several
            // checks gets the earliest template.
            if (viewElement != null && item != null)
            {
                if (item is TileSetControlViewModel)
                {
                    // FindResource searches from the container up through its ancestors and the
                    // application resources; the as-cast yields null if the found resource is not
                    // a DataTemplate.
                    return viewElement.FindResource("TileSetTabControl") as DataTemplate;
                }

                if (item is AnnotationViewModel)
                {
                    return viewElement.FindResource("AnnotationControl") as DataTemplate;
                }

                if (item is HolderLayerViewModel)
                {
                    return viewElement.FindResource("HolderControl") as DataTemplate;
                }

                if (item is HolderFiducialLayerViewModel)
                {
                    return viewElement.FindResource("HolderFiducialControl") as DataTemplate;
                }

                if (item is ImageEditControlViewModel)
                {
                    return viewElement.FindResource("ImageEditControl") as DataTemplate;
                }

                if (item is GroupEditControlViewModel)
                {
                    return viewElement.FindResource("GroupEditControl") as DataTemplate;
                }
            }

            return viewElement.FindResource("NoLayerControl") as DataTemplate;
        }
    }
}
