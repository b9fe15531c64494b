/*
 * Tests MainForm from outside by reflection: they read its private `_webView` and `_tray` fields,
 * call its private static helpers, click its tray menu items, and raise events of the WebView2
 * stub by invoking the events' backing delegates. A local HttpListener serves pages whose title is
 * the URL path and counts requests in `_hits`. Pump runs the message loop until a condition holds,
 * and Dialogs closes message boxes while recording their titles and texts. Tests share static
 * fields, the registry and one UI thread, so parallel test runs are disabled for the assembly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Evvibex.Tests
{
    public class MainFormTests
    {
        /// <summary>
        /// Lets the reflection helpers reach private, public, static and instance members alike.
        /// </summary>
        private const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

        // Страницы на http://localhost:PORT/: путь — заголовок страницы, «/» — страница без заголовка
        private static int _hits;
        /// <summary>
        /// A static initializer, so the server starts once, the first time the class is used, and
        /// keeps running for all tests.
        /// </summary>
        private static readonly string Site = Serve();

        private static string Serve()
        {
            // Binding to port 0 makes the OS choose a free port, which is read back and then
            // released so that HttpListener can take it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            string prefix = $"http://localhost:{((IPEndPoint)probe.LocalEndpoint).Port}/";
            probe.Stop();
            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            // The loop never ends and serves one request at a time on a pool thread; each request
            // raises `_hits`, which TrayReloadFetchesPageAgain uses to detect a refetch.
            Task.Run(() =>
            {
                while (true)
                {
                    var c = listener.GetContext();
                    _hits++;
                    // For example "/Hello%20World/" gives the title "Hello World", and "/" gives
                    // "", which produces a page with no title element.
                    string title = Uri.UnescapeDataString(c.Request.Url.AbsolutePath.Trim('/'));
                    var body = Encoding.UTF8.GetBytes(title == "" ? "<html></html>" : $"<html><title>{title}</title></html>");
                    c.Response.ContentType = "text/html; charset=utf-8";
                    c.Response.OutputStream.Write(body, 0, body.Length);
                    c.Response.Close();
                }
            });
            return prefix;
        }

        private static T Get<T>(object o, string name) => (T)o.GetType().GetField(name, Any).GetValue(o);
        private static object Call(string name, params object[] args) => typeof(MainForm).GetMethod(name, Any).Invoke(null, args);
        private static CoreWebView2 Core(MainForm form) => Get<WebView2>(form, "_webView").CoreWebView2;
        private static ToolStripItem Item(MainForm form, string text) =>
            Get<NotifyIcon>(form, "_tray").ContextMenuStrip.Items.Cast<ToolStripItem>().First(i => i.Text == text);
        /// <summary>
        /// Event-args types in the stub only have internal constructors, so they are built through
        /// reflection with the given values.
        /// </summary>
        private static T Args<T>(params object[] values) => (T)Activator.CreateInstance(typeof(T), Any, null, values, null);
        /// <summary>
        /// A field-like event stores its handlers in a private field of the same name; invoking
        /// that delegate runs every subscribed handler, as the stub would when raising the event
        /// itself.
        /// </summary>
        private static void Raise(CoreWebView2 core, string name, object args) =>
            ((Delegate)typeof(CoreWebView2).GetField(name, Any).GetValue(core)).DynamicInvoke(core, args);

        private static void Pump(Func<bool> done)
        {
            // DoEvents lets continuations that were posted to the WinForms synchronization context
            // run on this thread; after 10 seconds the loop stops and the assertion fails.
            for (var end = DateTime.Now.AddSeconds(10); !done() && DateTime.Now < end; Thread.Sleep(10))
                Application.DoEvents();
            Assert.True(done());
        }

        // Окно, как его создаёт Program.Main, после первой навигации (app.example здесь недоступен)
        private static MainForm NewForm()
        {
            // With this context installed, awaits in the form resume on the test thread, where
            // Pump processes them.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            var form = new MainForm();
            // Because the fetch fails, the stub sets DocumentTitle to the host, and the form shows
            // it followed by " — Evvibex".
            Pump(() => form.Text == "app.example — Evvibex");
            return form;
        }

        // Отвечает на окна сообщений, пока их не станет count; возвращает «заголовок|текст» каждого.
        // Цикл сообщений, который не закончился за 15 с, прерывает и отмечает в списке.
        private static List<string> Dialogs(int count, Action action)
        {
            var seen = new List<string>();
            var end = DateTime.Now.AddSeconds(15);
            // A WinForms timer ticks on the UI thread, so it keeps running inside modal
            // message-box loops and Application.Run started by action.
            using var timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += (s, e) =>
            {
                if (DateTime.Now > end)
                {
                    timer.Stop();
                    seen.Add("timeout");
                    // Ends any message loop started on this thread so that a stuck action returns;
                    // "timeout" in the list then makes the caller's assertions fail.
                    Application.ExitThread();
                }
                // The list is copied first because closing a box removes it from OpenForms during
                // the loop.
                foreach (var box in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm").ToList())
                {
                    seen.Add(box.Text + "|" + Get<string>(box, "msgbox_text"));
                    box.Close();
                }
            };
            timer.Start();
            action();
            // With count 0 the wait ends at once, so only boxes caught while action itself ran are
            // returned.
            Pump(() => seen.Count >= count);
            return seen;
        }

        [Fact]
        public void StartShowsTrayIconAndLoadsAppPage()
        {
            using var form = NewForm();
            var tray = Get<NotifyIcon>(form, "_tray");
            Assert.True(tray.Visible);
            Assert.Equal("Evvibex 4.0.1", tray.Text);
            // The form appends its own token to the stub's default user agent.
            Assert.EndsWith(" EVVIBEXApp/4.0.1", Core(form).Settings.UserAgent);
        }

        [Fact]
        public void FailedWebViewStartEndsProgram()
        {
            string dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            // Points the data directory at the assembly file, not at a folder; with this setting
            // the form's WebView2 start is expected to fail.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", typeof(MainForm).Assembly.Location);
            try
            {
                MainForm form = null;
                var seen = Dialogs(1, () =>
                {
                    SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                    form = new MainForm();
                    // Blocks until the form ends; the error box it shows is closed by the Dialogs
                    // timer.
                    Application.Run(form);
                });
                Assert.StartsWith("Evvibex|Не удалось инициализировать WebView2.", seen.Single());
                // After the failure the form must be disposed and the tray icon hidden, with no
                // window left behind.
                Assert.True(form.IsDisposed);
                Assert.False(Get<NotifyIcon>(form, "_tray").Visible);
            }
            finally { Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome); }
        }

        [Fact]
        public void WindowTitleFollowsPage()
        {
            using var form = NewForm();
            // A page titled "Hello" gives "Hello — Evvibex"; a page titled "Evvibex" gives just
            // "Evvibex" without repeating the name; an empty title falls back to "Evvibex".
            foreach (var (page, title) in new[] { ("Hello", "Hello — Evvibex"), ("Evvibex", "Evvibex"), ("", "Evvibex") })
            {
                Core(form).Navigate(Site + page);
                // The server uses the path as the title, so this waits until the requested page
                // has loaded.
                Pump(() => Core(form).DocumentTitle == page);
                Assert.Equal(title, form.Text);
            }
        }

        [Fact]
        public void OnlyInternalLinksStayInWindow()
        {
            foreach (var (url, inside) in new[] { ("https://APP.example/a", true), ("http://www.app.example/", true),
                ("http://localhost:1/", true), ("about:blank", true), ("data:text/html,hi", true),
                ("https://app.example.other.test/", false), ("no url", false) })
                Assert.Equal(inside, (bool)Call("IsInternalUrl", url));

            using var form = NewForm();
            var core = Core(form);
            // Only a user-initiated navigation to a foreign host is cancelled; navigations started
            // by the page itself and internal ones go ahead.
            var user = Args<CoreWebView2NavigationStartingEventArgs>("https://other.test/", true);
            var page = Args<CoreWebView2NavigationStartingEventArgs>("https://other.test/", false);
            var inner = Args<CoreWebView2NavigationStartingEventArgs>("https://app.example/b", true);
            foreach (var args in new[] { user, page, inner })
                Raise(core, "NavigationStarting", args);
            Assert.True(user.Cancel);
            Assert.False(page.Cancel);
            Assert.False(inner.Cancel);

            var started = new List<string>();
            // Added after the form's handlers; it records each navigation and cancels it so that
            // the stub never fetches the URL.
            core.NavigationStarting += (s, e) => { started.Add(e.Uri); e.Cancel = true; };
            foreach (var url in new[] { "https://www.app.example/c", "https://other.test/d" })
            {
                var args = Args<CoreWebView2NewWindowRequestedEventArgs>(url);
                Raise(core, "NewWindowRequested", args);
                Assert.True(args.Handled);
            }
            // Only the internal URL may open in this view, and both requests must be marked
            // handled.
            Assert.Equal(new[] { "https://www.app.example/c" }, started);
        }

        [Fact]
        public void PermissionsAreAllowedWithoutDialogToOwnPagesOnly()
        {
            using var form = NewForm();
            var args = Args<CoreWebView2PermissionRequestedEventArgs>("https://app.example/");
            var other = Args<CoreWebView2PermissionRequestedEventArgs>("https://other.test/");
            // Both events are raised synchronously inside Dialogs, so any message box shown by the
            // handler would be recorded.
            Assert.Empty(Dialogs(0, () => { Raise(Core(form), "PermissionRequested", args); Raise(Core(form), "PermissionRequested", other); }));
            Assert.Equal(CoreWebView2PermissionState.Allow, args.State);
            Assert.True(args.Handled);
            // A foreign page's request is left untouched: state Default and not handled.
            Assert.Equal(CoreWebView2PermissionState.Default, other.State);
            Assert.False(other.Handled);
        }

        [Fact]
        public void TrayReloadFetchesPageAgain()
        {
            using var form = NewForm();
            Core(form).Navigate(Site + "Reload");
            Pump(() => Core(form).DocumentTitle == "Reload");
            // The reload must cause exactly one new request to the server.
            int hits = _hits;
            Item(form, "Обновить страницу").PerformClick();
            Pump(() => _hits == hits + 1);
        }

        [Fact]
        public void TrayShowsHiddenWindow()
        {
            using var form = NewForm();
            var tray = Get<NotifyIcon>(form, "_tray");
            // Shown once first so that each round starts from a real window that is then minimized
            // and hidden.
            form.Show();
            foreach (Action open in new Action[] {
                () => Item(form, "Открыть Evvibex").PerformClick(),
                () => typeof(NotifyIcon).GetMethod("OnDoubleClick", Any).Invoke(tray, new object[] { EventArgs.Empty }) })
            {
                form.WindowState = FormWindowState.Minimized;
                form.Hide();
                open();
                Assert.True(form.Visible);
                Assert.Equal(FormWindowState.Normal, form.WindowState);
            }
        }

        [Fact]
        public void CloseHidesToTrayAndExitEndsProgram()
        {
            using var form = NewForm();
            var tray = Get<NotifyIcon>(form, "_tray");
            bool hidden = false;
            // Shown fires inside Application.Run, so Close is tried while a real message loop is
            // running.
            form.Shown += (s, e) =>
            {
                form.Close();
                // Closing must only hide the window: it stays undisposed and the tray icon stays
                // visible.
                hidden = !form.Visible && !form.IsDisposed && tray.Visible;
                // The Exit item has to end Application.Run and hide the tray icon.
                Item(form, "Выход").PerformClick();
            };
            Assert.Empty(Dialogs(0, () => Application.Run(form)));
            Assert.True(hidden);
            Assert.False(tray.Visible);
        }

        [Fact]
        public void AutostartItemTogglesRunValue()
        {
            const string path = @"Software\Microsoft\Windows\CurrentVersion\Run";
            // Removes any leftover value so the item starts unchecked; passing false keeps
            // DeleteValue from throwing when the value is missing.
            using (var run = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(path))
                run.DeleteValue("Evvibex", false);
            object Value() { using var run = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(path); return run.GetValue("Evvibex"); }
            using var form = NewForm();
            var item = (ToolStripMenuItem)Item(form, "Запускать при старте Windows");
            item.PerformClick();
            // The Run value is the executable path in double quotes.
            Assert.Equal("\"" + Application.ExecutablePath + "\"", Value());
            Assert.True(item.Checked);
            item.PerformClick();
            Assert.Null(Value());
            Assert.False(item.Checked);
        }

        [Fact]
        public void UpdateCheckComparesVersionsAndWarnsWhenOffline()
        {
            foreach (var (remote, newer) in new[] { ("4.0.2", true), ("4.1", true), ("4.x.2", true), ("4.0.1.0", false), ("3.9.9", false) })
                Assert.Equal(newer, (bool)Call("IsNewerVersion", remote, "4.0.1"));

            using var form = NewForm();
            // The update server is not reachable here, so a manual check has to show a warning.
            var seen = Dialogs(1, () => Item(form, "Проверить обновления").PerformClick());
            Assert.StartsWith("Обновление|Не удалось проверить обновления.", seen.Single());
            // Passing true asks for a silent check, which must finish without showing any box.
            var silent = (Task)typeof(MainForm).GetMethod("CheckForUpdatesAsync", Any).Invoke(form, new object[] { true });
            Assert.Empty(Dialogs(0, () => Pump(() => silent.IsCompleted)));
        }

        [Fact]
        public void AboutShowsVersion()
        {
            using var form = NewForm();
            var seen = Dialogs(1, () => Item(form, "О программе").PerformClick());
            // The about text has two spaces before the version.
            Assert.StartsWith("О программе — Evvibex|Evvibex Desktop  v4.0.1", seen.Single());
        }

        [Fact]
        public void SecondInstanceOnlyReports()
        {
            // Holding the named mutex in this process stands for an already running copy of the
            // program.
            using var held = new Mutex(true, "Evvibex.Messenger.Desktop.v4");
            var main = typeof(MainForm).Assembly.GetType("Evvibex.Program").GetMethod("Main", Any);
            var seen = Dialogs(1, () => main.Invoke(null, null));
            Assert.Equal("Evvibex|Evvibex уже запущен.", seen.Single());
            // Main must only report this and must open no main window.
            Assert.DoesNotContain(Application.OpenForms.Cast<Form>(), f => f is MainForm);
        }
    }
}
