/*
 * Builds a borderless, topmost popup menu for the tray icon and turns each click into a one-word
 * command written to a text file in the given signal directory. The constructor lays out a balance
 * line and the item rows, moves the window above the cursor point once its height is known, and
 * closes it when it loses focus. The balance line starts with a loading text and is filled in
 * later. An API key is read from a JSON settings file through an in-process PowerShell pipeline. A
 * second pipeline queries the balance endpoint asynchronously while a dispatcher timer polls for
 * its result on the UI thread.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Management.Automation;
using System.Management.Automation.Runspaces;

namespace RalbeDex
{
    // ── 托盘右键菜单 ─────────────────────────────────────────────
    public class TrayMenuWindow : Window
    {
        /// <summary>
        /// Called in SourceInitialized with the popup's own window handle to bring it to the
        /// foreground.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "SetForegroundWindow")]
        static extern bool SetForegroundWindow(IntPtr hWnd);

        // Light / Dark 调色板
        static readonly Color BgLight    = Color.FromRgb(252, 252, 254);
        static readonly Color BgDark     = Color.FromRgb(32, 32, 40);
        static readonly Color TxtLight   = Color.FromRgb(28, 38, 58);
        static readonly Color TxtDark    = Color.FromRgb(220, 225, 240);
        static readonly Color SubLight   = Color.FromRgb(110, 125, 155);
        static readonly Color SubDark    = Color.FromRgb(140, 155, 185);
        static readonly Color HoverLight = Color.FromArgb(25, 60, 80, 200);
        static readonly Color HoverDark  = Color.FromArgb(40, 255, 255, 255);
        static readonly Color DivLight   = Color.FromArgb(35, 100, 120, 180);
        static readonly Color DivDark    = Color.FromArgb(45, 200, 210, 230);
        static readonly Color AccentBlue = Color.FromRgb(57, 102, 214);
        static readonly Color DangerRed  = Color.FromRgb(196, 43, 28);

        /// <summary>
        /// Set once by the constructor; WriteSignal combines it with a fixed file name.
        /// </summary>
        private string _signalDir;
        /// <summary>
        /// First row of the menu; LoadTrayBalance writes to it either at once, when there is no
        /// key, or later from its timer tick.
        /// </summary>
        private TextBlock _lblBalance;

        public TrayMenuWindow(
            double x, double y,
            bool running,
            string username,
            string signalDir,
            bool dark,
            bool hasBackup)
        {
            _signalDir = signalDir;
            WindowStyle = WindowStyle.None;
            // WPF accepts AllowsTransparency only together with WindowStyle.None; the transparent
            // background lets the rounded border corners and the drop shadow show.
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            ResizeMode = ResizeMode.NoResize;
            Topmost    = true;
            ShowInTaskbar = false;
            // Height follows the rows, so ActualHeight in Loaded reflects the item count while the
            // width stays fixed at 196.
            SizeToContent = SizeToContent.Height;
            Width = 196;

            // 窗口图标
            var iconPath = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Programs", "DorneLia", "AppIcon.ico");
            if (System.IO.File.Exists(iconPath))
            {
                // The icon is optional: any failure while loading or converting it is swallowed
                // and the menu opens without one.
                try
                {
                    var ico = new System.Drawing.Icon(iconPath);
                    Icon = System.Windows.Interop.Imaging.CreateBitmapSourceFromHIcon(
                        ico.Handle, System.Windows.Int32Rect.Empty, System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());
                    ico.Dispose();
                }
                catch { }
            }

            // 主容器
            var border = new Border
            {
                Background      = new SolidColorBrush(dark ? BgDark : BgLight),
                CornerRadius    = new CornerRadius(10),
                BorderBrush     = new SolidColorBrush(dark ? Color.FromArgb(50, 200, 210, 240) : Color.FromArgb(30, 80, 100, 180)),
                BorderThickness = new Thickness(1),
                Padding         = new Thickness(5, 6, 5, 6),
                Effect = new DropShadowEffect
                {
                    Color = Colors.Black,
                    Opacity = dark ? 0.4 : 0.18,
                    BlurRadius = 18,
                    ShadowDepth = 3,
                }
            };
            var panel = new StackPanel();
            border.Child = panel;
            Content = border;

            // Token 余额行
            _lblBalance = new TextBlock
            {
                Text       = I18n.T("BalanceLoading"),
                FontSize   = 11,
                FontFamily = new FontFamily("Microsoft YaHei UI"),
                Foreground = new SolidColorBrush(dark ? SubDark : SubLight),
                Margin     = new Thickness(10,0,10,4),
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            panel.Children.Add(_lblBalance);
            // Returns immediately after starting the request; the label keeps the loading text
            // until the timer sees the result.
            LoadTrayBalance();

            // 检查是否已登录（有 API Key）
            bool hasApiKey = !string.IsNullOrEmpty(GetApiKeyForTray());
            panel.Children.Add(MakeItem("🏠",  I18n.T("TrayOpenConsole"),  dark?TxtDark:TxtLight,  dark, () => { WriteSignal("open");    Close(); }));
            panel.Children.Add(MakeItem("💳",  I18n.T("TrayTopup"),         AccentBlue,             dark, () => { WriteSignal("topup");   Close(); }));
            panel.Children.Add(MakeItem("🔐",  hasApiKey ? I18n.T("TrayRelogin") : I18n.T("TrayLogin"), dark?TxtDark:TxtLight, dark, () => { WriteSignal("login");   Close(); }));
            panel.Children.Add(MakeDivider(dark));
            // The gateway restart is attempted in process first with its exceptions ignored, and
            // the restart signal is written whether or not it succeeded.
            panel.Children.Add(MakeItem("🔄",  I18n.T("TrayRestartService"), dark?TxtDark:TxtLight, dark, () => { try { LoginWindow.RestartGateway(); } catch {} WriteSignal("restart"); Close(); }));
            // With hasBackup false the row is dimmed and gets no handlers, so clicking it does
            // nothing.
            panel.Children.Add(MakeItem("🛠️", I18n.T("TrayFaultRecovery"), dark?TxtDark:TxtLight, dark, () => { WriteSignal("recover"); Close(); }, hasBackup));
            panel.Children.Add(MakeDivider(dark));
            panel.Children.Add(MakeItem("⊠",   I18n.T("TrayExit"),          DangerRed,              dark, () => { WriteSignal("exit");    Close(); }));

            // 定位：光标上方，防溢出
            Left = 0; Top = 0;
            Loaded += (s, e) =>
            {
                double h = ActualHeight, w = ActualWidth;
                var wa = SystemParameters.WorkArea;
                // Only the right edge is clamped for x. Example: work area 1920×1040, w=196,
                // h=300, x=1850, y=1040 gives Left=min(1850,1720)=1720 and
                // Top=max(4,min(736,736))=736. With y=100, min(-204,736)=-204 is raised to 4, so
                // the menu stays on screen.
                Left = Math.Min(x, wa.Right - w - 4);
                Top  = Math.Max(wa.Top + 4, Math.Min(y - h - 4, wa.Bottom - h - 4));
            };
            // Clicking an item calls Close, which deactivates the window. Without this flag
            // Deactivated would call Close again while the window is already closing, which WPF
            // rejects with an exception.
            bool closing = false;
            Closing += (s, e) => closing = true;
            Deactivated += (s, e) => { if (!closing) this.Close(); };
            SourceInitialized += (s, e) =>
            {
                // 激活自身并抢占焦点，使 Deactivated 能正确触发
                SetForegroundWindow(new System.Windows.Interop.WindowInteropHelper(this).Handle);
            };
        }

        /// <summary>
        /// A 1-pixel line inset 8 pixels on each side, used to separate the item groups.
        /// </summary>
        private Rectangle MakeDivider(bool dark) => new Rectangle
        {
            Height = 1, Margin = new Thickness(8,2,8,2),
            Fill = new SolidColorBrush(dark ? DivDark : DivLight)
        };

        /// <summary>
        /// Each row is a rounded Border holding an icon and a label side by side. A disabled row
        /// has 0.45 opacity, an arrow cursor and no event handlers. An enabled row runs its action
        /// on left-button release.
        /// </summary>
        private UIElement MakeItem(string icon, string label, Color clr, bool dark, Action act, bool enabled = true)
        {
            var row = new Border
            {
                CornerRadius = new CornerRadius(6),
                Padding      = new Thickness(10,6,10,6),
                Background   = Brushes.Transparent,
                Cursor       = enabled ? Cursors.Hand : Cursors.Arrow,
                Opacity      = enabled ? 1.0 : 0.45,
            };
            var sp = new StackPanel { Orientation = Orientation.Horizontal };
            sp.Children.Add(new TextBlock
            {
                Text = icon, FontSize = 13, Width=20,
                TextAlignment = TextAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0,0,8,0),
            });
            sp.Children.Add(new TextBlock
            {
                Text = label, FontSize = 12.5,
                FontFamily = new FontFamily("Microsoft YaHei UI"),
                Foreground = new SolidColorBrush(clr),
                VerticalAlignment = VerticalAlignment.Center,
            });
            row.Child = sp;

            // Created once per row and shared by the enter handler, so hovering allocates no new
            // brush.
            var hoverBrush = new SolidColorBrush(dark ? HoverDark : HoverLight);
            if (enabled)
            {
                row.MouseEnter += (s,e) => row.Background = hoverBrush;
                row.MouseLeave += (s,e) => row.Background = Brushes.Transparent;
                row.MouseLeftButtonUp += (s,e) => act();
            }

            return row;
        }

        /// <summary>
        /// The file holds only the latest command word, replaced on each call. Every failure is
        /// swallowed, so the caller's Close still runs even when the directory cannot be written.
        /// </summary>
        private void WriteSignal(string cmd)
        {
            try
            {
                string path = System.IO.Path.Combine(_signalDir, "dornelia-tray-cmd.txt");
                // 防止文件已在读取时再次写入（会抛 IOException）
                try { if (System.IO.File.Exists(path)) System.IO.File.Delete(path); } catch { }
                System.IO.File.WriteAllText(path, cmd);
                // 后台清理：不阻塞调用线程
                try { System.Threading.Tasks.Task.Run(() => { try { System.Threading.Thread.Sleep(2000); if (System.IO.File.Exists(path)) System.IO.File.Delete(path); } catch { } }); } catch { }
            }
            catch { }
        }

        /// <summary>
        /// Without a stored key no request is made. Otherwise the runspace and pipeline live until
        /// the first timer tick that finds the invocation complete, and are released in that tick's
        /// finally block.
        /// </summary>
        private void LoadTrayBalance()
        {
            string key = GetApiKeyForTray();
            if (string.IsNullOrEmpty(key))
            {
                _lblBalance.Text = I18n.T("BalanceNotLoggedIn");
                return;
            }

            var rs = RunspaceFactory.CreateRunspace();
            ((dynamic)rs).ApartmentState = System.Threading.ApartmentState.STA;
            rs.Open();
            var ps = PowerShell.Create();
            ps.Runspace = rs;
            // The script always returns a hashtable, and the balance entry is set only when the
            // request succeeds within 6 seconds. A failed request therefore still yields an
            // object, and the tick shows BalanceUnknown.
            ps.AddScript("param($b,$k) $h=@{Authorization=\"Bearer $k\"}; $r=@{}; try{$r.balance=Invoke-RestMethod \"$b/user/balance\" -Headers $h -TimeoutSec 6}catch{}; return $r")
              .AddParameter("b", "https://api.dornelia.example")
              .AddParameter("k", key);
            // BeginInvoke does not block the UI thread. The timer ticks on the dispatcher, so the
            // label is updated from the thread that owns it.
            var ar = ps.BeginInvoke();
            var t = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(220) };
            t.Tick += delegate
            {
                // Until the call finishes each tick just returns; a request that runs into the
                // 6-second timeout takes about 28 ticks of 220 ms.
                if (!ar.IsCompleted) return;
                t.Stop();
                try
                {
                    var res = ps.EndInvoke(ar);
                    if (res.Count > 0 && res[0] != null)
                    {
                        // Member lookups on the returned object are resolved at run time; a lookup
                        // that throws is caught and leaves the value null or empty.
                        dynamic d = res[0];
                        dynamic bd = null;
                        try { bd = d.balance; } catch {}
                        if (bd != null)
                        {
                            string dp = ""; try { dp = bd.balanceDisplay.ToString(); } catch {}
                            // For example, a balanceDisplay of "12.5" shows as the prefix plus
                            // "12.5 Token"; an empty value shows the prefix plus "--".
                            _lblBalance.Text = I18n.T("BalancePrefix") + (string.IsNullOrEmpty(dp) ? "--" : dp + " Token");
                        }
                        else
                        {
                            _lblBalance.Text = I18n.T("BalanceUnknown");
                        }
                    }
                    else
                    {
                        _lblBalance.Text = I18n.T("BalanceUnknown");
                    }
                }
                catch { _lblBalance.Text = I18n.T("BalanceUnknown"); }
                finally { try { ps.Dispose(); rs.Close(); } catch {} }
            };
            t.Start();
        }

        /// <summary>
        /// Runs twice per menu opening, once in the constructor and once in LoadTrayBalance, and
        /// reads the file each time. It returns "" when the file is missing, the JSON cannot be
        /// parsed, the key is absent or anything else throws.
        /// </summary>
        private string GetApiKeyForTray()
        {
            try
            {
                string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                string dir  = System.IO.Path.Combine(home, ".openclaw-dornelia");
                string mp = System.IO.Path.Combine(dir, "agents", "main", "agent", "models.json");
                if (!System.IO.File.Exists(mp)) return "";
                string json = System.IO.File.ReadAllText(mp);
                using (var psp = PowerShell.Create())
                {
                    // The script's own catch turns bad JSON into ''. An absent property gives
                    // either no output or a null item, and the check below maps both to "".
                    psp.AddScript("param($j) try { (($j|ConvertFrom-Json).providers.'custom-dornelia'.apiKey) } catch { '' }").AddParameter("j", json);
                    var out_ = psp.Invoke();
                    if (out_.Count > 0 && out_[0] != null) return out_[0].ToString();
                }
            }
            catch { }
            return "";
        }
    }
}
