using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Rendario.Applications.Perseus.ViewModels;

namespace Rendario.Applications.Perseus.Views
{
    internal static class Ui
    {
        public static T Bind<T>(this T element, DependencyProperty property, string path, BindingMode mode = BindingMode.Default) where T : FrameworkElement
        {
            element.SetBinding(property, new Binding(path) { Mode = mode, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
            return element;
        }

        public static TextBlock Text(string path) => new TextBlock { TextWrapping = TextWrapping.Wrap, MaxWidth = 480 }.Bind(TextBlock.TextProperty, path, BindingMode.OneWay);

        public static TextBlock Label(string text) => new TextBlock { Text = text, Margin = new Thickness(0, 6, 0, 2) };

        public static TextBox Edit(string path) => new TextBox { MinWidth = 120 }.Bind(TextBox.TextProperty, path, BindingMode.TwoWay);

        public static CheckBox Check(string content, string path) => new CheckBox { Content = content, Margin = new Thickness(0, 6, 0, 0) }.Bind(CheckBox.IsCheckedProperty, path, BindingMode.TwoWay);

        public static ComboBox Combo(string items, string selected) =>
            new ComboBox().Bind(ItemsControl.ItemsSourceProperty, items).Bind(Selector(), selected, BindingMode.TwoWay);

        public static ListBox List(string items, string selected)
        {
            var list = new ListBox { MinHeight = 120, MinWidth = 240 }.Bind(ItemsControl.ItemsSourceProperty, items);
            return selected == null ? list : list.Bind(Selector(), selected, BindingMode.TwoWay);
        }

        public static Button Button(string content, string command) => new Button { Content = content, MinWidth = 75, Margin = new Thickness(4, 2, 0, 2) }.Bind(System.Windows.Controls.Button.CommandProperty, command);

        public static Button Button(string content, Action click, bool isDefault = false, bool isCancel = false)
        {
            var button = new Button { Content = content, MinWidth = 75, Margin = new Thickness(4, 2, 0, 2), IsDefault = isDefault, IsCancel = isCancel };
            button.Click += (s, e) => click();
            return button;
        }

        public static StackPanel Row(params UIElement[] children) => Panel(Orientation.Horizontal, children);

        public static StackPanel Stack(params UIElement[] children)
        {
            var panel = Panel(Orientation.Vertical, children);
            panel.Margin = new Thickness(8);
            return panel;
        }

        private static StackPanel Panel(Orientation orientation, UIElement[] children)
        {
            var panel = new StackPanel { Orientation = orientation };
            foreach (var child in children)
            {
                panel.Children.Add(child);
            }

            return panel;
        }

        private static DependencyProperty Selector() => System.Windows.Controls.Primitives.Selector.SelectedItemProperty;
    }

    public class DialogView : UserControl
    {
        public event EventHandler ViewDone;

        protected void Done() => ViewDone?.Invoke(this, EventArgs.Empty);

        protected void DoneIf(bool ok)
        {
            if (ok)
            {
                Done();
            }
        }

        protected void Show(UIElement content, params UIElement[] buttons)
        {
            var row = Ui.Row(buttons);
            row.HorizontalAlignment = HorizontalAlignment.Right;
            row.Margin = new Thickness(0, 10, 0, 0);
            Content = Ui.Stack(content, row);
        }
    }

    /// <summary>A panel of the main window: with the main view model as DataContext its content shows the part named by path.</summary>
    public class PanelView : UserControl
    {
        protected void Show(FrameworkElement content, Func<string> path)
        {
            Content = content;
            DataContextChanged += (s, e) =>
            {
                if (DataContext is MainWindowViewModel)
                {
                    content.SetBinding(DataContextProperty, new Binding(path()));
                }
                else
                {
                    content.ClearValue(DataContextProperty);
                }
            };
        }
    }
}
