using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace SpaceEngineers.RTHWAccel.Tests
{
    // Two runs of the start command (the game program, which starts the plugin) with settings files of the
    // tests' own, shared by the tests: one with the debug automation, one that asks for a world that does
    // not exist. The program runs in the display the tests run in (tests/run's Xvfb).
    public sealed class GameRuns : IDisposable
    {
        private readonly string m_folder = Path.Combine(Path.GetTempPath(), "RTHWAccel-game-" + Guid.NewGuid().ToString("N"));

        public readonly string Settings;
        public readonly string[] Log;
        public readonly string[] WrongWorldLog;

        public GameRuns()
        {
            Directory.CreateDirectory(m_folder);
            Settings = Path.Combine(m_folder, "auto", "SpaceEngineers.RTHWAccel.ini");
            string wrongWorld = Path.Combine(m_folder, "wrong", "SpaceEngineers.RTHWAccel.ini");
            // One after the other: each run rebuilds the plugin's shared copy of the shaders.
            Log = Run(Settings, "AutoLoadWorld = Test world", "TestMenu = true", "InspectorSequence = true",
                "FreeCamera = true", "ScreenshotKey = F12", "AutoQuitSeconds = 20");
            WrongWorldLog = Run(wrongWorld, "AutoLoadWorld = No such world", "AutoQuitSeconds = 5");
        }

        public void Dispose()
        {
            // The screenshots went to the game's Screenshots folder.
            foreach (Match shot in Log.Select(line => Regex.Match(line, "^GAME Screenshot saved: (.+)$")).Where(m => m.Success))
                File.Delete(shot.Groups[1].Value);
            Directory.Delete(m_folder, true);
        }

        // The log of a run; a game that does not quit by itself within 3 minutes is ended, and its log says so.
        private static string[] Run(string settings, params string[] debug)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(settings));
            File.WriteAllLines(settings, new[] { "[Debug]" }.Concat(debug));
            bool quit;
            using (var game = StartCommand.Start(settings))
            {
                quit = game.WaitForExit(180000);
                if (!quit)
                    game.Kill();
            }
            string[] log = File.ReadAllLines(Path.Combine(Path.GetDirectoryName(settings), "SpaceEngineers.RTHWAccel.log"));
            return quit ? log : log.Concat(new[] { "(The game did not quit by itself and was ended.)" }).ToArray();
        }
    }

    // The start command, as the README gives it, with a settings file of the test's own.
    internal static class StartCommand
    {
        public static Process Start(string settings)
        {
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(folder, "RTHWAccel.slnx")))
                folder = Path.GetDirectoryName(folder.TrimEnd(Path.DirectorySeparatorChar));
            var start = new ProcessStartInfo("mono", "SpaceEngineers.exe -ini \"" + settings + "\"")
            {
                WorkingDirectory = Path.Combine(folder, "build", "Bin64"),
                UseShellExecute = false,
                RedirectStandardOutput = true,
            };
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            var game = Process.Start(start);
            // The lines also go to the log file; the output is only drained.
            game.OutputDataReceived += delegate { };
            game.BeginOutputReadLine();
            return game;
        }
    }

    public sealed class GameTests : IClassFixture<GameRuns>
    {
        private readonly GameRuns m_runs;

        public GameTests(GameRuns runs)
        {
            m_runs = runs;
        }

        private int Line(string start, int after = -1)
        {
            int index = Array.FindIndex(m_runs.Log, after + 1, line => line.StartsWith(start, StringComparison.Ordinal));
            Assert.True(index >= 0, "No line '" + start + "' in the log; its end:\n" + string.Join("\n", m_runs.Log.Skip(m_runs.Log.Length - 40)));
            return index;
        }

        [Fact]
        public void AutoLoadWorldLoadsTheWorldByName()
        {
            Line("GAME World 'Test world' loaded.", Line("INFO Debug: loading the world 'Test world' (AutoLoadWorld)."));
            Line("INFO Debug: the world 'Test world' is ready.");
        }

        [Fact]
        public void TestMenuSavesTheOptionsScreensSettings()
        {
            // DLSS Frame Generation is unavailable without an NVIDIA GPU: it goes back to off with an error box.
            int unavailable = Line("WARNING Options screen: DLSS Frame Generation is unavailable");
            Line("GAME Screen added: MyGuiScreenMessageBox", unavailable);
            Line("INFO Debug: test menu: both screens closed.", unavailable);

            string[] saved = File.ReadAllLines(m_runs.Settings).Select(line => line.Replace(" ", "")).ToArray();
            // The last choices of both pickers: the last upscaling mode and FSR frame generation.
            Assert.Contains("UpscalingMode=ultra-performance", saved);
            Assert.Contains("FrameGeneration=fsr", saved);
            Assert.Contains("GateMode=replace", saved);
        }

        [Fact]
        public void InspectorSequenceZoomsTheFreeCamera()
        {
            Line("INFO Free camera: the spectator camera (F8 free, F6 back to the character)");
            string zoomed = m_runs.Log[Line("INFO Debug: inspector: zoomed in to a field of view of ")];
            float fov = float.Parse(Regex.Match(zoomed, "of view of ([0-9.]+);").Groups[1].Value, CultureInfo.InvariantCulture);

            // One notch in from the game's 70 degrees: 0.9 of it.
            Assert.Equal(70f * (float)Math.PI / 180f * 0.9f, fov, 4);
        }

        [Fact]
        public void AnUnknownWorldIsRefused()
        {
            string[] log = m_runs.WrongWorldLog;

            Assert.Contains("GAME World 'No such world' not found; nothing loaded.", log);
            Assert.Contains("GAME Screen added: MyGuiScreenMessageBox", log);
            Assert.DoesNotContain(log, line => line.StartsWith("GAME World 'No such world' loaded", StringComparison.Ordinal));
        }
    }
}
