/*
 * Keeps mailto links and PDF documents from loading inside an embedded Chromium browser and opens
 * them in external applications instead. OnBeforeResourceLoad cancels those requests, launches the
 * URL as requested through the shell, and for PDFs records the native window handle of the
 * requesting browser. OnRenderViewReady waits briefly and sends WM_CLOSE to a browser window whose
 * handle was recorded. The remaining callbacks return false or do nothing.
 */
using System.Diagnostics;
using System.Collections.Generic;
using System.Threading.Tasks;
using System;
using System.Security.Cryptography.X509Certificates;
using CefSharp;
using CefSharp.Wpf;

namespace Maps.Handlers
{
    public class HelpWindowRequestHandler : IRequestHandler, IResourceRequestHandler
    {
        /// <summary>
        /// Native window handles of browsers that requested a PDF, added in OnBeforeResourceLoad
        /// and removed in OnRenderViewReady. Each removal takes out one matching entry, so a handle
        /// added twice stays listed until removed twice.
        /// </summary>
        private List<IntPtr> browsersToClose = new List<IntPtr>();
        /// <summary>
        /// How long OnRenderViewReady waits before reading the window handle and checking the list.
        /// </summary>
        const int delayBeforeClosingWindowInMillis = 100;

        public bool GetAuthCredentials(IWebBrowser chromiumWebBrowser, IBrowser browser, string originUrl, bool isProxy, string host, int port, string realm, string scheme, IAuthCallback callback)
        {
            return false;
        }

        public IResourceRequestHandler GetResourceRequestHandler(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request, bool isNavigation, bool isDownload, string requestInitiator, ref bool disableDefaultHandling)
        {
            // Returning this routes every resource request, whatever its frame or kind, to this
            // object's resource callbacks, including OnBeforeResourceLoad.
            return this;
        }

        public bool OnBeforeBrowse(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request, bool userGesture, bool isRedirect)
        {
            return false;
        }

        public CefReturnValue OnBeforeResourceLoad(IWebBrowser browserControl, IBrowser browser, IFrame frame, IRequest request, IRequestCallback callback)
        {
            // Lower-cased so the scheme and extension tests ignore case; the URL as requested is
            // what gets launched.
            string url = request.Url.ToLower();

            // The mail client is started only when the text parses as an absolute URI with the
            // mailto scheme; either way the request is cancelled, so the browser never navigates
            // to it.
            if (url.StartsWith("mailto:"))
            {
                if (Uri.TryCreate(url, UriKind.Absolute, out var mailUri) && mailUri.Scheme == Uri.UriSchemeMailto)
                {
                    Process.Start(request.Url);
                }
                return CefReturnValue.Cancel;
            }
            else if (url.EndsWith(".pdf"))
            {
                if (IsPdfDocumentUrl(url))
                {
                    lock (browsersToClose)
                    {
                        // The handle is recorded before the document is launched, so
                        // OnRenderViewReady can find it and close that browser's window.
                        browsersToClose.Add(browser.GetHost().GetWindowHandle());
                    }
                    Process.Start(request.Url);
                }
                return CefReturnValue.Cancel;
            }
            else
            {
                // Any other URL loads normally in the browser.
                return CefReturnValue.Continue;
            }
        }

        /// <summary>
        /// Accepts only absolute http, https or file URIs with no query and no fragment whose path
        /// ends in .pdf, ignoring case. Text that does not parse gives false.
        /// </summary>
        private static bool IsPdfDocumentUrl(string url)
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
            {
                return false;
            }
            bool isDocumentScheme = uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeFile;
            return isDocumentScheme
                && string.IsNullOrEmpty(uri.Query)
                && string.IsNullOrEmpty(uri.Fragment)
                && uri.AbsolutePath.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase);
        }

        public bool OnCertificateError(IWebBrowser browserControl, IBrowser browser, CefErrorCode errorCode, string requestUrl, ISslInfo sslInfo, IRequestCallback callback)
        {
            return false;
        }

        public void OnDocumentAvailableInMainFrame(IWebBrowser chromiumWebBrowser, IBrowser browser)
        {
        }

        public bool OnOpenUrlFromTab(IWebBrowser browserControl, IBrowser browser, IFrame frame, string targetUrl, WindowOpenDisposition targetDisposition, bool userGesture)
        {
            return false;
        }

        public void OnPluginCrashed(IWebBrowser browserControl, IBrowser browser, string pluginPath)
        {
        }

        public bool OnProtocolExecution(IWebBrowser browserControl, IBrowser browser, string url)
        {
            return false;
        }

        public bool OnQuotaRequest(IWebBrowser browserControl, IBrowser browser, string originUrl, long newSize, IRequestCallback callback)
        {
            return false;
        }

        public void OnRenderProcessTerminated(IWebBrowser browserControl, IBrowser browser, CefTerminationStatus status)
        {
        }

        public void OnRenderViewReady(IWebBrowser browserControl, IBrowser browser)
        {
            // This runs for every browser whose render view becomes ready; a browser whose handle
            // was never recorded is left open.
            Task.Delay(TimeSpan.FromMilliseconds(delayBeforeClosingWindowInMillis)).ContinueWith(o =>
            {
                var windowHandle = browser.GetHost().GetWindowHandle();

                // Runs on a thread-pool task, off the CEF thread that adds to the list, so both lock
                // it; the window is closed outside the lock, as its thread may be waiting for it.
                bool toClose;
                lock (browsersToClose)
                {
                    toClose = browsersToClose.Remove(windowHandle);
                }
                if (toClose)
                {
                    // SendMessage is synchronous, so this task waits until the window has handled
                    // the close message.
                    WinProc.NativeMethods.SendMessage(windowHandle, WinProc.NativeMethods.WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
                }
            });
        }

        public void OnResourceRedirect(IWebBrowser browserControl, IBrowser browser, IFrame frame, IRequest request, ref string newUrl)
        {
        }

        public bool OnResourceResponse(IWebBrowser browserControl, IBrowser browser, IFrame frame, IRequest request, IResponse response)
        {
            return false;
        }

        public bool OnSelectClientCertificate(IWebBrowser chromiumWebBrowser, IBrowser browser, bool isProxy, string host, int port, X509Certificate2Collection certificates, ISelectClientCertificateCallback callback)
        {
            return false;
        }
    }
}
