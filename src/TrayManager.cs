using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Forms;
using JalsaVia.Security;

namespace JalsaVia
{
    public class TrayManager : IDisposable
    {
        private readonly NotifyIcon _tray;
        private readonly ContextMenuStrip _menu;
        private Window _attachedWindow;

        public event Action ShowRequested;
        public event Action QuitRequested;

        public TrayManager()
        {
            // WPF app + System.Windows.Forms.NotifyIcon: keep a plain Forms context menu.
            _menu = new ContextMenuStrip();
            _menu.Items.Add("Show", null, (s, e) => ShowRequested?.Invoke());
            _menu.Items.Add("Quit", null, (s, e) => QuitRequested?.Invoke());

            _tray = new NotifyIcon
            {
                Text = "JalsaVia is running",
                ContextMenuStrip = _menu,
                Visible = true
            };

            _tray.DoubleClick += (s, e) => ShowRequested?.Invoke();

            try
            {
                _tray.Icon = LoadTrayIcon();
            }
            catch (Exception ex)
            {
                Logger.Log($"[Tray] Icon load failed: {ex.Message}");
                _tray.Icon = SystemIcons.Application;
            }
        }

        /// <summary>
        /// WPF + WinForms tray: WPF dispatcher marshaling to the window instead of
        /// _window.Invoke (WinForms Control handles don't exist here). Sync-driven tray
        /// icon state updates arrive on the background thread pool, so every touch of
        /// window-affecting state goes through the window's dispatcher.
        /// </summary>
        public void AttachWindow(Window window, Action onWindowIdle = null)
        {
            _attachedWindow = window;

            ShowRequested += () =>
            {
                if (_attachedWindow == null) return;
                _attachedWindow.Dispatcher.BeginInvoke(new Action(() =>
                {
                    _attachedWindow.Show();
                    _attachedWindow.WindowState = WindowState.Normal;
                    _attachedWindow.Activate();
                }));
            };

            // Close button hides to tray instead of destroying the window.
            _attachedWindow.Closing += (s, e) =>
            {
                e.Cancel = true;
                _attachedWindow.Hide();
            };

            if (onWindowIdle != null)
            {
                _attachedWindow.IsVisibleChanged += (s, e) => { if (!_attachedWindow.IsVisible) onWindowIdle(); };
                _attachedWindow.StateChanged += (s, e) => { if (_attachedWindow.WindowState == WindowState.Minimized) onWindowIdle(); };
            }
        }

        /// <summary>True when no window is attached or the attached window is hidden or minimized.</summary>
        public bool IsAttachedWindowSafeToInterrupt()
        {
            var window = _attachedWindow;
            if (window == null) return true;
            return window.Dispatcher.Invoke(() => !window.IsVisible || window.WindowState == WindowState.Minimized);
        }

        /// <summary>Ask the attached window to come to the front.</summary>
        public void RequestShow()
        {
            ShowRequested?.Invoke();
        }

        /// <summary>
        /// Balloon notice, marshaled to the attached window's dispatcher when one exists.
        /// </summary>
        public void ShowNotice(string title, string text)
        {
            try
            {
                var window = _attachedWindow;
                Action show = () => _tray.ShowBalloonTip(15000, string.IsNullOrWhiteSpace(title) ? "JalsaVia" : title,
                    string.IsNullOrWhiteSpace(text) ? "Please open JalsaVia." : text, ToolTipIcon.Warning);
                if (window != null && !window.Dispatcher.CheckAccess())
                    window.Dispatcher.BeginInvoke(show);
                else
                    show();
            }
            catch (Exception ex)
            {
                Logger.Log($"[Tray] Notice failed: {ex.Message}");
            }
        }

        private static Icon LoadTrayIcon()
        {
            var iconPath = Path.Combine(
                Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? ".",
                "Resources", "tray-icon.ico");

            if (File.Exists(iconPath))
                return new Icon(iconPath);

            return Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location) ?? SystemIcons.Application;
        }

        public void Dispose()
        {
            _tray.Visible = false;
            _tray.Dispose();
            _menu.Dispose();
        }
    }
}
