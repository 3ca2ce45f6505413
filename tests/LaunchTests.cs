using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class LaunchTests
{
    /// <summary>
    /// Takes in both static and instance members that are not public, so the same flags serve Main,
    /// Resolve and the private fields.
    /// </summary>
    const BindingFlags Hidden = BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;

    /// <summary>
    /// The random name is only combined, never created, so each start sees a folder that does not
    /// exist yet; tests that need it create it first.
    /// </summary>
    static string NewHome() { return Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()); }

    // Runs Program.Main on an STA thread with TODO_HOME set, as a start from the shell does.
    static Thread Start(string home)
    {
        Environment.SetEnvironmentVariable("TODO_HOME", home);
        Program.Root = null; // static: a start in this process must not see the last one's folder
        var main = new Thread(() => typeof(Program).GetMethod("Main", Hidden).Invoke(null, new object[] { new string[0] }));
        main.SetApartmentState(ApartmentState.STA);
        // A background thread cannot keep the test process alive if a window is left open.
        main.IsBackground = true;
        main.Start();
        return main;
    }

    // Polls for up to 30 s until what is asked for is there.
    static T Wait<T>(Func<T> get) where T : class
    {
        // The loop makes 300 tries with a 100 ms sleep between them. The sleep sits in the
        // increment, so it runs only after a miss and never before the first try.
        for (int i = 0; i < 300; i++, Thread.Sleep(100))
            try { T found = get(); if (found != null) return found; } catch (Exception) { }
        throw new TimeoutException();
    }

    static T Find<T>(Func<T, bool> match) where T : Form
    {
        // Forms whose handle is not yet created are skipped, so Invoke is never called on them.
        return Wait(() => Application.OpenForms.OfType<T>().First(f => f.IsHandleCreated && match(f)));
    }

    static CoreWebView2Controller Controller(MainForm form)
    {
        return (CoreWebView2Controller)typeof(MainForm).GetField("_controller", Hidden).GetValue(form);
    }

    // The window of that data folder, once its view was sent to the page there.
    static MainForm Window(string home)
    {
        // Matching the file URI of app.html in that folder tells apart the windows of two copies
        // that run at the same time.
        return Find<MainForm>(f => Controller(f).CoreWebView2.Source == new Uri(Path.Combine(home, "app.html")).AbsoluteUri);
    }

    /// <summary>
    /// Form.Close must run on the form's own UI thread, so the call goes through Invoke.
    /// </summary>
    static void Close(Form form) { form.Invoke(new Action(form.Close)); }

    // Closes the window and checks that this ends Main.
    static void Close(Form form, Thread main)
    {
        Close(form);
        // A false result after ten seconds means Main did not return once its window closed.
        Assert.True(main.Join(10000));
    }

    // Closes the message box that shows next and answers its text.
    static string Message()
    {
        Form box = Find<Form>(f => f.GetType().Name == "MessageBoxForm");
        // Closing the box lets the Main that showed it go on and return.
        Close(box);
        return (string)box.GetType().GetField("msgbox_text", Hidden).GetValue(box);
    }

    [Fact]
    public void StartShowsThePageInTheDataFolder()
    {
        string home = NewHome();
        Thread main = Start(home);
        MainForm form = Window(home);
        Assert.Equal("肥鱼记", form.Text);
        Assert.True(File.Exists(Path.Combine(home, "bin", "Microsoft.Web.WebView2.Core.dll")));
        Assert.True(Directory.Exists(Path.Combine(home, "WebView2")));
        Assert.True(File.Exists(Path.Combine(home, "app.html")));
        Assert.Equal(form.ClientSize, Controller(form).Bounds.Size);
        Close(form, main);
    }

    [Fact]
    public void OneCopyRunsPerDataFolder()
    {
        string home = NewHome(), other = NewHome();
        Thread first = Start(home);
        MainForm form = Window(home);
        // With app.html deleted, the later check shows that the second start stopped before it
        // wrote anything to the folder.
        File.Delete(Path.Combine(home, "app.html"));
        Thread second = Start(home);
        Assert.Equal("肥鱼记已经在运行了。", Message());
        Assert.True(second.Join(10000));
        Assert.False(File.Exists(Path.Combine(home, "app.html")));
        // A start in another folder must still succeed, so the single-copy limit is per folder.
        Thread third = Start(other);
        Close(Window(other), third);
        Close(form, first);
    }

    [Fact]
    public void DataFolderThatCannotBeCreatedShowsTheMessage()
    {
        string file = NewHome();
        // A plain file at this path makes creating a folder beneath it fail.
        File.WriteAllText(file, "");
        Thread main = Start(Path.Combine(file, "home"));
        Assert.Equal("无法创建数据目录。", Message());
        Assert.True(main.Join(10000));
    }

    [Fact]
    public void WindowBoundsAreKeptInWindowTxt()
    {
        // Bounds on the screen are used and a normal close writes the new ones; text that does not
        // parse and bounds off every screen keep the centred default, and a maximized close writes nothing.
        foreach (string saved in new[] { "100,120,1000,700", "x,1,2,3", "-5000,-5000,800,600" })
        {
            string home = NewHome(), file = Path.Combine(home, "window.txt");
            // Of the three texts, only this one is a rectangle that lies on a screen.
            bool used = saved == "100,120,1000,700";
            Directory.CreateDirectory(home);
            File.WriteAllText(file, saved);
            Thread main = Start(home);
            MainForm form = Window(home);
            Assert.Equal(used ? FormStartPosition.Manual : FormStartPosition.CenterScreen, form.StartPosition);
            if (used) Assert.Equal(new Rectangle(100, 120, 1000, 700), form.Bounds);
            // In the used case the close must write "50,60,1100,750". In the other cases the
            // window is maximized first, so the close must leave the file's original text in
            // place.
            form.Invoke(new Action(() => { if (used) form.Bounds = new Rectangle(50, 60, 1100, 750); else form.WindowState = FormWindowState.Maximized; }));
            // The window is not closed until it is maximized, so the close happens in the
            // maximized state.
            if (!used) Wait(() => form.WindowState == FormWindowState.Maximized ? form : null);
            Close(form, main);
            Assert.Equal(used ? "50,60,1100,750" : saved, File.ReadAllText(file));
        }
    }

    [Fact]
    public void ViewFollowsTheWindowSize()
    {
        string home = NewHome();
        Thread main = Start(home);
        MainForm form = Window(home);
        form.Invoke(new Action(() => form.ClientSize = new Size(1000, 650)));
        Assert.Equal(new Size(1000, 650), Controller(form).Bounds.Size);
        Close(form, main);
    }

    [Fact]
    public void ViewThatCannotStartShowsTheMessageAndCloses()
    {
        string home = NewHome();
        Directory.CreateDirectory(home);
        // A file named WebView2 where the view's data folder should be makes the view fail to
        // start.
        File.WriteAllText(Path.Combine(home, "WebView2"), "");
        Thread main = Start(home);
        Assert.StartsWith("启动失败：", Message());
        Assert.True(main.Join(10000));
    }

    [Fact]
    public void ResolverAnswersOnlyForTheCore()
    {
        string home = NewHome();
        Thread main = Start(home);
        MainForm form = Window(home);
        MethodInfo resolve = typeof(Program).GetMethod("Resolve", Hidden);
        var core = (Assembly)resolve.Invoke(null, new object[] { null, new ResolveEventArgs("Microsoft.Web.WebView2.Core") });
        Assert.Equal("Microsoft.Web.WebView2.Core", core.GetName().Name);
        Assert.Null(resolve.Invoke(null, new object[] { null, new ResolveEventArgs("Missing") }));
        Close(form, main);
    }
}
