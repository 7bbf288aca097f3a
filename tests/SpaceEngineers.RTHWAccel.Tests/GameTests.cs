using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace SpaceEngineers.RTHWAccel.Tests
{
    // A run of the start command (the game program, which starts the plugin) with the debug automation in a settings
    // file of the tests' own, shared by the tests. The program runs in the display the tests run in (tests/run's Xvfb).
    public sealed class GameRuns : IDisposable
    {
        private readonly string m_folder = Path.Combine(Path.GetTempPath(), "RTHWAccel-game-" + Guid.NewGuid().ToString("N"));

        public readonly string Settings;
        public readonly string[] Log;

        public GameRuns()
        {
            Settings = Path.Combine(m_folder, "SpaceEngineers.RTHWAccel.ini");
            Log = Run(Settings, "AutoLoadWorld = Test world", "TestMenu = true", "InspectorSequence = true",
                "FreeCamera = true", "ScreenshotKey = F12", "AutoQuitSeconds = 20");
        }

        public void Dispose()
        {
            // The screenshots went to the game's Screenshots folder.
            foreach (Match shot in Log.Select(line => Regex.Match(line, "^GAME Screenshot saved: (.+)$")).Where(m => m.Success))
                File.Delete(shot.Groups[1].Value);
            Directory.Delete(m_folder, true);
        }

        // The log of a run; a game that does not quit by itself within 3 minutes is ended, and its log says so.
        private static string[] Run(string settings, params string[] lines)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(settings));
            File.WriteAllLines(settings, new[] { "[Debug]" }.Concat(lines));
            bool quit;
            using (var game = StartCommand.Start(settings))
            {
                quit = game.WaitForExit(180000);
                if (!quit)
                    game.Kill();
            }
            string[] log = File.ReadAllLines(Path.Combine(Path.GetDirectoryName(settings), "SpaceEngineers.RTHWAccel.log"));
            return quit ? log : log.Concat(new[] { StartCommand.Killed }).ToArray();
        }
    }

    // The start command, as the README gives it, with a settings file of the test's own.
    internal static class StartCommand
    {
        public const string Killed = "(The game did not quit by itself and was ended.)";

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
        public void AutoLoadWorldLoadsTheWorldAndAutoQuitSecondsEndsTheGame()
        {
            Line("GAME World 'Test world' loaded.", Line("INFO Debug: loading the world 'Test world' (AutoLoadWorld)."));
            Line("INFO Debug: the world 'Test world' is ready.");
            Line("GAME Game closed.", Line("INFO Debug: quitting the game after 20 s (AutoQuitSeconds)."));
            Assert.DoesNotContain(StartCommand.Killed, m_runs.Log);
        }

        [Fact]
        public void TestMenuAnswersEachBoxAndSavesTheOptionsScreensSettings()
        {
            // DLSS Frame Generation is unavailable without an NVIDIA GPU: it goes back to off with an error box, which
            // is answered before the next choice.
            int unavailable = Line("WARNING Options screen: DLSS Frame Generation is unavailable");
            Line("GAME Screen added: MyGuiScreenMessageBox (Error: DLSS Frame Generation is unavailable: ", unavailable);
            Line("GAME Screen removed: MyGuiScreenMessageBox", unavailable);
            int closed = Line("INFO Debug: test menu: both screens closed.", unavailable);
            var boxes = m_runs.Log.Take(closed).Where(line => line.StartsWith("GAME Screen added: MyGuiScreenMessageBox", StringComparison.Ordinal));
            Assert.Equal(boxes.Count(), m_runs.Log.Take(closed).Count(line => line == "GAME Screen removed: MyGuiScreenMessageBox"));

            string[] saved = File.ReadAllLines(m_runs.Settings).Select(line => line.Replace(" ", "")).ToArray();
            // The last choices of both pickers: the last upscaling mode and FSR frame generation.
            Assert.Contains("UpscalingMode=ultra-performance", saved);
            Assert.Contains("FrameGeneration=fsr", saved);
            // The core got the last upscaling mode too.
            Assert.Contains("upscaling mode ultra performance", m_runs.Log.Last(line => line.StartsWith("INFO Recorder: frame ", StringComparison.Ordinal)));
        }

        [Fact]
        public void InspectorSequenceShootsEachViewBeforeTheNextAndZoomsTheFreeCamera()
        {
            Line("INFO Free camera: the spectator camera (F8 free, F6 back to the character)");
            string[] shots = m_runs.Log.Select(line => Regex.Match(line, "^INFO Debug: inspector: .*shot (.+\\.png)\\.$"))
                .Where(match => match.Success).Select(match => match.Groups[1].Value).ToArray();
            Assert.Equal(3, shots.Distinct().Count());
            foreach (string shot in shots)
            {
                Assert.True(File.Exists(shot), shot);
                // Written before the step that names it is logged, so before the next step changes the view.
                int saved = Array.IndexOf(m_runs.Log, "GAME Screenshot saved: " + shot);
                int named = Array.FindIndex(m_runs.Log, line => line.StartsWith("INFO Debug: inspector: ") && line.EndsWith("shot " + shot + "."));
                Assert.True(saved >= 0 && saved < named, shot);
            }
            string zoomed = m_runs.Log[Line("INFO Debug: inspector: zoomed in to a field of view of ")];
            float fov = float.Parse(Regex.Match(zoomed, "of view of ([0-9.]+);").Groups[1].Value, CultureInfo.InvariantCulture);

            // One notch in from the game's 70 degrees: 0.9 of it.
            Assert.Equal(70f * (float)Math.PI / 180f * 0.9f, fov, 4);
        }
    }
}
