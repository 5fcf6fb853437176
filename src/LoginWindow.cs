/*
 * Implements the login flow as two windows plus two config helpers. LoginWindow only starts the
 * same executable again with --login-web and then closes. WebLoginWindow hosts a WebView2 page,
 * catches the navigation to a fixed local callback URL, and puts api_key and username from its
 * query into Result before closing. SaveApiKeyToConfig writes the key into JSON config files under
 * the data folder, and RestartGateway launches a gateway restart command without waiting for it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace RalbeDex
{
    // ── --login：登录入口窗口；按钮启动 --login-web 网页登录 ───────────────
    public class LoginWindow : Window
    {
        /// <summary>
        /// Folder under the user profile that holds models.json and openclaw.json.
        /// </summary>
        static readonly string DataDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".openclaw-dornelia");

        public LoginWindow(bool isDark)
        {
            Title = "DorneLia";
            Width = 360;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Background = new SolidColorBrush(isDark ? Color.FromRgb(32, 32, 40) : Color.FromRgb(252, 252, 254));
            var fg = new SolidColorBrush(isDark ? Color.FromRgb(220, 225, 240) : Color.FromRgb(28, 38, 58));
            var sub = new SolidColorBrush(isDark ? Color.FromRgb(140, 155, 185) : Color.FromRgb(110, 125, 155));

            var root = new StackPanel { Margin = new Thickness(24, 22, 24, 20) };
            root.Children.Add(new TextBlock
            {
                Text = "DorneLia", FontSize = 20, FontWeight = FontWeights.SemiBold, Foreground = fg,
                HorizontalAlignment = HorizontalAlignment.Center, FontFamily = new FontFamily("Microsoft YaHei UI")
            });
            root.Children.Add(new TextBlock
            {
                Text = I18n.T("LoginHint"), Margin = new Thickness(0, 8, 0, 16), FontSize = 12, Foreground = sub,
                TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center,
                FontFamily = new FontFamily("Microsoft YaHei UI")
            });
            var btnLogin = new Button
            {
                Content = I18n.T("TrayLogin"), Height = 34, IsDefault = true,
                Background = new SolidColorBrush(Color.FromRgb(57, 102, 214)), Foreground = Brushes.White,
                BorderThickness = new Thickness(0), FontFamily = new FontFamily("Microsoft YaHei UI")
            };
            var status = new TextBlock
            {
                Margin = new Thickness(0, 10, 0, 0), FontSize = 11.5, Foreground = sub,
                TextWrapping = TextWrapping.Wrap, FontFamily = new FontFamily("Microsoft YaHei UI")
            };
            // The window closes only after the new process has started; if Process.Start throws,
            // the error text appears in status and the window stays open for another try.
            btnLogin.Click += (s, e) =>
            {
                try
                {
                    // Location is the path of the running assembly, so the same program is
                    // launched again with the --login-web switch.
                    Process.Start(System.Reflection.Assembly.GetExecutingAssembly().Location, "--login-web");
                    Close();
                }
                catch (Exception ex)
                {
                    status.Text = I18n.T("LoginStartFailed", ex.Message);
                }
            };
            root.Children.Add(btnLogin);
            root.Children.Add(status);
            Content = root;
        }

        public sealed class LoginResult
        {
            /// <summary>
            /// Ok is true only when the callback carried a non-empty api_key; a missing api_key or
            /// username becomes an empty string.
            /// </summary>
            public bool Ok;
            public string ApiKey;
            public string Username;
        }

        // ── --login-web：网页登录，拦截 http://127.0.0.1:19876/cb 回调 ──────
        public class WebLoginWindow : Window
        {
            /// <summary>
            /// Navigations whose URI starts with this prefix, compared case-insensitively, are
            /// cancelled and parsed here, so nothing has to answer on that port.
            /// </summary>
            const string CallbackPrefix = "http://127.0.0.1:19876/cb";

            /// <summary>
            /// Stays null if the window closes before the callback is seen, or after WebView2 setup
            /// fails.
            /// </summary>
            public LoginResult Result { get; private set; }

            public WebLoginWindow(bool isDark, string loginUrl)
            {
                Title = "DorneLia";
                Width = 480;
                Height = 680;
                WindowStartupLocation = WindowStartupLocation.CenterScreen;
                Background = new SolidColorBrush(isDark ? Color.FromRgb(32, 32, 40) : Color.FromRgb(252, 252, 254));
                var wv = new WebView2();
                Content = wv;
                // WebView2 is set up when the window loads; any failure during setup shows an
                // error box and closes the window.
                Loaded += async (s, e) =>
                {
                    try
                    {
                        // The login browser keeps its own user data folder under
                        // LocalApplicationData.
                        string dataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                            "Programs", "DorneLia", "wv2login");
                        var env = await CoreWebView2Environment.CreateAsync(null, dataDir, null);
                        await wv.EnsureCoreWebView2Async(env);
                        // The handler is attached before Navigate, so even an immediate redirect
                        // to the callback is caught.
                        wv.CoreWebView2.NavigationStarting += (s2, ev) =>
                        {
                            // A null Uri is treated as empty and let through.
                            if (!(ev.Uri ?? "").StartsWith(CallbackPrefix, StringComparison.OrdinalIgnoreCase)) return;
                            ev.Cancel = true;
                            // new Uri parses the full callback URL, and ParseQueryString decodes
                            // percent-escapes in the values.
                            var query = System.Web.HttpUtility.ParseQueryString(new Uri(ev.Uri).Query);
                            string key = query["api_key"] ?? "";
                            Result = new LoginResult { Ok = key.Length > 0, ApiKey = key, Username = query["username"] ?? "" };
                            // Close is posted to the dispatcher instead of being called inline, so
                            // it runs only after this event handler has returned.
                            Dispatcher.BeginInvoke(new Action(Close));
                        };
                        wv.CoreWebView2.Navigate(loginUrl);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(this, I18n.T("WebViewInitFailedPrefix") + ex.Message, "DorneLia",
                            MessageBoxButton.OK, MessageBoxImage.Error);
                        Close();
                    }
                };
            }
        }

        // models.json 是 GetApiKey 与托盘读取的位置；openclaw.json 存在时同步写入（OpenClaw 优先用 models.json 中已有的 key）
        public static bool SaveApiKeyToConfig(string apiKey, string username, out string err)
        {
            // models.json is written first; if that edit fails the method returns false with err
            // set, and openclaw.json is not touched.
            string modelsPath = Path.Combine(DataDir, "agents", "main", "agent", "models.json");
            if (!MainWindow.EditJsonFile(modelsPath,
                    j => MainWindow.JsonChild(MainWindow.JsonChild(j, "providers"), "custom-dornelia")["apiKey"] = apiKey,
                    out err))
                return false;
            // openclaw.json is optional. When it is absent the method returns true after changing
            // only models.json; when it exists, its models/providers/custom-dornelia/apiKey is set
            // and err comes from that edit.
            string cfgPath = Path.Combine(DataDir, "openclaw.json");
            return !File.Exists(cfgPath) || MainWindow.EditJsonFile(cfgPath,
                j => MainWindow.JsonChild(MainWindow.JsonChild(MainWindow.JsonChild(j, "models"), "providers"), "custom-dornelia")["apiKey"] = apiKey,
                out err);
        }

        // 后台执行 openclaw gateway restart，不等待结束
        public static void RestartGateway()
        {
            string cmdPath = MainWindow.ResolveOpenclawCmdPathForInstaller();
            // Throws FileNotFoundException when no command path resolves, so callers must catch
            // it.
            if (string.IsNullOrEmpty(cmdPath)) throw new FileNotFoundException("openclaw.cmd not found");
            var psi = MainWindow.OpenclawStartInfo(cmdPath, "gateway restart");
            // Redirection is switched off and the encodings cleared together, because
            // Process.Start rejects an output encoding without redirection.
            psi.RedirectStandardOutput = psi.RedirectStandardError = false;
            psi.StandardOutputEncoding = psi.StandardErrorEncoding = null;
            // Disposing the Process only releases its handle; the restart keeps running and its
            // exit code is never checked.
            using (Process.Start(psi)) { }
        }
    }
}
