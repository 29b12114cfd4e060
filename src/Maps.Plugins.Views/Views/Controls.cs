using System;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace Maps.Plugins.Views
{
    public static class VisualTreeExtensions
    {
        /// <summary>The nearest visual ancestor of type T, or null.</summary>
        public static T GetVisualAncestor<T>(this DependencyObject element) where T : DependencyObject
        {
            var current = element == null ? null : Parent(element);
            while (current != null && !(current is T))
            {
                current = Parent(current);
            }

            return current as T;
        }

        /// <summary>The first descendant of type T named childName (any T when the name is empty), template parts included.</summary>
        public static T FindChild<T>(this DependencyObject parent, string childName) where T : DependencyObject
        {
            if (parent == null)
            {
                return null;
            }

            for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is T match && (string.IsNullOrEmpty(childName) || (child as FrameworkElement)?.Name == childName))
                {
                    return match;
                }

                var found = child.FindChild<T>(childName);
                if (found != null)
                {
                    return found;
                }
            }

            return null;
        }

        // Content elements (Run, Hyperlink) are not visuals: they climb through the logical tree.
        private static DependencyObject Parent(DependencyObject element)
        {
            return element is Visual ? VisualTreeHelper.GetParent(element) : LogicalTreeHelper.GetParent(element);
        }
    }

    /// <summary>A ToolBar that takes the application's ToolBar style (implicit styles skip subclasses), without the grip,
    /// and whose overflow button shows only when items overflow.</summary>
    public class WorkaroundToolBar : ToolBar
    {
        public WorkaroundToolBar()
        {
            SetResourceReference(StyleProperty, typeof(ToolBar));
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            if (GetTemplateChild("ToolBarThumb") is FrameworkElement thumb)
            {
                thumb.Visibility = Visibility.Collapsed;
            }

            UpdateOverflowButton();
        }

        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            if (e.Property == HasOverflowItemsProperty)
            {
                UpdateOverflowButton();
            }
        }

        private void UpdateOverflowButton()
        {
            if (GetTemplateChild("OverflowGrid") is FrameworkElement overflow)
            {
                overflow.Visibility = HasOverflowItems ? Visibility.Visible : Visibility.Collapsed;
            }
        }
    }

    /// <summary>A settings tab given to IUIPopulationService: its view and header (the plug-in id and view model are the caller's).</summary>
    public class SettingsTabControlPlugin
    {
        public SettingsTabControlPlugin(FrameworkElement view, Guid pluginId, string headerTranslationKey, object viewModel)
        {
            View = view;
            Header = TitleText.FromKey(headerTranslationKey);
        }

        public FrameworkElement View { get; }

        /// <summary>"SettingsTab.Application" reads "Application".</summary>
        public string Header { get; }
    }

    /// <summary>Turns translation keys into readable text; plain text stays as it is.</summary>
    internal static class TitleText
    {
        /// <summary>"TileSetTemplatesView.Title" reads "Tile Set Templates"; "SettingsTab.Stitching" reads "Stitching".</summary>
        public static string FromKey(string text)
        {
            if (string.IsNullOrEmpty(text) || text.Contains(" ") || !text.Contains("."))
            {
                return text;
            }

            var parts = text.Split('.');
            var name = parts[parts.Length - 1] == "Title" && parts.Length > 1 ? parts[parts.Length - 2] : parts[parts.Length - 1];
            if (name.EndsWith("View") && name.Length > 4)
            {
                name = name.Substring(0, name.Length - 4);
            }

            return Regex.Replace(name, "(?<=[a-z0-9])(?=[A-Z])|(?<=[A-Z])(?=[A-Z][a-z])", " ");
        }
    }
}

namespace Maps.Plugins.Views.Converters
{
    public class VisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is bool visible && visible ? Visibility.Visible : Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is Visibility visibility && visibility == Visibility.Visible;
        }
    }
}
