// Stand-in for the Edge WebView2 runtime, which cannot run under Mono: it keeps what Launch.cs
// sets and the page it is sent to, and draws nothing. Used only where the OS is not Windows.
using System;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2Environment
    {
        // Like WebView2, fails when the user-data folder cannot be created. The tasks complete at once:
        // Mono posts every await's continuation to the first UI thread, which may be gone.
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder)
        {
            try { Directory.CreateDirectory(userDataFolder); }
            catch (Exception e) { return Task.FromException<CoreWebView2Environment>(e); }
            return Task.FromResult(new CoreWebView2Environment());
        }

        public Task<CoreWebView2Controller> CreateCoreWebView2ControllerAsync(IntPtr parentWindow)
        {
            return Task.FromResult(new CoreWebView2Controller());
        }
    }

    public class CoreWebView2Controller
    {
        public Color DefaultBackgroundColor { get; set; }
        public Rectangle Bounds { get; set; }
        public CoreWebView2 CoreWebView2 { get; private set; } = new CoreWebView2();
        public void Close() { CoreWebView2 = null; }
    }

    public class CoreWebView2
    {
        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public string Source { get; private set; }

        public void Navigate(string uri)
        {
            Source = uri;
            Console.WriteLine("Navigate: " + uri);
        }
    }

    public class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; }
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
        public bool IsZoomControlEnabled { get; set; }
    }
}
