// Stand-in for the CefSharp embedded browser (namespace CefSharp.Wpf): a browser control hosting WPF's own WebBrowser.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;

namespace CefSharp.Wpf
{
    public class CefSettings
    {
        internal bool GpuRendering = true;

        public bool WindowlessRenderingEnabled { get; set; }

        /// <summary>
        /// Here this only clears a flag that nothing in this stub reads; CefSharp's method adds
        /// command-line switches that turn off the GPU for off-screen rendering.
        /// </summary>
        public void SetOffScreenRenderingBestPerformanceArgs()
        {
            GpuRendering = false;
        }
    }

    public class ChromiumWebBrowser : ContentControl, IWebBrowser, IBrowser, IBrowserHost
    {
        public static readonly DependencyProperty AddressProperty = DependencyProperty.Register(
            "Address", typeof(string), typeof(ChromiumWebBrowser),
            new PropertyMetadata(null, (d, e) => ((ChromiumWebBrowser)d).Load((string)e.NewValue)));

        private readonly WebBrowser browser = new WebBrowser();

        public ChromiumWebBrowser()
        {
            Content = browser;
            browser.Navigating += Browser_Navigating;
            browser.LoadCompleted += (s, e) =>
                LoadingStateChanged?.Invoke(this, new LoadingStateChangedEventArgs(browser.CanGoBack, browser.CanGoForward));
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

        public void Back() => browser.GoBack();

        public void Forward() => browser.GoForward();

        public void Print()
        {
            if (browser.Document != null)
            {
                browser.InvokeScript("print");
            }
        }

        private void Load(string url)
        {
            if (!string.IsNullOrEmpty(url))
            {
                browser.Navigate(new Uri(url, UriKind.Absolute));
            }
        }

        // Each page or document the browser is about to load is first offered to the request handler.
        private void Browser_Navigating(object sender, NavigatingCancelEventArgs e)
        {
            var handler = RequestHandler;
            if (handler != null && e.Uri != null)
            {
                var request = new Request(e.Uri.AbsoluteUri);
                var disableDefaultHandling = false;
                // Only navigations of the hosted WebBrowser reach the handler here, with null
                // frame and callback; CefSharp asks it about each resource request.
                e.Cancel = handler.GetResourceRequestHandler(this, this, null, request, true, false, null, ref disableDefaultHandling)
                    ?.OnBeforeResourceLoad(this, this, null, request, null) == CefReturnValue.Cancel;
            }
        }

        IBrowserHost IBrowser.GetHost() => this;

        IntPtr IBrowserHost.GetWindowHandle() => browser.Handle;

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
