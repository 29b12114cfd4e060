// Stand-in for the CefSharp embedded browser (namespace CefSharp): the request-handler contract and the calls the help window makes.
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Win32;

namespace CefSharp
{
    public enum CefReturnValue
    {
        Cancel,
        Continue
    }

    public enum CefErrorCode { }

    public enum CefTerminationStatus { }

    public enum WindowOpenDisposition { }

    public interface IAuthCallback { }

    public interface IFrame { }

    public interface IRequestCallback { }

    public interface IResponse { }

    public interface ISelectClientCertificateCallback { }

    public interface ISslInfo { }

    public interface IRequest
    {
        string Url { get; }
    }

    public interface IWebBrowser
    {
        IBrowser GetBrowser();
    }

    public interface IBrowser
    {
        IBrowserHost GetHost();
        void GoBack();
        void GoForward();
    }

    public interface IBrowserHost
    {
        IntPtr GetWindowHandle();
        void Print();
    }

    public interface IResourceRequestHandler
    {
        CefReturnValue OnBeforeResourceLoad(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request, IRequestCallback callback);
    }

    public interface IRequestHandler
    {
        bool GetAuthCredentials(IWebBrowser chromiumWebBrowser, IBrowser browser, string originUrl, bool isProxy, string host, int port, string realm, string scheme, IAuthCallback callback);
        IResourceRequestHandler GetResourceRequestHandler(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request, bool isNavigation, bool isDownload, string requestInitiator, ref bool disableDefaultHandling);
        bool OnBeforeBrowse(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request, bool userGesture, bool isRedirect);
        bool OnCertificateError(IWebBrowser chromiumWebBrowser, IBrowser browser, CefErrorCode errorCode, string requestUrl, ISslInfo sslInfo, IRequestCallback callback);
        void OnDocumentAvailableInMainFrame(IWebBrowser chromiumWebBrowser, IBrowser browser);
        bool OnOpenUrlFromTab(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, string targetUrl, WindowOpenDisposition targetDisposition, bool userGesture);
        void OnPluginCrashed(IWebBrowser chromiumWebBrowser, IBrowser browser, string pluginPath);
        bool OnQuotaRequest(IWebBrowser chromiumWebBrowser, IBrowser browser, string originUrl, long newSize, IRequestCallback callback);
        void OnRenderProcessTerminated(IWebBrowser chromiumWebBrowser, IBrowser browser, CefTerminationStatus status);
        void OnRenderViewReady(IWebBrowser chromiumWebBrowser, IBrowser browser);
        bool OnSelectClientCertificate(IWebBrowser chromiumWebBrowser, IBrowser browser, bool isProxy, string host, int port, X509Certificate2Collection certificates, ISelectClientCertificateCallback callback);
    }

    public class LoadingStateChangedEventArgs : EventArgs
    {
        public LoadingStateChangedEventArgs(bool canGoBack, bool canGoForward)
        {
            CanGoBack = canGoBack;
            CanGoForward = canGoForward;
        }

        public bool CanGoBack { get; }
        public bool CanGoForward { get; }
    }

    public static class WebBrowserExtensions
    {
        public static void Back(this IWebBrowser browser)
        {
            browser.GetBrowser().GoBack();
        }

        public static void Forward(this IWebBrowser browser)
        {
            browser.GetBrowser().GoForward();
        }

        public static void Print(this IWebBrowser browser)
        {
            browser.GetBrowser().GetHost().Print();
        }
    }

    public class CefSettingsBase
    {
        internal bool GpuRendering = true;

        public bool WindowlessRenderingEnabled { get; set; }

        public void SetOffScreenRenderingBestPerformanceArgs()
        {
            GpuRendering = false;
        }
    }

    public static class Cef
    {
        private static bool initialized;

        // The hosted engine reads its per-process features before the first browser is created:
        // current standards mode instead of the legacy default, and GPU rendering as the settings ask.
        public static bool Initialize(CefSettingsBase settings)
        {
            if (initialized)
            {
                return false;
            }
            var exe = Path.GetFileName(Process.GetCurrentProcess().MainModule.FileName);
            SetFeature("FEATURE_BROWSER_EMULATION", exe, 11001);
            SetFeature("FEATURE_GPU_RENDERING", exe, settings.GpuRendering ? 1 : 0);
            initialized = true;
            return true;
        }

        private static void SetFeature(string feature, string exe, int value)
        {
            using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Internet Explorer\Main\FeatureControl\" + feature))
            {
                key.SetValue(exe, value, RegistryValueKind.DWord);
            }
        }
    }
}
