// Заглушка среды выполнения WebView2 (Microsoft Edge), которая есть только в Windows.
// Вне Windows собирается вместо пакета Microsoft.Web.WebView2, с теми же именами, и только с тем,
// что вызывает src/. Страницу она не отрисовывает и скриптов не выполняет: загружает её по HTTP(S),
// берёт заголовок из <title> и показывает ссылки <a href> как метки, по которым можно щёлкнуть.
using System;
using System.Drawing;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2PermissionState { Default, Allow, Deny }

    public class CoreWebView2EnvironmentOptions
    {
        public string AdditionalBrowserArguments { get; set; }
    }

    public class CoreWebView2Environment
    {
        /// <summary>
        /// Always succeeds and ignores all three arguments, whereas the real method looks for an
        /// installed WebView2 runtime and throws when none is found.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null,
            string userDataFolder = null, CoreWebView2EnvironmentOptions options = null)
            => Task.FromResult(new CoreWebView2Environment());
    }

    public class CoreWebView2Settings
    {
        /// <summary>
        /// A fixed Linux Chrome string, whereas the real property starts as the user agent of the
        /// browser itself.
        /// </summary>
        public string UserAgent { get; set; } =
            "Mozilla/5.0 (X11; Linux x86_64) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/131.0.0.0 Safari/537.36";
        /// <summary>
        /// These flags are stored but nothing here reads them, while the real settings switch the
        /// matching browser features.
        /// </summary>
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool IsZoomControlEnabled { get; set; } = true;
        public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
    }

    public class CoreWebView2PermissionRequestedEventArgs : EventArgs
    {
        internal CoreWebView2PermissionRequestedEventArgs(string uri) { Uri = uri; }
        public string Uri { get; }
        public CoreWebView2PermissionState State { get; set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        internal CoreWebView2NewWindowRequestedEventArgs(string uri) { Uri = uri; }
        public string Uri { get; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs(string uri, bool isUserInitiated)
        {
            Uri = uri;
            IsUserInitiated = isUserInitiated;
        }
        public string Uri { get; }
        public bool IsUserInitiated { get; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2
    {
        private readonly Control _view;
        private string _source;

        internal CoreWebView2(Control view) { _view = view; }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public string DocumentTitle { get; private set; } = "";

        // Скриптов нет, поэтому запросов разрешений тоже нет
#pragma warning disable CS0067
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
#pragma warning restore CS0067
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<object> DocumentTitleChanged;

        public void Navigate(string uri) => Navigate(uri, false);

        public void Reload() => Load(_source);

        private void Navigate(string uri, bool isUserInitiated)
        {
            var args = new CoreWebView2NavigationStartingEventArgs(uri, isUserInitiated);
            NavigationStarting?.Invoke(this, args);
            if (!args.Cancel)
                Load(uri);
        }

        private async void Load(string uri)
        {
            _source = uri;
            var page = new Uri(uri);
            string html = "", error = null;
            try
            {
                using var client = new HttpClient();
                client.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", Settings.UserAgent);
                html = await client.GetStringAsync(page);
                var title = Regex.Match(html, "<title[^>]*>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                DocumentTitle = WebUtility.HtmlDecode(title.Groups[1].Value.Trim());
            }
            catch (Exception ex)
            {
                DocumentTitle = page.Host;
                error = ex.Message;
            }
            DocumentTitleChanged?.Invoke(this, null);

            var panel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, AutoScroll = true };
            if (error != null)
                panel.Controls.Add(new Label { Text = error, AutoSize = true });
            foreach (Match a in Regex.Matches(html, "<a\\s[^>]*>", RegexOptions.IgnoreCase))
            {
                var href = Regex.Match(a.Value, "href\\s*=\\s*[\"']?([^\"'\\s>]+)", RegexOptions.IgnoreCase);
                if (!href.Success || !Uri.TryCreate(page, WebUtility.HtmlDecode(href.Groups[1].Value), out var target))
                    continue;
                bool newWindow = Regex.IsMatch(a.Value, "target\\s*=\\s*[\"']?_blank", RegexOptions.IgnoreCase);
                var link = new LinkLabel { Text = target.AbsoluteUri, AutoSize = true };
                link.LinkClicked += (s, e) =>
                {
                    if (newWindow)
                        NewWindowRequested?.Invoke(this, new CoreWebView2NewWindowRequestedEventArgs(target.AbsoluteUri));
                    else
                        Navigate(target.AbsoluteUri, true);
                };
                panel.Controls.Add(link);
            }
            _view.Controls.Clear();
            _view.Controls.Add(panel);
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public CoreWebView2 CoreWebView2 { get; private set; }

        public Color DefaultBackgroundColor
        {
            get => BackColor;
            set => BackColor = value;
        }

        /// <summary>
        /// Ignores the environment and finishes at once, whereas the real control creates an
        /// environment when none is given and starts the browser asynchronously.
        /// </summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            CoreWebView2 ??= new CoreWebView2(this);
            return Task.CompletedTask;
        }
    }
}
