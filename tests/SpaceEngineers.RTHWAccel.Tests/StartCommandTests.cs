using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace SpaceEngineers.RTHWAccel.Tests
{
    // One run of the start command as a user plays it: diagnostics on, the test world loaded, then on the game's
    // window (xdotool, in the tests' Xvfb display) the tracing toggle twice, F8 and a flight forward. What the
    // native layer, the plugin's mirrors, frame hook, shader patch and hotkeys did is read back from the log.
    public sealed class PlayedRun : IDisposable
    {
        private readonly string m_folder = Path.Combine(Path.GetTempPath(), "RTHWAccel-played-" + Guid.NewGuid().ToString("N"));

        public readonly string[] Log;

        public PlayedRun()
        {
            string settings = Path.Combine(m_folder, "SpaceEngineers.RTHWAccel.ini");
            string log = Path.Combine(m_folder, "SpaceEngineers.RTHWAccel.log");
            Directory.CreateDirectory(m_folder);
            File.WriteAllLines(settings, new[] { "[General]", "Diagnostics = true", "[Debug]", "AutoLoadWorld = Test world",
                "FreeCamera = true", "TracingToggleKey = F2", "AutoQuitSeconds = 25" });
            using (var game = StartCommand.Start(settings))
            {
                if (Ready(log))
                {
                    string window = Xdotool("search --onlyvisible --pid " + game.Id).Split('\n')[0].Trim();
                    Xdotool("windowfocus " + window);
                    Press("F2", 200);
                    Thread.Sleep(500);
                    Press("F2", 200);
                    Press("F8", 200);
                    Press("w", 1500);
                }
                if (!game.WaitForExit(180000))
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
            Directory.Delete(m_folder, true);
        }
    }

    public sealed class StartCommandTests : IClassFixture<PlayedRun>
    {
        // The recorder's summary of what the core holds, as the frame hook logs it.
        private static readonly Regex Summary = new Regex(@"^INFO Recorder: frame (\d+), .*camera \(([^)]*)\), .* (\d+) instances, "
            + @"(\d+) buckets \(\d+ blocks\), (\d+) skins \((\d+) bones\), \d+ lights \((\d+) point, (\d+) spot, (\d+) masked\), "
            + @"(\d+) decals, (\d+) voxel materials, environment far set close set, refused: (.*)\.$");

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
            Assert.True(Count(last, 10) > 0);
            Assert.Equal(2, Count(last, 11));
            Assert.Equal("0 frames, 0 instances, 0 overrides, 0 buckets, 0 skins, 0 handles", last.Groups[12].Value);
            // The mirror's report every 600 frames: nothing refused.
            Assert.Contains(m_run.Log, line => Regex.IsMatch(line, @"^INFO Scene mirror: walk .* 0 refused, "));
        }

        [Fact]
        public void TheGameReloadsThePatchedShaders()
        {
            Assert.Contains(m_run.Log, line => Regex.IsMatch(line, @"^GAME Renderer: loaded 3 lighting shaders from .*; patched: none\)\.$"));
            var patch = m_run.Log.Select(line => Regex.Match(line, @"^INFO Shader patch: \d+ files mirrored from .* to (.*); .* patched and compiled in 8 variants"))
                .Single(match => match.Success);
            Assert.Contains("GAME Renderer: reloaded 3 lighting shaders from " + patch.Groups[1].Value + " (6 files read with their includes; "
                + "patched: LightDir.hlsl, LightPoint.hlsl, LightSpot.hlsl).", m_run.Log);
        }

        [Fact]
        public void TheNativeLayerStartsThePlugin()
        {
            int passed = Array.IndexOf(m_run.Log, "INFO Detour self-test passed.");
            Assert.True(passed >= 0 && passed < Array.IndexOf(m_run.Log, "INFO Plugin.Start returned 0."), string.Join("\n", m_run.Log.Take(20)));
            Assert.Matches(@"^INFO Recorder: frame 1, 1280x800, ", m_run.Log.First(line => line.StartsWith("INFO Recorder: frame ")));
        }

        [Fact]
        public void TheTracingToggleKeyFiresOnTheGamesWindow()
        {
            int off = Array.IndexOf(m_run.Log, "INFO Tracing toggle: gate mode Off.");
            Assert.True(off >= 0, string.Join("\n", m_run.Log.Where(line => line.Contains("oggle"))));
            Assert.Contains("INFO Tracing toggle: gate mode Replace.", m_run.Log.Skip(off));
        }

        [Fact]
        public void TheFramesCameraFollowsTheFreeCamera()
        {
            Assert.True(Summaries().Select(summary => summary.Groups[2].Value).Distinct().Count() > 1,
                "The camera did not move:\n" + string.Join("\n", m_run.Log.Where(line => Summary.IsMatch(line) || line.StartsWith("GAME"))));
        }
    }
}
