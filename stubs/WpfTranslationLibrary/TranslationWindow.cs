// Stand-in for the in-house translation and window library: windows with a caption template whose buttons call virtual handlers.
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

namespace WpfTranslationLibrary
{
    public class TranslationWindow : Window
    {
        public TranslationWindow()
        {
            // The caption style comes from the dictionary TranslationStyles.LoadStyle merges.
            SetResourceReference(StyleProperty, typeof(TranslationWindow));
            Loaded += Window_Loaded;
        }

        public virtual void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Language = XmlLanguage.GetLanguage(CultureInfo.CurrentUICulture.IetfLanguageTag);
        }

        public virtual void UUIWindowClose(object sender, RoutedEventArgs e)
        {
            Close();
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            OnClick("PART_WindowMinimize", (s, e) => WindowState = WindowState.Minimized);
            OnClick("PART_WindowMaximize", (s, e) => WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized);
            OnClick("PART_WindowClose", UUIWindowClose);
        }

        private void OnClick(string part, RoutedEventHandler handler)
        {
            if (GetTemplateChild(part) is Button button)
            {
                button.Click += handler;
            }
        }
    }

    public class TranslationModal : TranslationWindow
    {
        // A dialog is closed, not minimised or maximised: only the close button stays in its caption.
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            foreach (var part in new[] { "PART_WindowMinimize", "PART_WindowMaximize" })
            {
                if (GetTemplateChild(part) is UIElement button)
                {
                    button.Visibility = Visibility.Collapsed;
                }
            }
        }
    }
}
