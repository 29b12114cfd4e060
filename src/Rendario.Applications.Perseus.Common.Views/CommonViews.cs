using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Rendario.Applications.Perseus.Plugin.Interfaces;

[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]

namespace Rendario.Applications.Perseus.Common.Views
{
    /// <summary>
    /// Window with the program's own chrome (Themes/Generic.xaml): caption with the title and
    /// minimize, restore and close buttons. Owned windows hide minimize and restore unless asked;
    /// a window nobody owns (the main window) shows them.
    /// </summary>
    public class WindowBase : Window
    {
        public static readonly DependencyProperty RestoreButtonVisibilityProperty = DependencyProperty.Register(
            nameof(RestoreButtonVisibility), typeof(Visibility), typeof(WindowBase), new PropertyMetadata(Visibility.Collapsed));

        public static readonly DependencyProperty MinimizeButtonVisibilityProperty = DependencyProperty.Register(
            nameof(MinimizeButtonVisibility), typeof(Visibility), typeof(WindowBase), new PropertyMetadata(Visibility.Collapsed));

        static WindowBase()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(WindowBase), new FrameworkPropertyMetadata(typeof(WindowBase)));
        }

        public WindowBase()
        {
            CommandBindings.Add(new CommandBinding(SystemCommands.CloseWindowCommand, (s, e) => SystemCommands.CloseWindow(this)));
            CommandBindings.Add(new CommandBinding(SystemCommands.MinimizeWindowCommand, (s, e) => SystemCommands.MinimizeWindow(this)));
            CommandBindings.Add(new CommandBinding(SystemCommands.RestoreWindowCommand, (s, e) =>
            {
                if (WindowState == WindowState.Maximized)
                {
                    SystemCommands.RestoreWindow(this);
                }
                else
                {
                    SystemCommands.MaximizeWindow(this);
                }
            }));
        }

        public Visibility RestoreButtonVisibility
        {
            get { return (Visibility)GetValue(RestoreButtonVisibilityProperty); }
            set { SetValue(RestoreButtonVisibilityProperty, value); }
        }

        public Visibility MinimizeButtonVisibility
        {
            get { return (Visibility)GetValue(MinimizeButtonVisibilityProperty); }
            set { SetValue(MinimizeButtonVisibilityProperty, value); }
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            if (Owner == null)
            {
                ShowUnlessSet(RestoreButtonVisibilityProperty);
                ShowUnlessSet(MinimizeButtonVisibilityProperty);
            }

            base.OnSourceInitialized(e);
        }

        private void ShowUnlessSet(DependencyProperty property)
        {
            if (ReadLocalValue(property) == DependencyProperty.UnsetValue)
            {
                SetCurrentValue(property, Visibility.Visible);
            }
        }

        internal static Window MainWindowIfShown()
        {
            var window = Application.Current?.MainWindow;
            return window != null && window.IsVisible ? window : null;
        }

        internal void PlaceOver(Window owner)
        {
            Owner = owner;
            WindowStartupLocation = owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen;
        }
    }

    /// <summary>
    /// A ToolBar that takes keyboard focus: WPF's ToolBar is neither focusable nor outside its own
    /// focus scope, so Focus() on it could not pull focus away from the viewer.
    /// </summary>
    public class WorkaroundToolBar : ToolBar
    {
        public WorkaroundToolBar()
        {
            Focusable = true;
            FocusManager.SetIsFocusScope(this, false);
        }
    }

    /// <summary>Asks for one line of text, bound to the DataContext's EnteredText; OK sets DialogResult true.</summary>
    public partial class SimplePromptDialog : WindowBase
    {
        public SimplePromptDialog()
        {
            InitializeComponent();
            PlaceOver(MainWindowIfShown());
        }

        public string PromptText
        {
            get { return Prompt.Text; }
            set { Prompt.Text = value; }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            EnteredTextBox.Focus();
            EnteredTextBox.SelectAll();
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }

    /// <summary>Merges the plug-ins' menu items into a menu after the Separator named by each item's Tag (Maps' processor does it).</summary>
    public static class PerseusMenuProcessor
    {
        public static void SetMenuPluginContainer(IMenuPluginContainer container)
        {
            Maps.Plugins.Views.Utilities.PerseusMenuProcessor.SetMenuPluginContainer(container as Maps.Plugins.Interfaces.Services.IMenuPluginContainer);
        }

        public static void ProcessMenu(Menu menu)
        {
            Maps.Plugins.Views.Utilities.PerseusMenuProcessor.ProcessMenu(menu);
        }
    }
}
