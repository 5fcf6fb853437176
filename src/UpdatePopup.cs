/*
 * Shows a fixed-width update prompt with Later and Update-now buttons and keeps the choice in
 * ActionResult, which holds the answer once the window has closed. Two static helpers show plain
 * info and warning message boxes over an owner window.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace RalbeDex
{
    // ── 更新提示弹窗：立即更新 / 稍后 ──────────────────────────────
    public class UpdatePopup : Window
    {
        public enum PopupResult { Later, UpdateNow }

        public PopupResult ActionResult { get; private set; }

        public UpdatePopup(string title, string message)
        {
            // Starts as Later, so closing the window any other way counts as Later; only the
            // Update-now button sets UpdateNow.
            ActionResult = PopupResult.Later;
            Title = title;
            Width = 420;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            // Placement is relative to Owner when one is set.
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ShowInTaskbar = false;

            var root = new StackPanel { Margin = new Thickness(20, 18, 20, 16) };
            root.Children.Add(new TextBlock
            {
                Text = title, FontSize = 15, FontWeight = FontWeights.SemiBold,
                FontFamily = new FontFamily("Microsoft YaHei UI")
            });
            root.Children.Add(new TextBlock
            {
                Text = message, Margin = new Thickness(0, 10, 0, 18), FontSize = 12.5,
                TextWrapping = TextWrapping.Wrap, FontFamily = new FontFamily("Microsoft YaHei UI")
            });

            var bar = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            var btnLater = new Button { Content = I18n.T("ChannelConfigCancel"), Width = 96, Height = 30, Margin = new Thickness(0, 0, 10, 0) };
            // IsDefault makes Enter choose Update now.
            var btnNow = new Button
            {
                Content = I18n.T("UpdateNow"), Width = 110, Height = 30, IsDefault = true,
                Background = new SolidColorBrush(Color.FromRgb(57, 102, 214)), Foreground = Brushes.White,
                BorderThickness = new Thickness(0)
            };
            btnLater.Click += (s, e) => Close();
            btnNow.Click += (s, e) => { ActionResult = PopupResult.UpdateNow; Close(); };
            bar.Children.Add(btnLater);
            bar.Children.Add(btnNow);
            root.Children.Add(bar);
            Content = root;
        }

        /// <summary>
        /// Both helpers only wrap MessageBox.Show with an owner and a fixed icon; note that
        /// MessageBox takes the message before the title.
        /// </summary>
        public static void ShowInfo(Window owner, string title, string message)
        {
            MessageBox.Show(owner, message, title, MessageBoxButton.OK, MessageBoxImage.Information);
        }

        public static void ShowWarn(Window owner, string title, string message)
        {
            MessageBox.Show(owner, message, title, MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
