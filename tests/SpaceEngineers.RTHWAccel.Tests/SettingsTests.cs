/*
 * Each test gets its own folder under the temp path, made in the constructor and deleted with its
 * contents in Dispose, so a file written through WriteFile never reaches another test. Load and
 * SaveMenuSettings are run on real files: one test reads a file with every section and several bad
 * values, and another saves menu changes and loads them back. The other tests call Settings'
 * static parsers directly with literal strings and compare the results.
 */
using System;
using System.IO;
using Xunit;

namespace SpaceEngineers.RTHWAccel.Tests
{
    // The settings file through the plugin's own Settings (read and written by kernel32's stand-in,
    // libwin32.so), and the parsers Load uses.
    public sealed class SettingsTests : IDisposable
    {
        /// <summary>
        /// xunit builds a new instance for each test, and the GUID gives each instance a folder of
        /// its own, so tests running side by side never share a file.
        /// </summary>
        private readonly string m_folder = Path.Combine(Path.GetTempPath(), "RTHWAccel-settings-" + Guid.NewGuid().ToString("N"));

        public SettingsTests()
        {
            Directory.CreateDirectory(m_folder);
        }

        public void Dispose()
        {
            // The recursive delete removes the folder together with the settings file written into
            // it.
            Directory.Delete(m_folder, true);
        }

        private string WriteFile(string text)
        {
            // Every test uses the same file name inside its own folder, so a second WriteFile in
            // one test overwrites the first.
            string path = Path.Combine(m_folder, "SpaceEngineers.RTHWAccel.ini");
            File.WriteAllText(path, text);
            return path;
        }

        [Fact]
        public void LoadReadsEverySection()
        {
            // The inline comment after 'no' has to be stripped, or Enabled would not read as
            // false; blank lines and a leading comment line must be skipped as well.
            string path = WriteFile(
                "; A made-up settings file.\n" +
                "[General]\n" +
                "Enabled = no ; comment after the value\n" +
                "\n" +
                "[RayTracing]\n" +
                "GateMode = Overlay\n" +
                "Denoiser = filter\n" +
                "DlssMode = balanced\n" +
                "UpscalingMode = bogus\n" +
                "LightTree = maybe\n" +
                "LampIntensity = 150\n" +
                "FsrSharpness = 0.25\n" +
                "Upscaler = none\n" +
                "\n" +
                "[Debug]\n" +
                "FrameGeneration = on\n" +
                "WalkWorkers = 32\n" +
                "TracingToggleKey = ctrl+F2\n");

            Settings settings = Settings.Load(path);

            Assert.False(settings.Enabled);
            Assert.Equal(GateMode.Overlay, settings.GateMode);
            Assert.Equal(Denoiser.Filter, settings.Denoiser);
            // An unknown UpscalingMode falls back to the legacy DlssMode key.
            Assert.Equal(DlssMode.Balanced, settings.DlssMode);
            // A bad value and a value out of range keep the defaults.
            Assert.True(settings.LightTree);
            Assert.Equal(1.0f, settings.LampIntensity);
            Assert.Equal(0.25f, settings.FsrSharpness);
            // The value 'none' is read as Upscaler.Off.
            Assert.Equal(Upscaler.Off, settings.Upscaler);
            // FrameGeneration = on is not kept as written: the loaded string is "dlss".
            Assert.Equal("dlss", settings.FrameGeneration);
            // The written 32 is not kept; the loaded count is 16.
            Assert.Equal(16, settings.WalkWorkers);
            Assert.Equal("ctrl+F2", settings.TracingToggleKeyName);
            // The name keeps its text as written, while the combo is the key's code OR'd with the
            // Ctrl flag.
            Assert.Equal(0x71 | Settings.ComboCtrl, settings.TracingToggleKey);
        }

        [Fact]
        public void SaveMenuSettingsRoundTrips()
        {
            // Both keys already exist in the file, so the save must replace their values, as the
            // final check on "DlssMode= quality" shows.
            string path = WriteFile("[RayTracing]\nGateMode = replace\nDlssMode = balanced\n");
            Settings settings = Settings.Load(path);
            settings.GateMode = GateMode.Off;
            settings.DlssMode = DlssMode.Quality;
            settings.Upscaler = Upscaler.Fsr;
            settings.FsrSharpness = 0.333f;
            settings.FrameGenerationMode = FrameGenerationMode.Fsr;
            settings.CharacterLights = false;
            settings.EmissiveIntensity = 2.5f;

            // SaveMenuSettings writes to the Path the settings were loaded from and returns true
            // on success; the second Load reads that same file back.
            Assert.True(settings.SaveMenuSettings());
            Settings loaded = Settings.Load(path);

            Assert.Equal(GateMode.Off, loaded.GateMode);
            Assert.Equal(DlssMode.Quality, loaded.DlssMode);
            Assert.Equal(Upscaler.Fsr, loaded.Upscaler);
            // Two decimals are kept.
            Assert.Equal(0.33f, loaded.FsrSharpness);
            Assert.Equal(FrameGenerationMode.Fsr, loaded.FrameGenerationMode);
            Assert.False(loaded.CharacterLights);
            Assert.Equal(2.5f, loaded.EmissiveIntensity);
            // The legacy key follows the new mode.
            Assert.Contains("DlssMode= quality", File.ReadAllText(path));
        }

        [Theory]
        [InlineData("")]
        [InlineData("missing-folder/SpaceEngineers.RTHWAccel.ini")]
        public void SaveMenuSettingsFailsWithoutWritableFile(string name)
        {
            // Both an empty Path and a file in a folder that was never created make the save
            // return false instead of throwing.
            Settings settings = new Settings { Path = name.Length > 0 ? Path.Combine(m_folder, name) : "" };

            Assert.False(settings.SaveMenuSettings());
        }

        [Theory]
        [InlineData("ctrl+alt+F9", 0x78 | Settings.ComboCtrl | Settings.ComboAlt)]
        [InlineData("win+F5", 0)]
        [InlineData("ctrl+", 0)]
        public void KeyCombo(string text, int combo)
        {
            // A valid combo is a key code OR'd with modifier flags; an unsupported modifier (win)
            // or a missing key after the plus gives 0.
            Assert.Equal(combo, Settings.KeyCombo(text));
        }

        [Theory]
        [InlineData(" q ", (int)'Q')]
        [InlineData("f24", 0x87)]
        [InlineData("F25", 0)]
        [InlineData("Pause", 0x13)]
        [InlineData("Tab", 0)]
        public void VirtualKey(string name, int key)
        {
            // Names are trimmed and matched without regard to case (' q ' gives 'Q', 'f24' is
            // accepted); F25 and Tab both give 0.
            Assert.Equal(key, Settings.VirtualKey(name));
        }

        /// <summary>
        /// Traced: '10,20' and '7,8' are kept as flat x,y values; 'bad' and '3,4,5' are malformed,
        /// '5,-1' has a negative coordinate, and 65536 is too large.
        /// </summary>
        [Fact]
        public void ParsePixels()
        {
            // Malformed pairs, negative and too large coordinates are dropped.
            Assert.Equal(new[] { 10, 20, 7, 8 }, Settings.ParsePixels("10,20 bad 5,-1\t7,8 65536,1 3,4,5"));
        }

        /// <summary>
        /// The underscore is dropped when matching, and 'off' maps to Dlaa instead of to the
        /// Balanced fallback that is passed in.
        /// </summary>
        [Theory]
        [InlineData("Ultra_Performance", "UltraPerformance")]
        [InlineData("off", "Dlaa")]
        public void ParseDlssMode(string text, string mode)
        {
            // Modes are given by name: the enum is internal and the theory public.
            Assert.Equal(mode, Settings.ParseDlssMode(text, DlssMode.Balanced).ToString());
        }

        /// <summary>
        /// Spaces are trimmed, 'yes' gives Auto and '0' gives Off, and null returns the fallback
        /// passed in, Dlss here.
        /// </summary>
        [Theory]
        [InlineData(" FSR ", "Fsr")]
        [InlineData("yes", "Auto")]
        [InlineData("0", "Off")]
        [InlineData(null, "Dlss")]
        public void ParseFrameGeneration(string text, string mode)
        {
            Assert.Equal(mode, Settings.ParseFrameGeneration(text, FrameGenerationMode.Dlss).ToString());
        }

        [Fact]
        public void PresenterModeFor()
        {
            Assert.Equal(4, Settings.PresenterModeFor("fsr"));
        }
    }
}
