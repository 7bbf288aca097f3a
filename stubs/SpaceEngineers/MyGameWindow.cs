// Stands in for the game's window and game thread: a WinForms form whose timer runs the game's updates on
// the window's thread (the MySandboxGame.Invoke queue, input, the screens' keys, the world), the notification
// line, screenshots of the window, and the exit.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Sandbox;
using Sandbox.Game;
using Sandbox.Game.Gui;
using Sandbox.Game.World;
using Sandbox.Graphics.GUI;
using SpaceEngineers.Game.GUI;
using VRage.Input;
using VRage.Utils;
using VRageRender;

namespace SpaceEngineers.Program
{
    sealed class MyGameWindow : Form, IMessageFilter
    {
        const int WM_KEYDOWN = 0x100;
        const int WM_KEYUP = 0x101;
        const int WM_SYSKEYDOWN = 0x104;
        const int WM_SYSKEYUP = 0x105;
        const int WM_MOUSEWHEEL = 0x20A;

        /// <summary>How long a HUD-less screenshot waits for the window to redraw without the HUD.</summary>
        const int ScreenshotDelayMilliseconds = 50;

        readonly MySandboxGame m_game = new MySandboxGame();
        // Mono's timers tick in steps of about 16 ms: a 10 ms interval gives about 60 updates a second.
        readonly Timer m_updateTimer = new Timer { Interval = 10 };
        readonly GuiView m_gui;
        readonly Label m_notification;
        readonly List<KeyValuePair<string, DateTime>> m_notifications = new List<KeyValuePair<string, DateTime>>();
        int m_wheel;
        Point m_mouse;
        int m_hudHidden;
        bool m_started;

        public MyGameWindow()
        {
            Text = "Space Engineers";
            ClientSize = new Size(1280, 800);
            StartPosition = FormStartPosition.Manual;
            Location = Point.Empty;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            BackColor = Color.FromArgb(16, 20, 26);
            KeyPreview = true;

            m_notification = new Label
            {
                AutoSize = true,
                Visible = false,
                BackColor = Color.FromArgb(24, 32, 40),
                ForeColor = Color.White,
                Font = new Font(FontFamily.GenericSansSerif, 16f, GraphicsUnit.Pixel),
                Padding = new Padding(6, 3, 6, 3),
            };
            Controls.Add(m_notification);
            m_gui = new GuiView(this);

            m_updateTimer.Tick += (sender, e) => UpdateGame();
            MySandboxGame.ExitRequested += OnExitRequested;
            MyVisualScriptLogicProvider.NotificationShown += OnNotificationShown;
            MyRenderProxy.ScreenshotHandler = OnScreenshot;
            Application.AddMessageFilter(this);
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            SetProcessId();
            Activate();
            m_mouse = MousePosition;
            m_updateTimer.Start();

            // The renderer draws into this window from its own thread.
            MyRenderProxy.WindowHandle = Handle;
            MyRenderProxy.WindowWidth = ClientSize.Width;
            MyRenderProxy.WindowHeight = ClientSize.Height;
            MyRenderProxy.Initialize(new VRageRender.MyRenderer());
            MyLog.Default.WriteLine("Window shown; renderer started.");
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            m_updateTimer.Stop();
            Application.RemoveMessageFilter(this);
            MySandboxGame.ExitRequested -= OnExitRequested;
            MyVisualScriptLogicProvider.NotificationShown -= OnNotificationShown;
            MyRenderProxy.ScreenshotHandler = null;
            MyRenderProxy.Shutdown();
            base.OnFormClosed(e);
            Application.Exit();
        }

        /// <summary>One update of the game, about 60 a second on the window's thread.</summary>
        void UpdateGame()
        {
            try
            {
                if (!m_started)
                {
                    m_started = true;
                    MySandboxGame.Static = m_game;
                    MyGuiSandbox.AddScreen(new MyGuiScreenMainMenu());
                    MySandboxGame.IsGameReady = true;
                    MyLog.Default.WriteLine("Game ready.");
                }

                MyInput input = MyInput.Static;
                input.SetMouseScrollWheelDelta(m_wheel);
                m_wheel = 0;
                Point mouse = MousePosition;
                input.SetMouseDelta(mouse.X - m_mouse.X, mouse.Y - m_mouse.Y);
                m_mouse = mouse;

                m_game.RunQueued();
                // Only the top screen takes input.
                (MyScreenManager.GetScreenWithFocus() as MyGuiScreenGamePlay)?.HandleInput();
                MySession.Static?.Update();
                input.EndUpdate();

                if (m_gui.Update())
                    m_notification.BringToFront();
                UpdateNotifications();
            }
            catch (Exception exception)
            {
                MyLog.Default.WriteLine("Update failed: " + exception);
            }
        }

        /// <summary>The window's keys and wheel, whichever of its controls has the focus.</summary>
        public bool PreFilterMessage(ref Message m)
        {
            switch (m.Msg)
            {
                case WM_KEYDOWN:
                case WM_SYSKEYDOWN:
                case WM_KEYUP:
                case WM_SYSKEYUP:
                    int key = (int)m.WParam.ToInt64() & 0xff;
                    MyInput.Static.SetKey((MyKeys)key, m.Msg == WM_KEYDOWN || m.Msg == WM_SYSKEYDOWN);
                    break;
                case WM_MOUSEWHEEL:
                    m_wheel += (short)(m.WParam.ToInt64() >> 16);
                    break;
            }
            return false;
        }

        void OnExitRequested()
        {
            try
            {
                BeginInvoke((Action)Close);
            }
            catch (InvalidOperationException)
            {
                // The window is already gone.
            }
        }

        void OnNotificationShown(string text, int milliseconds, string font)
        {
            lock (m_notifications)
                m_notifications.Add(new KeyValuePair<string, DateTime>(text, DateTime.UtcNow.AddMilliseconds(milliseconds)));
        }

        /// <summary>The notification line near the bottom of the window: every notification still due, one a line.</summary>
        void UpdateNotifications()
        {
            string text;
            lock (m_notifications)
            {
                m_notifications.RemoveAll(n => n.Value <= DateTime.UtcNow);
                text = string.Join(Environment.NewLine, m_notifications.ConvertAll(n => n.Key));
            }
            bool visible = text.Length != 0 && m_hudHidden == 0;
            if (m_notification.Text != text)
            {
                m_notification.Text = text;
                m_notification.Location = new Point((ClientSize.Width - m_notification.PreferredWidth) / 2,
                    ClientSize.Height * 3 / 4 - m_notification.PreferredHeight);
            }
            if (m_notification.Visible != visible)
                m_notification.Visible = visible;
        }

        /// <summary>Saves the window's picture as a PNG; without the HUD, the notification line is hidden while it is taken.</summary>
        void OnScreenshot(string path, bool ignoreSprites)
        {
            if (InvokeRequired)
            {
                BeginInvoke((Action<string, bool>)OnScreenshot, path, ignoreSprites);
                return;
            }
            if (ignoreSprites)
            {
                m_hudHidden++;
                m_notification.Visible = false;
                Update();
            }
            // The picture is taken once the window has drawn itself again without the HUD.
            Timer delay = new Timer { Interval = ScreenshotDelayMilliseconds };
            delay.Tick += (sender, e) =>
            {
                delay.Dispose();
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
                    using (Bitmap bitmap = new Bitmap(ClientSize.Width, ClientSize.Height, PixelFormat.Format32bppRgb))
                    {
                        using (Graphics graphics = Graphics.FromImage(bitmap))
                            graphics.CopyFromScreen(PointToScreen(Point.Empty), Point.Empty, ClientSize);
                        // Written under another name first, so the file appears whole.
                        bitmap.Save(path + ".part", ImageFormat.Png);
                    }
                    File.Move(path + ".part", path);
                    MyLog.Default.WriteLine("Screenshot saved: " + path);
                }
                catch (Exception exception)
                {
                    MyLog.Default.WriteLine("Screenshot failed: " + path + ": " + exception.Message);
                }
                if (ignoreSprites)
                    m_hudHidden--;
            };
            delay.Start();
        }

        [DllImport("libX11")]
        static extern IntPtr XOpenDisplay(IntPtr name);

        [DllImport("libX11")]
        static extern IntPtr XInternAtom(IntPtr display, string name, bool onlyIfExists);

        [DllImport("libX11")]
        static extern int XQueryTree(IntPtr display, IntPtr window, out IntPtr root, out IntPtr parent, out IntPtr children, out int count);

        [DllImport("libX11")]
        static extern int XChangeProperty(IntPtr display, IntPtr window, IntPtr property, IntPtr type, int format, int mode, ref long data, int count);

        [DllImport("libX11")]
        static extern int XFree(IntPtr data);

        [DllImport("libX11")]
        static extern int XFlush(IntPtr display);

        [DllImport("libX11")]
        static extern int XCloseDisplay(IntPtr display);

        /// <summary>
        /// Marks the window's top-level X window with this process's id (_NET_WM_PID), as a window manager
        /// expects; the focus window's owner is found from it.
        /// </summary>
        void SetProcessId()
        {
            const int XA_CARDINAL = 6;
            IntPtr display = XOpenDisplay(IntPtr.Zero);
            if (display == IntPtr.Zero)
            {
                MyLog.Default.WriteLine("No X display; the window carries no process id.");
                return;
            }
            // Under Mono's X11 WinForms the form's handle is its client window; the top-level one is the
            // ancestor just below the root.
            IntPtr window = Handle;
            while (XQueryTree(display, window, out IntPtr root, out IntPtr parent, out IntPtr children, out int count) != 0)
            {
                if (children != IntPtr.Zero)
                    XFree(children);
                if (parent == root || parent == IntPtr.Zero)
                    break;
                window = parent;
            }
            long pid = Process.GetCurrentProcess().Id;
            XChangeProperty(display, window, XInternAtom(display, "_NET_WM_PID", false), (IntPtr)XA_CARDINAL, 32, 0, ref pid, 1);
            XFlush(display);
            XCloseDisplay(display);
        }
    }
}
