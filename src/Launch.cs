using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

internal static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        bool createdNew;
        string home = Environment.GetEnvironmentVariable("TODO_HOME");
        string name = "DranovexJi.Desktop.SingleInstance";
        if (!String.IsNullOrEmpty(home))
        {
            using (SHA256 sha = SHA256.Create())
            {
                // The suffix is the digest as uppercase hex with BitConverter's dashes removed,
                // giving 64 characters after a dot.
                string hash = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(Path.GetFullPath(home)))).Replace("-", "");
                name = name + "." + hash;
            }
        }

        // The mutex is kept in a static field so it stays referenced while the process runs;
        // createdNew false means another process already holds this name.
        _mutex = new Mutex(true, name, out createdNew);
        if (!createdNew)
        {
            MessageBox.Show("肥鱼记已经在运行了。", "肥鱼记");
            return;
        }
        Run(args);
    }

    static void Run(string[] args)
    {
        string home = Environment.GetEnvironmentVariable("TODO_HOME");
        var candidates = new System.Collections.Generic.List<string>();
        if (!String.IsNullOrEmpty(home))
            candidates.Add(home);
        else
        {
            candidates.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "肥鱼记"));
            candidates.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "肥鱼记"));
            candidates.Add(Path.Combine(Path.GetTempPath(), "肥鱼记"));
        }

        // The first directory that can be created wins; exceptions are swallowed so the loop tries
        // the next location.
        foreach (string candidate in candidates)
        {
            try
            {
                Directory.CreateDirectory(candidate);
                Root = candidate;
                break;
            }
            catch { }
        }
        if (Root == null)
        {
            MessageBox.Show("无法创建数据目录。", "肥鱼记");
            return;
        }

        string bin = Path.Combine(Root, "bin");
        Directory.CreateDirectory(bin);
        // Extract skips a DLL whose existing file has the same length, while ExtractHtml always
        // overwrites app.html.
        Extract("Microsoft.Web.WebView2.Core.dll", Path.Combine(bin, "Microsoft.Web.WebView2.Core.dll"));
        Extract("WebView2Loader.dll", Path.Combine(bin, "WebView2Loader.dll"));
        AppHtml = Path.Combine(Root, "app.html");
        ExtractHtml(AppHtml);
        // The bin folder joins the native search path and the loader is loaded up front, so later
        // lookups of WebView2Loader.dll by name can be met from bin.
        Native.SetDllDirectory(bin);
        Native.LoadLibrary(Path.Combine(bin, "WebView2Loader.dll"));
        // From here on, requests for the WebView2 core assembly that normal probing can't satisfy
        // reach Resolve.
        AppDomain.CurrentDomain.AssemblyResolve += Resolve;
        // Any exception is ignored, so startup continues without the explicit ID.
        try { Native.SetCurrentProcessExplicitAppUserModelID("DranovexJi.Desktop"); } catch { }
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new MainForm(args));
    }

    static Assembly Resolve(object sender, ResolveEventArgs e)
    {
        // Only the simple name is compared, so any requested version is served from the same file.
        string name = new AssemblyName(e.Name).Name;
        if (name != "Microsoft.Web.WebView2.Core") return null;
        // After the first load, the cached assembly is returned for every later request for it.
        if (_core != null) return _core;
        string path = Path.Combine(Root, "bin", name + ".dll");
        if (!File.Exists(path)) return null;
        // Loading from bytes leaves the file on disk unlocked.
        _core = Assembly.Load(File.ReadAllBytes(path));
        return _core;
    }

    static void Extract(string name, string dest)
    {
        Assembly asm = Assembly.GetExecutingAssembly();
        using (Stream stream = asm.GetManifestResourceStream(name))
        {
            if (stream == null) return;
            // Because only lengths are compared, a different file of the same size is kept as it
            // is.
            if (File.Exists(dest) && new FileInfo(dest).Length == stream.Length) return;
            using (FileStream fs = File.Create(dest)) stream.CopyTo(fs);
        }
    }

    static void ExtractHtml(string dest)
    {
        Assembly asm = Assembly.GetExecutingAssembly();
        using (Stream stream = asm.GetManifestResourceStream("app.html"))
        {
            if (stream == null) return;
            using (FileStream fs = File.Create(dest)) stream.CopyTo(fs);
        }
    }

    /// <summary>
    /// Set by Run before MainForm exists; window.txt and the WebView2 user data folder are placed
    /// under it.
    /// </summary>
    public static string Root;
    public static string AppHtml;
    static Assembly _core;
    static Mutex _mutex;
}

class MainForm : Form
{
    CoreWebView2Controller _controller;
    readonly string _boundsFile;

    public MainForm(string[] args)
    {
        Text = "肥鱼记";
        AutoScaleMode = AutoScaleMode.None;
        BackColor = Color.FromArgb(32, 35, 56);
        StartPosition = FormStartPosition.CenterScreen;
        // The scale is the screen's horizontal DPI over 96. For example, 144 DPI gives 1.5 and a
        // 1770 by 1185 client area. AutoScaleMode is off, so this is the only scaling.
        float dpi = 1.0f;
        using (var graphics = Graphics.FromHwnd(IntPtr.Zero))
            dpi = graphics.DpiX / 96.0f;
        MinimumSize = new Size((int)(900 * dpi), (int)(580 * dpi));
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
        ClientSize = new Size((int)(1180 * dpi), (int)(790 * dpi));
        _boundsFile = Path.Combine(Program.Root, "window.txt");
        // Runs after ClientSize is set, so a valid saved rectangle replaces the centred default
        // size and position.
        LoadBounds();
        HandleCreated += delegate { DarkTitle(); };
        Load += async delegate { await Init(); };
        FormClosing += delegate { SaveBounds(); };
        // ResizeView does nothing until Init has created the controller; Init also calls it once
        // itself.
        Resize += delegate { ResizeView(); };
        FormClosed += delegate { try { if (_controller != null) _controller.Close(); } catch { } };
    }

    void DarkTitle()
    {
        try
        {
            // Call results are discarded and exceptions swallowed, so a system that rejects these
            // attributes keeps its default title bar.
            int dark = 1;
            Native.DwmSetWindowAttribute(Handle, 20, ref dark, 4);
            Native.DwmSetWindowAttribute(Handle, 19, ref dark, 4);
            int mica = 2;
            Native.DwmSetWindowAttribute(Handle, 38, ref mica, 4);
        }
        catch { }
    }

    void LoadBounds()
    {
        try
        {
            if (!File.Exists(_boundsFile)) return;
            string[] parts = File.ReadAllText(_boundsFile).Split(',');
            // Anything but four comma-separated values, or a parse error caught below, leaves the
            // default placement.
            if (parts.Length != 4) return;
            Rectangle b = new Rectangle(Int32.Parse(parts[0]), Int32.Parse(parts[1]), Int32.Parse(parts[2]), Int32.Parse(parts[3]));
            // The rectangle is used only if it overlaps the working area of the screen nearest its
            // top-left corner, so a window saved on a monitor that is no longer there is dropped.
            if (!Screen.GetWorkingArea(new Rectangle(b.X, b.Y, 10, 10)).IntersectsWith(b)) return;
            StartPosition = FormStartPosition.Manual;
            Bounds = b;
        }
        catch { }
    }

    void SaveBounds()
    {
        try
        {
            // Only the normal state is saved, so closing while maximized or minimized keeps the
            // earlier file.
            if (WindowState == FormWindowState.Normal)
                File.WriteAllText(_boundsFile, String.Format("{0},{1},{2},{3}", Bounds.X, Bounds.Y, Bounds.Width, Bounds.Height));
        }
        catch { }
    }

    void ResizeView()
    {
        if (_controller == null) return;
        Native.RECT rc;
        // The client rectangle starts at zero, so these differences are its width and height in
        // pixels.
        Native.GetClientRect(Handle, out rc);
        _controller.Bounds = new Rectangle(0, 0, rc.Right - rc.Left, rc.Bottom - rc.Top);
    }

    async Task Init()
    {
        try
        {
            // A null browser folder selects the installed runtime; user data is kept under Root.
            CoreWebView2Environment env = await CoreWebView2Environment.CreateAsync(null, Path.Combine(Program.Root, "WebView2"));
            _controller = await env.CreateCoreWebView2ControllerAsync(Handle);
            try { _controller.DefaultBackgroundColor = Color.FromArgb(32, 35, 56); } catch { }
            ResizeView();
            var core = _controller.CoreWebView2;
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.AreDefaultContextMenusEnabled = false;
            core.Settings.IsStatusBarEnabled = false;
            core.Settings.IsZoomControlEnabled = true;
            // The local path is turned into a file URI for navigation.
            core.Navigate(new Uri(Program.AppHtml).AbsoluteUri);
        }
        catch (Exception e)
        {
            MessageBox.Show("启动失败：" + e.Message + "\n\n如果提示缺少 WebView2，请安装 Microsoft Edge WebView2 Runtime 后重试：\nhttps://go.microsoft.com/fwlink/p/?LinkId=2124703", "肥鱼记", MessageBoxButtons.OK, MessageBoxIcon.Error);
            Close();
        }
    }
}

static class Native
{
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    public static extern bool SetDllDirectory(string path);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    public static extern IntPtr LoadLibrary(string path);

    [DllImport("user32.dll")]
    public static extern bool GetClientRect(IntPtr h, out RECT r);

    [DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute")]
    public static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int val, int size);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    public static extern int SetCurrentProcessExplicitAppUserModelID(string id);

    /// <summary>
    /// Matches the Win32 RECT layout of four ints that GetClientRect fills.
    /// </summary>
    public struct RECT { public int Left, Top, Right, Bottom; }
}
