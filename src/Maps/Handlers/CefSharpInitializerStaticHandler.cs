/*
 * Initializes CEF once per process with windowless, off-screen rendering; the static flag makes
 * any later Initialize call do nothing.
 */
using CefSharp;
using CefSharp.Wpf;


namespace Maps.Handlers
{
    public class CefSharpInitializerStaticHandler
    {
        static bool initialized;
        public static void Initialize()
        {
            if (!initialized)
            {
                var settings = new CefSettings();
                settings.SetOffScreenRenderingBestPerformanceArgs();
                settings.WindowlessRenderingEnabled = true;
                Cef.Initialize(settings);
                initialized = true;
            }
        }
    }
}
