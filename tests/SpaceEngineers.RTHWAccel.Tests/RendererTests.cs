using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace SpaceEngineers.RTHWAccel.Tests
{
    // One run of the start command with diagnostics on and the test world loaded: what the plugin's mirrors, frame
    // hook and shader patch did with the game's renderer, read back from the log.
    public sealed class RendererRun : IDisposable
    {
        private readonly string m_folder = Path.Combine(Path.GetTempPath(), "RTHWAccel-renderer-" + Guid.NewGuid().ToString("N"));

        public readonly string[] Log;

        public RendererRun()
        {
            string settings = Path.Combine(m_folder, "SpaceEngineers.RTHWAccel.ini");
            Directory.CreateDirectory(m_folder);
            File.WriteAllLines(settings, new[] { "[General]", "Diagnostics = true", "[Debug]", "AutoLoadWorld = Test world", "AutoQuitSeconds = 20" });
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
            using (var game = Process.Start(start))
            {
                game.OutputDataReceived += delegate { };
                game.BeginOutputReadLine();
                if (!game.WaitForExit(180000))
                    game.Kill();
            }
            Log = File.ReadAllLines(Path.Combine(m_folder, "SpaceEngineers.RTHWAccel.log"));
        }

        public void Dispose()
        {
            Directory.Delete(m_folder, true);
        }
    }

    public sealed class RendererTests : IClassFixture<RendererRun>
    {
        // The recorder's summary of what the core holds, as the frame hook logs it.
        private static readonly Regex Summary = new Regex(@"^INFO Recorder: frame (\d+), .*camera \(([^)]*)\), .* (\d+) instances, "
            + @"(\d+) buckets \(\d+ blocks\), (\d+) skins \((\d+) bones\), \d+ lights \((\d+) point, (\d+) spot, (\d+) masked\), "
            + @"(\d+) decals, (\d+) voxel materials, environment far set close set, refused: (.*)\.$");

        private readonly RendererRun m_run;

        public RendererTests(RendererRun run)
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
        public void TheFramesCameraFollowsTheGame()
        {
            Assert.True(Summaries().Select(summary => summary.Groups[2].Value).Distinct().Count() > 1,
                "The camera did not move:\n" + string.Join("\n", m_run.Log.Where(line => Summary.IsMatch(line))));
        }
    }
}
