using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Sandbox;
using Sandbox.Game.World;
using Sandbox.Graphics.GUI;

namespace SpaceEngineers.RTHWAccel
{
    // The [Debug] automation: what the settings file asks to be done by itself once the plugin runs, step by step
    // in the log.
    internal static class DebugAutomation
    {
        // Runs the shader patch and logs how long it and the game's reload of the shaders took.
        public static void MeasureReload(Func<bool> apply)
        {
            var clock = Stopwatch.StartNew();
            if (!apply())
                return;
            long patched = clock.ElapsedMilliseconds;
            // The reload is queued on the game thread, which queues it on the render thread, so a later item of
            // each queue runs once it is done.
            var reloaded = new ManualResetEventSlim();
            MySandboxGame.Static.Invoke(() => reloaded.Set(), Plugin.Name);
            bool done = reloaded.Wait(TimeSpan.FromMinutes(1));
            if (done)
                RenderThread.Run(() => { });
            Log.Info($"Shader patch: patched in {patched} ms; the game's reload "
                + (done ? $"took {clock.ElapsedMilliseconds - patched} ms." : "did not run within a minute."));
        }

        public static void Run(Settings settings)
        {
            // The quit timer starts first, so it also bounds the steps below.
            if (settings.AutoQuitSeconds > 0)
            {
                new Thread(() =>
                {
                    Thread.Sleep(TimeSpan.FromSeconds(settings.AutoQuitSeconds));
                    Log.Info($"Debug: quitting the game after {settings.AutoQuitSeconds} s (AutoQuitSeconds).");
                    MySandboxGame.ExitThreadSafe();
                }) { IsBackground = true, Name = Plugin.Name + " auto quit" }.Start();
            }
            if (settings.Probes.Length != 0)
            {
                NativeApi.RtSetProbes(settings.Probes);
                Log.Info($"Debug: {settings.Probes.Length / 2} probe pixels set.");
            }
            try
            {
                if (settings.AutoLoadWorld.Length != 0)
                    LoadWorld(settings.AutoLoadWorld);
                if (settings.TestMenu)
                    TestMenu();
                if (settings.InspectorSequence)
                    InspectorSequence();
            }
            catch (Exception error)
            {
                Log.Error("Debug automation stopped", error);
            }
        }

        static void LoadWorld(string name)
        {
            Log.Info($"Debug: loading the world '{name}' (AutoLoadWorld).");
            OnGameThread(() => MySessionLoader.LoadSingleplayerSession(name));
            if (Plugin.WaitUntil(() => MySession.Static != null && MySession.Static.Ready, TimeSpan.FromMinutes(2)))
                Log.Info($"Debug: the world '{name}' is ready.");
            else
                Log.Warning($"Debug: the world '{name}' did not load.");
        }

        // The options screens as a user goes through them: the graphics options, the plugin's button, every upscaling
        // mode and frame generation, then both screens closed.
        static void TestMenu()
        {
            MyGuiScreenBase graphics = null;
            OnGameThread(() =>
            {
                graphics = OptionsMenu.CreateGraphicsOptionsScreen();
                MyGuiSandbox.AddScreen(graphics);
            });
            Log.Info("Debug: test menu: the graphics options are open.");
            var button = graphics.Controls.OfType<MyGuiControlButton>().FirstOrDefault(control => control.Name == "PathTracing")
                ?? throw new InvalidOperationException("the graphics options have no \"Path tracing\" button");
            OnGameThread(() => button.PressButton());
            var screen = MyScreenManager.GetScreenWithFocus() as PathTracingScreen
                ?? throw new InvalidOperationException("the \"Path tracing\" screen did not open");
            Log.Info("Debug: test menu: the \"Path tracing\" screen is open.");
            foreach (var combobox in new[] { screen.DlssModeCombobox, screen.FrameGenerationCombobox })
            {
                for (int i = 0; i < combobox.GetItemsCount(); i++)
                {
                    var item = combobox.GetItemByIndex(i);
                    OnGameThread(() => combobox.SelectItemByKey(item.Key, true));
                    Log.Info($"Debug: test menu: chose {item.Value}.");
                    // A box that the choice opened is answered before the next choice.
                    OnGameThread(() => (MyScreenManager.GetScreenWithFocus() as MyGuiScreenMessageBox)?.CloseScreen());
                }
            }
            OnGameThread(() =>
            {
                screen.CloseScreen();
                graphics.CloseScreen();
            });
            Log.Info("Debug: test menu: both screens closed.");
        }

        // Shots of the inspector's views: as it is, with the traced light toggled, and zoomed in.
        static void InspectorSequence()
        {
            Log.Info("Debug: inspector: shot " + (Shot() ?? "not taken (no screenshot key)") + ".");
            Log.Info($"Debug: inspector: toggled to {Hotkeys.ToggleNow()}; shot " + (Shot() ?? "not taken") + ".");
            Log.Info($"Debug: inspector: toggled back to {Hotkeys.ToggleNow()}.");
            Log.Info($"Debug: inspector: zoomed in to a field of view of {FreeCamera.ZoomNow(120)}; shot "
                + (Shot() ?? "not taken") + ".");
            Log.Info($"Debug: inspector: zoomed out to {FreeCamera.ZoomNow(-120)}.");
        }

        // A shot is only queued on the game thread: the next step changes the view once its file exists (a minute at
        // most).
        static string Shot()
        {
            string path = Hotkeys.TakeNow();
            if (path != null && !Plugin.WaitUntil(() => File.Exists(path), TimeSpan.FromMinutes(1)))
                Log.Warning($"Debug: inspector: the shot {path} was not written within a minute.");
            return path;
        }

        // Runs an action on the game thread and waits for it; its exception is thrown here.
        static void OnGameThread(Action action)
        {
            Exception failure = null;
            var done = new ManualResetEventSlim();
            MySandboxGame.Static.Invoke(() =>
            {
                try
                {
                    action();
                }
                catch (Exception error)
                {
                    failure = error;
                }
                done.Set();
            }, Plugin.Name);
            if (!done.Wait(TimeSpan.FromMinutes(1)))
                throw new TimeoutException("the game thread did not run the step within a minute");
            if (failure != null)
                throw failure;
        }
    }
}
