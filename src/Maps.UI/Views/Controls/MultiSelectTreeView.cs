using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Maps.UI.Views.Controls
{
    /// <summary>
    /// A TreeView where Ctrl+click adds an item to SelectedItems or takes it out and a plain click
    /// selects that item alone; each selected item's container gets IsItemSelected for styling.
    /// </summary>
    public class MultiSelectTreeView : TreeView
    {
        public static readonly DependencyProperty IsItemSelectedProperty = DependencyProperty.RegisterAttached("IsItemSelected", typeof(bool),
            typeof(MultiSelectTreeView), new PropertyMetadata(false));

        public MultiSelectTreeView()
        {
            AddHandler(PreviewMouseLeftButtonDownEvent, new MouseButtonEventHandler(OnItemClicked), true);
        }

        public ObservableCollection<object> SelectedItems { get; } = new ObservableCollection<object>();

        public static bool GetIsItemSelected(DependencyObject item) => (bool)item.GetValue(IsItemSelectedProperty);

        public static void SetIsItemSelected(DependencyObject item, bool value) => item.SetValue(IsItemSelectedProperty, value);

        private void Mark(ItemsControl parent)
        {
            foreach (var item in parent.Items)
            {
                if (parent.ItemContainerGenerator.ContainerFromItem(item) is TreeViewItem container)
                {
                    SetIsItemSelected(container, SelectedItems.Contains(item));
                    Mark(container);
                }
            }
        }

        private void OnItemClicked(object sender, MouseButtonEventArgs e)
        {
            var source = e.OriginalSource as DependencyObject;
            while (source != null && !(source is TreeViewItem))
            {
                source = source is Visual ? VisualTreeHelper.GetParent(source) : LogicalTreeHelper.GetParent(source);
            }

            if (source is TreeViewItem container && !(e.OriginalSource is System.Windows.Controls.Primitives.ToggleButton))
            {
                var item = ItemsControlFromItemContainer(container).ItemContainerGenerator.ItemFromContainer(container);
                var add = !SelectedItems.Contains(item);
                if ((Keyboard.Modifiers & ModifierKeys.Control) == 0)
                {
                    SelectedItems.Clear();
                    add = true;
                }

                if (add) SelectedItems.Add(item);
                else SelectedItems.Remove(item);
                Mark(this);
            }
        }
    }
}
