using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Evvibex
{
    public class MainForm : Form
    {
        private const string AppUrl = "https://app.example/";
        private const string AppName = "Evvibex";
        private const string AppVersion = "4.0.1";
        private const string UserAgentSuffix = " EVVIBEXApp/" + AppVersion;
        private const string VersionCheckUrl = "https://app.example/downloads/version.txt";
        private const string DownloadPageUrl = "https://app.example/web/#download";

        private WebView2 _webView;
        private NotifyIcon _tray;
        private bool _isQuitting;
        private CoreWebView2Environment _env;

        public MainForm()
        {
            InitializeComponent();
            InitTray();
            _ = InitWebViewAsync();

            // Проверка обновлений после старта (не мешает работе окна)
            var timer = new Timer { Interval = 8000 };
            timer.Tick += async (s, e) =>
            {
                timer.Stop();
                timer.Dispose();
                await CheckForUpdatesAsync(silent: true);
            };
            timer.Start();
        }

        // ---------------- Окно ----------------
        private void InitializeComponent()
        {
            SuspendLayout();
            Text = AppName;
            Size = new System.Drawing.Size(1280, 840);
            MinimumSize = new System.Drawing.Size(900, 600);
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = System.Drawing.Color.FromArgb(15, 20, 25);
            ForeColor = System.Drawing.Color.White;

            // Иконка: icon.ico рядом с exe
            try
            {
                string iconPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "icon.ico");
                if (File.Exists(iconPath))
                    Icon = new System.Drawing.Icon(iconPath);
            }
            catch { }

            _webView = new WebView2
            {
                Dock = DockStyle.Fill,
                DefaultBackgroundColor = System.Drawing.Color.FromArgb(15, 20, 25)
            };
            Controls.Add(_webView);
            FormClosing += OnFormClosing;
            ResumeLayout(false);
        }

        // ---------------- WebView2 ----------------
        private async Task InitWebViewAsync()
        {
            try
            {
                string dataDir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    AppName, "WebView2");
                Directory.CreateDirectory(dataDir);

                var options = new CoreWebView2EnvironmentOptions
                {
                    AdditionalBrowserArguments =
                        "--enable-features=msWebView2EnableDraggableRegions " +
                        "--disable-features=msWebView2Translate,TranslateUI"
                };

                _env = await CoreWebView2Environment.CreateAsync(null, dataDir, options);
                await _webView.EnsureCoreWebView2Async(_env);

                var core = _webView.CoreWebView2;
                core.Settings.UserAgent = core.Settings.UserAgent + UserAgentSuffix;
                core.Settings.AreDefaultContextMenusEnabled = true;
                core.Settings.AreDevToolsEnabled = true;
                core.Settings.IsStatusBarEnabled = false;
                core.Settings.IsZoomControlEnabled = true;
                core.Settings.AreBrowserAcceleratorKeysEnabled = true;

                // Разрешения страницам мессенджера: микрофон/камера/уведомления/геолокация — без диалога;
                // остальным сайтам — обычный запрос WebView2
                core.PermissionRequested += (s, e) =>
                {
                    if (!IsInternalUrl(e.Uri)) return;
                    e.State = CoreWebView2PermissionState.Allow;
                    e.Handled = true;
                };

                // target=_blank / внешние ссылки — во внешний браузер, внутренние — в том же окне
                core.NewWindowRequested += (s, e) =>
                {
                    string uri = e.Uri;
                    if (IsInternalUrl(uri))
                    {
                        e.Handled = true;
                        _webView.CoreWebView2.Navigate(uri);
                    }
                    else
                    {
                        e.Handled = true;
                        OpenExternal(uri);
                    }
                };

                core.NavigationStarting += (s, e) =>
                {
                    if (!IsInternalUrl(e.Uri))
                    {
                        // Пользовательская навигация на внешний сайт — во внешний браузер
                        if (e.IsUserInitiated)
                        {
                            e.Cancel = true;
                            OpenExternal(e.Uri);
                        }
                    }
                };

                core.DocumentTitleChanged += (s, e) =>
                {
                    string title = core.DocumentTitle;
                    Text = string.IsNullOrWhiteSpace(title) || title == AppName ? AppName : title + " — Evvibex";
                };

                core.Navigate(AppUrl);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Не удалось инициализировать WebView2.\n\n" +
                    "Установите Microsoft Edge WebView2 Runtime:\n" +
                    "https://developer.microsoft.com/microsoft-edge/webview2/\n\n" +
                    "Ошибка: " + ex.Message,
                    AppName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                OpenExternal(AppUrl);
                // Завершаем программу; если окно ещё не создано (ошибка в конструкторе) — сразу после его загрузки
                _isQuitting = true;
                if (IsHandleCreated) Close(); else Load += (s, e) => Close();
            }
        }

        private static bool IsInternalUrl(string url)
        {
            try
            {
                var u = new Uri(url);
                return u.Host.Equals("app.example", StringComparison.OrdinalIgnoreCase)
                    || u.Host.Equals("www.app.example", StringComparison.OrdinalIgnoreCase)
                    || u.Host == "localhost"
                    || u.Scheme == "about" || u.Scheme == "data";
            }
            catch { return false; }
        }

        private static void OpenExternal(string url)
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)
                || (uri.Scheme != Uri.UriSchemeHttp
                    && uri.Scheme != Uri.UriSchemeHttps
                    && uri.Scheme != Uri.UriSchemeMailto))
                return;
            try { Process.Start(new ProcessStartInfo { FileName = uri.AbsoluteUri, UseShellExecute = true }); }
            catch { }
        }

        // ---------------- Трей ----------------
        private void InitTray()
        {
            _tray = new NotifyIcon
            {
                Text = AppName + " " + AppVersion,
                Visible = true
            };
            try
            {
                string iconPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "icon.ico");
                _tray.Icon = File.Exists(iconPath) ? new System.Drawing.Icon(iconPath) : System.Drawing.SystemIcons.Application;
            }
            catch { _tray.Icon = System.Drawing.SystemIcons.Application; }

            var menu = new ContextMenuStrip();
            menu.Items.Add("Открыть Evvibex", null, (s, e) => ShowFromTray());
            menu.Items.Add(new ToolStripSeparator());
            var autoStartItem = new ToolStripMenuItem("Запускать при старте Windows")
            {
                Checked = IsAutoStartEnabled()
            };
            autoStartItem.Click += (s, e) =>
            {
                bool enable = !IsAutoStartEnabled();
                SetAutoStart(enable);
                autoStartItem.Checked = enable;
            };
            menu.Items.Add(autoStartItem);
            menu.Items.Add("Обновить страницу", null, (s, e) => _webView?.CoreWebView2?.Reload());
            menu.Items.Add("Проверить обновления", null, async (s, e) => await CheckForUpdatesAsync(silent: false));
            menu.Items.Add("Открыть в браузере", null, (s, e) => OpenExternal(AppUrl));
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("О программе", null, (s, e) => ShowAbout());
            menu.Items.Add("Выход", null, (s, e) => { _isQuitting = true; Application.Exit(); });

            _tray.ContextMenuStrip = menu;
            _tray.DoubleClick += (s, e) => ShowFromTray();
        }

        private void ShowFromTray()
        {
            Show();
            WindowState = FormWindowState.Normal;
            Activate();
            BringToFront();
        }

        // ---------------- Обновления ----------------
        private async Task CheckForUpdatesAsync(bool silent)
        {
            try
            {
                using var client = new HttpClient();
                client.Timeout = TimeSpan.FromSeconds(8);
                client.DefaultRequestHeaders.Add("User-Agent", "EVVIBEXApp/" + AppVersion);
                // version.txt может содержать "4.0.1" или "4.0.1|https://...downloadUrl"
                string raw = (await client.GetStringAsync(VersionCheckUrl)).Trim();
                string remote = raw;
                string downloadUrl = null;
                if (raw.Contains("|"))
                {
                    var parts = raw.Split(new[] { '|' }, 2);
                    remote = parts[0].Trim();
                    downloadUrl = parts[1].Trim();
                }

                if (IsNewerVersion(remote, AppVersion))
                {
                    var res = MessageBox.Show(
                        $"Доступна новая версия Evvibex: {remote}\n" +
                        $"(у вас установлена {AppVersion})\n\n" +
                        "Открыть страницу загрузки?",
                        "Обновление Evvibex",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Information);
                    if (res == DialogResult.Yes)
                        OpenExternal(string.IsNullOrEmpty(downloadUrl) ? DownloadPageUrl : downloadUrl);
                }
                else if (!silent)
                {
                    MessageBox.Show($"У вас актуальная версия Evvibex ({AppVersion}).",
                        "Обновление", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            catch
            {
                if (!silent)
                    MessageBox.Show("Не удалось проверить обновления.\nПроверьте интернет-соединение.",
                        "Обновление", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private static bool IsNewerVersion(string remote, string local)
        {
            try
            {
                var r = ParseVersion(remote);
                var l = ParseVersion(local);
                for (int i = 0; i < 4; i++)
                {
                    if (r[i] > l[i]) return true;
                    if (r[i] < l[i]) return false;
                }
                return false;
            }
            catch { return false; }
        }

        private static int[] ParseVersion(string v)
        {
            var parts = v.Split('.');
            var nums = new int[4];
            for (int i = 0; i < Math.Min(parts.Length, 4); i++)
                int.TryParse(parts[i], out nums[i]);
            return nums;
        }

        // ---------------- Автозапуск ----------------
        private static bool IsAutoStartEnabled()
        {
            try
            {
                using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                    @"Software\Microsoft\Windows\CurrentVersion\Run");
                return key?.GetValue(AppName) != null;
            }
            catch { return false; }
        }

        private static void SetAutoStart(bool enable)
        {
            try
            {
                using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                    @"Software\Microsoft\Windows\CurrentVersion\Run", true);
                if (key == null) return;
                if (enable)
                    key.SetValue(AppName, "\"" + Application.ExecutablePath + "\"");
                else
                    key.DeleteValue(AppName, false);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Не удалось изменить автозапуск:\n" + ex.Message,
                    AppName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        // ---------------- Жизненный цикл ----------------
        private void OnFormClosing(object sender, FormClosingEventArgs e)
        {
            if (!_isQuitting && e.CloseReason == CloseReason.UserClosing)
            {
                // Крестик → сворачиваем в трей
                e.Cancel = true;
                Hide();
                _tray?.ShowBalloonTip(1500, AppName, "Приложение свёрнуто в трей", ToolTipIcon.Info);
            }
            else
            {
                if (_tray != null) { _tray.Visible = false; _tray.Dispose(); }
            }
        }

        private void ShowAbout()
        {
            MessageBox.Show(
                "Evvibex Desktop  v" + AppVersion + "\n\n" +
                "Полноценное приложение на Microsoft WebView2.\n" +
                "Мессенджер загружается внутри нативного окна Windows.\n\n" +
                "https://app.example\n\n© Evvibex Team",
                "О программе — Evvibex", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _webView?.Dispose();
                _tray?.Dispose();
            }
            base.Dispose(disposing);
        }
    }

    internal static class Program
    {
        private static System.Threading.Mutex _mutex;

        [STAThread]
        static void Main()
        {
            // Защита от двойного запуска
            _mutex = new System.Threading.Mutex(true, "Evvibex.Messenger.Desktop.v4", out bool createdNew);
            if (!createdNew)
            {
                MessageBox.Show("Evvibex уже запущен.", "Evvibex", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
#if NETCOREAPP
            Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
#endif
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
            _mutex.ReleaseMutex();
            _mutex.Dispose();
        }
    }
}
