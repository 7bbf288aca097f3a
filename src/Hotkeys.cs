/*
 * Reads two optional key bindings from the settings and serves them from one background thread:
 * one saves a screenshot without the HUD, and one flips the native gate mode between off and a
 * remembered traced mode. Start checks each binding, picks the screenshot folder once, and hands
 * the bound actions to Poll. Poll samples the keyboard and fires an action on the press edge of
 * its key, while exactly its modifiers are held and the game's window is in front. TakeNow and
 * ToggleNow run the same actions directly. The folder and the traced mode are static state shared
 * with the polling thread.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Sandbox;
using Sandbox.Game;
using VRage;
using VRage.Input;
using VRageMath;
using VRageRender;

namespace SpaceEngineers.RTHWAccel
{
    // The two in-session keys: one saves a screenshot, one switches tracing off and on. A background
    // thread polls the keys and acts only while the game's own window is in front.
    internal static class Hotkeys
    {
        /// <summary>
        /// Sleep between keyboard samples; the key state is read as it is at each sample, so a tap
        /// released within one interval can go unseen.
        /// </summary>
        const int PollMilliseconds = 15;

        // Virtual keys of the modifiers.
        const int VkShift = 0x10;
        const int VkControl = 0x11;
        const int VkMenu = 0x12; // Alt

        /// <summary>
        /// Set only when the screenshot key is bound, so TakeNow stays null-returning when it is
        /// not.
        /// </summary>
        static string s_folder;

        [DllImport("user32.dll")]
        static extern short GetAsyncKeyState(int virtualKey);

        [DllImport("user32.dll")]
        static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        static extern uint GetWindowThreadProcessId(IntPtr window, out uint processId);

        public static void Start(Settings settings)
        {
            var bindings = new System.Collections.Generic.List<Binding>();

            // The folder is probed only when this key is usable, so an unbound screenshot key
            // creates no directory.
            bool screenshot = Usable(settings.ScreenshotKeyName, settings.ScreenshotKey, "ScreenshotKey");
            if (screenshot)
            {
                s_folder = Folder();
                // The delegate reads s_folder when it runs, not when it is created.
                bindings.Add(new Binding { Combo = settings.ScreenshotKey, Action = delegate { Take(s_folder); } });
                Log.Info("Screenshot key: " + settings.ScreenshotKeyName + " saves the frame without the HUD as a PNG in " + s_folder + ".");
            }

            if (Usable(settings.TracingToggleKeyName, settings.TracingToggleKey, "TracingToggleKey"))
            {
                // An off gate mode in the settings keeps the default traced mode for the toggle.
                if (settings.GateMode != GateMode.Off) s_traced = settings.GateMode;
                bindings.Add(new Binding { Combo = settings.TracingToggleKey, Action = delegate { ToggleTracing(); } });
                Log.Info("Tracing toggle key: " + settings.TracingToggleKeyName + " switches the traced light off (the " +
                    "game's own look) and on again (" + s_traced + ").");
            }

            // With nothing bound no thread is started, and the keyboard is never polled.
            if (bindings.Count == 0) return;
            // The thread gets its own array, so the list built here is not shared with it.
            var all = bindings.ToArray();

            var thread = new Thread(delegate () { Poll(all); })
            {
                // A background thread does not keep the process alive, so the endless loop in Poll
                // does not block the game from exiting.
                IsBackground = true,
                Name = "SpaceEngineers.RTHWAccel hotkeys",
            };
            thread.Start();
        }

        public static string TakeNow()
        {
            string folder = s_folder;
            return folder == null ? null : Take(folder);
        }

        // The gate mode after the toggle.
        public static GateMode ToggleNow() { return ToggleTracing(); }

        /// <summary>
        /// Off is ignored, so the toggle always has a traced mode to switch back to.
        /// </summary>
        internal static void SetTracedMode(GateMode mode) { if (mode != GateMode.Off) s_traced = mode; }

        // The mode the toggle switches back to.
        static GateMode s_traced = GateMode.Replace;

        // A name that did not parse to a key is reported and not bound.
        static bool Usable(string name, int combo, string key)
        {
            if (string.IsNullOrEmpty(name)) return false;
            // MyKeys.None marks a name that did not parse; only this case is warned about, while
            // an empty name just means the key is unused.
            if (combo == (int)MyKeys.None)
            {
                Log.Warning(key + ": '" + name + "' is not a key (F1-F24, A-Z, 0-9, Pause, ScrollLock, " +
                    "after Ctrl+, Shift+, Alt+ if wanted); no such key.");
                return false;
            }
            return true;
        }

        // The first writable of the Screenshots folder beside the game and one in the local application
        // data; the last one when neither can be written.
        static string Folder()
        {
            string[] candidates =
            {
                Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "Screenshots")),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "SpaceEngineers.RTHWAccel", "Screenshots"),
            };
            foreach (string folder in candidates)
            {
                try
                {
                    // Creating the folder, then writing and deleting an empty probe file, proves
                    // it is writable; any exception moves on to the next candidate.
                    Directory.CreateDirectory(folder);
                    string probe = Path.Combine(folder, ".write-test");
                    File.WriteAllText(probe, "");
                    File.Delete(probe);
                    return folder;
                }
                catch (Exception) { }
            }
            // Neither candidate passed the probe; the local application data path is still
            // returned, and a later Take that cannot write there logs its own error.
            return candidates[candidates.Length - 1];
        }

        // One key combination: the virtual key in the low byte, the modifiers above it.
        struct Binding { public int Combo; public Action Action; }

        static void Poll(Binding[] bindings)
        {
            // The foreground window's owning process id is compared against this value in InFront.
            uint self = unchecked((uint)Process.GetCurrentProcess().Id);
            // The previous sample per binding, so an action fires once per press and not on every
            // poll while the key is held.
            var down = new bool[bindings.Length];
            for (;;)
            {
                Thread.Sleep(PollMilliseconds);
                // The modifiers held right now, as the same bit flags a binding carries above its
                // low byte.
                int held = (Down(VkControl) ? Settings.ComboCtrl : 0) | (Down(VkShift) ? Settings.ComboShift : 0)
                    | (Down(VkMenu) ? Settings.ComboAlt : 0);
                for (int i = 0; i < bindings.Length; i++)
                {
                    bool now = Down(bindings[i].Combo & 0xff);
                    // The modifier bits must equal held exactly: a Ctrl binding does not fire
                    // while Shift is also down, because held then has ComboShift set as well.
                    if (now && !down[i] && (bindings[i].Combo & ~0xff) == held && InFront(self))
                    {
                        // An exception from an action is logged and swallowed, so one failure does
                        // not end the polling thread.
                        try { bindings[i].Action(); }
                        catch (Exception exception) { Log.Error("Hotkey", exception); }
                    }
                    // Updated even when the action did not fire, so a key pressed while the game
                    // was in the background does not fire when focus returns while it is still
                    // held.
                    down[i] = now;
                }
            }
        }

        /// <summary>
        /// The high bit of GetAsyncKeyState's result is set while the key is down.
        /// </summary>
        static bool Down(int virtualKey) { return (GetAsyncKeyState(virtualKey) & 0x8000) != 0; }

        static bool InFront(uint self)
        {
            // A window of another process yields a different owner id, and the hotkeys stay
            // silent.
            GetWindowThreadProcessId(GetForegroundWindow(), out uint owner);
            return owner == self;
        }

        static string Take(string folder)
        {
            try
            {
                // The invariant culture and millisecond part give a sortable name that does not
                // depend on the user's locale.
                string name = "SpaceEngineers_" + DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss-fff",
                    CultureInfo.InvariantCulture);
                string path = Path.Combine(folder, name + ".png");
                var game = MySandboxGame.Static;
                // Without a game instance nothing is captured, and null is returned as if it had
                // failed.
                if (game == null) return null;
                game.Invoke(delegate
                {
                    MyRenderProxy.TakeScreenshot(Vector2.One, path, false, true, true);
                }, "SpaceEngineers.RTHWAccel", -1, 0);
                Log.Info("Screenshot: " + path);
                return path;
            }
            catch (Exception exception)
            {
                Log.Error("Screenshot key", exception);
                return null;
            }
        }

        // Off goes back to the traced mode, any other mode goes off.
        static GateMode ToggleTracing()
        {
            // The current mode comes from NativeApi, so a mode set elsewhere is respected: any
            // non-off mode counts as on and goes off.
            GateMode next = NativeApi.CurrentGateMode == GateMode.Off ? s_traced : GateMode.Off;
            // RtSetGateMode also records the new mode as CurrentGateMode, which the next toggle
            // reads.
            NativeApi.RtSetGateMode(next);
            Log.Info("Tracing toggle: gate mode " + next + ".");
            Notify(next == GateMode.Off ? "Path tracing off: the game's own lighting" : "Path tracing on");
            return next;
        }

        // The game's notification line, shown on the game thread.
        static void Notify(string text)
        {
            // Without a game instance the notification is skipped; the toggle itself has already
            // taken effect.
            var game = MySandboxGame.Static;
            if (game == null) return;
            game.Invoke(delegate
            {
                // A failing notification is ignored, because the mode change matters more than the
                // message.
                try { MyVisualScriptLogicProvider.ShowNotification(text, 2000, "White", 0); }
                catch (Exception) { }
            }, "SpaceEngineers.RTHWAccel", -1, 0);
        }
    }
}
