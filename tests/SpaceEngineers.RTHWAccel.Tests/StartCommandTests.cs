using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace SpaceEngineers.RTHWAccel.Tests
{
    // One run of the start command as a user plays it: diagnostics on, the overlay gate, two walk workers, the test
    // world loaded, then on the game's window (xdotool, in the tests' Xvfb display) the tracing toggle's key without its
    // modifiers, the toggle twice, F8, a flight forward and the screenshot key. What the native layer, the plugin's
    // mirrors, frame hook, shader patch and hotkeys did is read back from the log.
    public sealed class PlayedRun : IDisposable
    {
        private readonly string m_folder = Path.Combine(Path.GetTempPath(), "RTHWAccel-played-" + Guid.NewGuid().ToString("N"));

        public readonly string[] Log;
        public readonly bool Quit;

        public PlayedRun()
        {
            string settings = Path.Combine(m_folder, "SpaceEngineers.RTHWAccel.ini");
            string log = Path.Combine(m_folder, "SpaceEngineers.RTHWAccel.log");
            Directory.CreateDirectory(m_folder);
            File.WriteAllLines(settings, new[] { "[General]", "Diagnostics = true", "[RayTracing]", "GateMode = overlay",
                "DebugView = normals", "[Debug]", "AutoLoadWorld = Test world", "FreeCamera = true", "TracingToggleKey = Ctrl+Shift+F2",
                "ScreenshotKey = F12", "WalkWorkers = 2", "AutoQuitSeconds = 25" });
            using (var game = StartCommand.Start(settings))
            {
                if (Ready(log))
                {
                    string window = Xdotool("search --onlyvisible --pid " + game.Id).Split('\n')[0].Trim();
                    Xdotool("windowfocus " + window);
                    Press("F2", 200);
                    Press("ctrl+shift+F2", 200);
                    Thread.Sleep(500);
                    Press("ctrl+shift+F2", 200);
                    Press("F8", 200);
                    Press("w", 1500);
                    Press("F12", 200);
                }
                Quit = game.WaitForExit(180000);
                if (!Quit)
                    game.Kill();
            }
            Log = File.ReadAllLines(log);
        }

        // Waits until the world is loaded; false after two minutes.
        private static bool Ready(string log)
        {
            for (int wait = 0; wait < 1200; wait++)
            {
                Thread.Sleep(100);
                using (var reader = new StreamReader(new FileStream(log, FileMode.OpenOrCreate, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)))
                    if (reader.ReadToEnd().Contains("INFO Debug: the world 'Test world' is ready."))
                        return true;
            }
            return false;
        }

        // A key held on the focused window for a while, longer than the hotkeys' poll and a game update.
        private static void Press(string key, int milliseconds)
        {
            Xdotool("keydown " + key);
            Thread.Sleep(milliseconds);
            Xdotool("keyup " + key);
            Thread.Sleep(300);
        }

        private static string Xdotool(string arguments)
        {
            using (var tool = Process.Start(new ProcessStartInfo("xdotool", arguments) { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                string output = tool.StandardOutput.ReadToEnd();
                tool.WaitForExit();
                return output;
            }
        }

        public void Dispose()
        {
            foreach (Match shot in Log.Select(line => Regex.Match(line, "^INFO Screenshot: (.+)$")).Where(m => m.Success))
                File.Delete(shot.Groups[1].Value);
            Directory.Delete(m_folder, true);
        }
    }

    public sealed class StartCommandTests : IClassFixture<PlayedRun>
    {
        // The recorder's summary of what the core holds, as the frame hook logs it.
        private static readonly Regex Summary = new Regex(@"^INFO Recorder: frame (\d+), .*camera \(([^)]*)\), .* (\d+) instances, "
            + @"(\d+) buckets \(\d+ blocks\), (\d+) skins \((\d+) bones\), \d+ lights \((\d+) point, (\d+) spot, (\d+) masked\), "
            + @"\d+ decals, (\d+) voxel materials, environment far set close set, refused: (.*)\.$");
        // What the lighting hooks sent in the frames since the summary before.
        private static readonly Regex Lighting = new Regex(@" (\d+) frames since the last summary \((\d+) with a lighting list, "
            + @"(\d+) with a lamp-pass bind, (\d+) with a sun pass, (\d+) with the game's frame constants\), ");

        private readonly PlayedRun m_run;

        public StartCommandTests(PlayedRun run)
        {
            m_run = run;
        }

        private Match[] Summaries()
        {
            var summaries = m_run.Log.Select(line => Summary.Match(line)).Where(match => match.Success).ToArray();
            Assert.True(summaries.Length >= 2, "Fewer than two recorder summaries:\n" + string.Join("\n", m_run.Log));
            return summaries;
        }

        private static int Count(Match summary, int group) => int.Parse(summary.Groups[group].Value);

        [Fact]
        public void TheCoreHoldsTheGamesScene()
        {
            Assert.Contains("INFO Lighting hooks installed (MyGBufferResolver.DoWork, MyLightsRendering.Render, "
                + "RenderDirectionalEnvironmentLight, gate).", m_run.Log);
            var last = Summaries().Last();

            // The dummy model instance is left out: four model instances, three renderables and the voxel cell.
            Assert.Equal(8, Count(last, 3));
            Assert.Equal(2, Count(last, 4));
            // The character's two parts map four and two of its bones: one skin with two palettes.
            Assert.Equal(1, Count(last, 5));
            Assert.Equal(6, Count(last, 6));
            // Of the two spot lamps only the one whose reflector texture exists carries a mask.
            Assert.Equal(new[] { 2, 2, 1 }, new[] { Count(last, 7), Count(last, 8), Count(last, 9) });
            Assert.Equal(2, Count(last, 10));
            Assert.Equal("0 frames, 0 instances, 0 overrides, 0 buckets, 0 skins, 0 handles, 0 lighting lists, 0 lighting binds, "
                + "0 sun passes", last.Groups[11].Value);
            // Every frame got its lighting list, the lamp pass's bind and the sun pass, and came with the game's frame constants.
            var lighting = Lighting.Match(last.Value);
            Assert.True(Count(lighting, 1) > 0, last.Value);
            Assert.Equal(Enumerable.Repeat(Count(lighting, 1), 4), new[] { 2, 3, 4, 5 }.Select(group => Count(lighting, group)));
            // The mirror's report every 600 frames: nothing refused.
            Assert.Contains(m_run.Log, line => Regex.IsMatch(line, @"^INFO Scene mirror: walk .* 0 refused, "));
        }

        [Fact]
        public void TheGameReloadsThePatchedShaders()
        {
            Assert.Contains(m_run.Log, line => Regex.IsMatch(line, @"^GAME Renderer: loaded 3 lighting shaders from .*; patched: none\)\.$"));
            var patch = m_run.Log.Select(line => Regex.Match(line, @"^INFO Shader patch: \d+ files mirrored from .* to (.*); .* patched and compiled in 8 variants"))
                .Single(match => match.Success);
            int reloaded = Array.IndexOf(m_run.Log, "GAME Renderer: reloaded 3 lighting shaders from " + patch.Groups[1].Value
                + " (6 files read with their includes; patched: LightDir.hlsl, LightPoint.hlsl, LightSpot.hlsl).");
            // The reload's time is taken once the render thread has reloaded.
            int took = Array.FindIndex(m_run.Log, line => Regex.IsMatch(line, @"^INFO Shader patch: patched in \d+ ms; the game's reload took \d+ ms\.$"));
            Assert.True(reloaded >= 0 && took > reloaded, "reloaded at line " + reloaded + ", timed at line " + took);
        }

        [Fact]
        public void TheNativeLayerStartsThePluginAndItsCoreWithTheSettingsFilesModes()
        {
            int passed = Array.IndexOf(m_run.Log, "INFO Detour self-test passed.");
            Assert.True(passed >= 0 && passed < Array.IndexOf(m_run.Log, "INFO Plugin.Start returned 0."), string.Join("\n", m_run.Log.Take(20)));
            Assert.Contains(m_run.Log, line => Regex.IsMatch(line, @"^INFO Recorder: initialized on device 0x[0-9A-F]+, gate mode overlay, debug view 1, "));
        }

        [Fact]
        public void EachPressOfTheTracingToggleKeyTogglesOnce()
        {
            // The key without its modifiers toggles nothing; with them, off, then back to the settings file's traced mode.
            Assert.Equal(new[] { "INFO Tracing toggle: gate mode Off.", "INFO Tracing toggle: gate mode Overlay." },
                m_run.Log.Where(line => line.StartsWith("INFO Tracing toggle: ", StringComparison.Ordinal)));
        }

        [Fact]
        public void TheScreenshotKeyWritesTheWindowAsAPng()
        {
            string shot = m_run.Log.Select(line => Regex.Match(line, "^INFO Screenshot: (.+)$")).Single(match => match.Success).Groups[1].Value;
            byte[] png = File.ReadAllBytes(shot);

            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, png.Take(4));
            // The header's width and height (big-endian) are the window's.
            Assert.Equal(new byte[] { 0, 0, 5, 0, 0, 0, 3, 0x20 }, png.Skip(16).Take(8));
        }

        [Fact]
        public void TheGameWithWalkWorkersEndsByItself()
        {
            Assert.Contains("INFO Scene mirror: the walk reads the game's objects on 2 worker threads and the render thread.", m_run.Log);
            Assert.Contains("GAME Game closed.", m_run.Log.SkipWhile(line => !line.StartsWith("INFO Debug: quitting the game after 25 s")));
            Assert.True(m_run.Quit, "The game did not end by itself.");
        }

        [Fact]
        public void TheFramesCameraFollowsTheFreeCamera()
        {
            Assert.True(Summaries().Select(summary => summary.Groups[2].Value).Distinct().Count() > 1,
                "The camera did not move:\n" + string.Join("\n", m_run.Log.Where(line => Summary.IsMatch(line) || line.StartsWith("GAME"))));
        }
    }
}
