/*
 * Gives AnnotationToolTipViewModel items the AnnotationToolTip template found from the container
 * element.
 */
using System.Windows;
using System.Windows.Controls;
using Rendario.Applications.Perseus.ViewModels;

namespace Rendario.Applications.Perseus.MainWindow
{
    public class ToolTipTemplateSelector : DataTemplateSelector
    {
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            var viewElement = container as FrameworkElement;

            if (viewElement != null && item != null && item is AnnotationToolTipViewModel)
            {
                return viewElement.FindResource("AnnotationToolTip") as DataTemplate;
            }

            // Every other item, and any null item or non-FrameworkElement container, gets no
            // template from this selector.
            return null;
        }
    }       
}
