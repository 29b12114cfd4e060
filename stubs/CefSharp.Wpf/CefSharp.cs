// Stand-in for the CefSharp embedded browser (namespace CefSharp): the request-handler contract and the calls the help window makes.
using System;
using System.Diagnostics;
using System.IO;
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

    public interface IWebBrowser { }

    public interface IRequest
    {
        string Url { get; }
    }

    public interface IBrowser
    {
        IBrowserHost GetHost();
    }

    public interface IBrowserHost
    {
        IntPtr GetWindowHandle();
    }

    public interface IResourceRequestHandler
    {
        CefReturnValue OnBeforeResourceLoad(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request, IRequestCallback callback);
    }

    public interface IRequestHandler
    {
        IResourceRequestHandler GetResourceRequestHandler(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request, bool isNavigation, bool isDownload, string requestInitiator, ref bool disableDefaultHandling);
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

    public static class Cef
    {
        // The hosted engine reads its per-process features before the first browser is created:
        // current standards mode instead of the legacy default, and GPU rendering as the settings ask.
        public static void Initialize(Wpf.CefSettings settings)
        {
            // CefSharp's Cef.Initialize starts the Chromium engine and returns whether it
            // succeeded. This stub returns nothing and only writes per-user Internet Explorer
            // feature-control registry values, keyed by the running executable's file name.
            var exe = Path.GetFileName(Process.GetCurrentProcess().MainModule.FileName);
            SetFeature("FEATURE_BROWSER_EMULATION", exe, 11001);
            SetFeature("FEATURE_GPU_RENDERING", exe, settings.GpuRendering ? 1 : 0);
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
