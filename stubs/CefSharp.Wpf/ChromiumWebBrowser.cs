// Stand-in for the CefSharp embedded browser (namespace CefSharp.Wpf): a browser control hosting WPF's own WebBrowser.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;

namespace CefSharp.Wpf
{
    public class CefSettings : CefSettingsBase
    {
    }

    public class ChromiumWebBrowser : ContentControl, IWebBrowser, IBrowser, IBrowserHost
    {
        public static readonly DependencyProperty AddressProperty = DependencyProperty.Register(
            "Address", typeof(string), typeof(ChromiumWebBrowser),
            new PropertyMetadata(null, (d, e) => ((ChromiumWebBrowser)d).Load((string)e.NewValue)));

        private readonly WebBrowser browser = new WebBrowser();
        private bool renderViewReady;

        public ChromiumWebBrowser()
        {
            Content = browser;
            browser.Navigating += Browser_Navigating;
            browser.LoadCompleted += Browser_LoadCompleted;
        }

        public event EventHandler<LoadingStateChangedEventArgs> LoadingStateChanged;

        public string Address
        {
            get { return (string)GetValue(AddressProperty); }
            set { SetValue(AddressProperty, value); }
        }

        public IRequestHandler RequestHandler { get; set; }

        public bool CanGoBack => browser.CanGoBack;

        public bool CanGoForward => browser.CanGoForward;

        private void Load(string url)
        {
            if (!string.IsNullOrEmpty(url))
            {
                browser.Navigate(new Uri(url, UriKind.Absolute));
            }
        }

        private void Browser_Navigating(object sender, NavigatingCancelEventArgs e)
        {
            var handler = RequestHandler;
            if (handler != null && e.Uri != null)
            {
                var request = new Request(e.Uri.AbsoluteUri);
                var disableDefaultHandling = false;
                e.Cancel = handler.OnBeforeBrowse(this, this, null, request, false, false)
                    || handler.GetResourceRequestHandler(this, this, null, request, true, false, null, ref disableDefaultHandling)
                        ?.OnBeforeResourceLoad(this, this, null, request, null) == CefReturnValue.Cancel;
            }
            if (!e.Cancel)
            {
                RaiseLoadingStateChanged();
            }
        }

        private void Browser_LoadCompleted(object sender, NavigationEventArgs e)
        {
            RaiseLoadingStateChanged();
            // The render view is created once per browser, so it is reported after the first page only.
            if (!renderViewReady)
            {
                renderViewReady = true;
                RequestHandler?.OnRenderViewReady(this, this);
            }
        }

        private void RaiseLoadingStateChanged()
        {
            LoadingStateChanged?.Invoke(this, new LoadingStateChangedEventArgs(browser.CanGoBack, browser.CanGoForward));
        }

        IBrowser IWebBrowser.GetBrowser() => this;

        IBrowserHost IBrowser.GetHost() => this;

        void IBrowser.GoBack() => browser.GoBack();

        void IBrowser.GoForward() => browser.GoForward();

        IntPtr IBrowserHost.GetWindowHandle() => browser.Handle;

        void IBrowserHost.Print()
        {
            if (browser.Document != null)
            {
                browser.InvokeScript("print");
            }
        }

        private class Request : IRequest
        {
            public Request(string url)
            {
                Url = url;
            }

            public string Url { get; }
        }
    }
}
