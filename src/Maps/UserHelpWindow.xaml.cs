/*
 * Modal help window hosting a CefSharp browser with back, forward and print buttons. The static
 * CefSharp initializer runs before InitializeComponent creates the browser control. The request
 * handler is attached afterwards, and each loading state change updates the navigation buttons so
 * they are enabled only when the browser can go that way.
 */
using System.Windows;
using WpfTranslationLibrary;
using CefSharp;

namespace Maps
{
    /// <summary>
    /// Interaction logic for UserHelpWindow.xaml
    /// </summary>
    public partial class UserHelpWindow : TranslationModal
    {
        public UserHelpWindow()
        {
            Handlers.CefSharpInitializerStaticHandler.Initialize();

            InitializeComponent();

            cefBrowser.RequestHandler = new Handlers.HelpWindowRequestHandler();

            cefBrowser.LoadingStateChanged += CefBrowser_LoadingStateChanged;
        }

        private delegate void InvokeDelegate();

        private void CefBrowser_LoadingStateChanged(object sender, LoadingStateChangedEventArgs e)
        {
            // CefSharp raises this event off the UI thread, so the button updates are posted to
            // the dispatcher.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Render, new InvokeDelegate(() =>
            {
                GoBackButton.IsEnabled = e.CanGoBack;
                GoForwardButton.IsEnabled = e.CanGoForward;
            }));
        }

        private void GoBack_Click(object sender, RoutedEventArgs e)
        {
            // Checked again on click, since the browser state may have changed since the buttons
            // were last updated.
            if (cefBrowser.CanGoBack)
            {
                cefBrowser.Back();
            }
        }

        private void GoForward_Click(object sender, RoutedEventArgs e)
        {
            if (cefBrowser.CanGoForward)
            {
                cefBrowser.Forward();
            }
        }

        private void Print_Click(object sender, RoutedEventArgs e)
        {
            cefBrowser.Print();
        }
    }
}
