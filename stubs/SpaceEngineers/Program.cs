// Stands in for the game program (SpaceEngineers.exe): it loads the plugin's native layer, which starts the
// plugin, then runs the game: its settings, the window with the game thread and the GUI, and the renderer.
using System;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using Sandbox;
using VRage.FileSystem;
using VRage.Utils;
using VRageMath;

namespace SpaceEngineers.Program
{
    public static class MyProgram
    {
        [STAThread]
        public static int Main(string[] args)
        {
            string gameDirectory = AppDomain.CurrentDomain.BaseDirectory;
            string pluginDirectory = Path.Combine(gameDirectory, "Plugins", "RTHWAccel");
            string iniPath = Path.Combine(pluginDirectory, "SpaceEngineers.RTHWAccel.ini");
            for (int i = 0; i + 1 < args.Length; i++)
            {
                if (args[i] == "-ini")
                    iniPath = args[++i];
            }
            iniPath = Path.GetFullPath(iniPath);

            // As in the game, the native layer comes first; it starts the plugin, whose startup thread then
            // waits for the game below.
            NativeLayer.Loader.Start(pluginDirectory, iniPath);
            MyLog.Default.Sink = NativeLayer.Loader.WriteLine;

            // The game's own settings: its defaults (the stand-in keeps no file of its own).
            MyLog.Default.WriteLine(string.Format(CultureInfo.InvariantCulture,
                "Config: field of view {0:0} degrees, UI opacity {1}, UI background opacity {2}.",
                MySandboxGame.Config.FieldOfView * 180f / MathHelper.Pi, MySandboxGame.Config.UIOpacity, MySandboxGame.Config.UIBkOpacity));
            MyFileSystem.ShadersBasePath = Path.GetFullPath(Path.Combine(gameDirectory, "..", "Content"));

            Application.EnableVisualStyles();
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            // A failing click handler is logged as the game logs it; the game goes on.
            Application.ThreadException += (sender, e) => MyLog.Default.WriteLine("Unhandled exception: " + e.Exception);
            using (MyGameWindow window = new MyGameWindow())
                Application.Run(window);
            MyLog.Default.WriteLine("Game closed.");
            // The process ends when Main returns: every thread left is a background thread (the plugin's too) and
            // ends with it. Environment.Exit would hang under Mono while threads wait on one SemaphoreSlim.
            return 0;
        }
    }
}
