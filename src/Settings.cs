/*
 * Reads plugin settings from a Windows ini file through the kernel32 profile-string calls, turns
 * each key into a typed field, and writes the menu-editable subset back to the same file. Load
 * builds a fresh instance and passes each field's initial value as the fallback, so a missing,
 * unrecognised or out-of-range entry leaves that default in place. Every read goes through
 * ReadString, which strips ';' comments and surrounding whitespace, and then through a per-type
 * parser. The name helpers and parsers are paired so that the text SaveMenuSettings writes parses
 * back to the same values. The Path recorded by Load is the only link to saving, so an instance
 * with an empty Path cannot be saved.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using VRageMath;

namespace SpaceEngineers.RTHWAccel
{
    // Runtime settings read from an ini file: switches in "[General]", rendering knobs in
    // "[RayTracing]", and diagnostic-only knobs in "[Debug]".
    internal sealed class Settings
    {
        public bool Diagnostics = false;
        public Denoiser Denoiser;
        public DlssMode DlssMode;
        public Upscaler Upscaler;
        /// <summary>
        /// Load keeps this default of 0 when the file holds a value outside that range.
        /// </summary>
        public float FsrSharpness = 0f; // accepted range [0, 1]
        public double AutoQuitSeconds = 0;
        public bool InspectorSequence = false;
        public bool SeatInCockpit = false;
        public bool TestDecals = false;
        public bool TestMenu = false;
        public bool MirrorTransparent = false;
        public FrameGenerationMode FrameGenerationMode;
        public bool CaptureWindow;
        public bool Foreground = false;
        public float FrameLimit;
        public bool SampleThreads = false;
        public bool WalkAlternate = false;
        public bool FreeCamera = false;
        public int ScreenshotKey; // virtual-key code plus Combo* modifier bits; 0 = none
        public int TracingToggleKey; // virtual-key code plus Combo* modifier bits; 0 = none
        public string ScreenshotKeyName = "";
        public string TracingToggleKeyName = "";
        /// <summary>
        /// "alternate" also yields -1, and WalkAlternate records that spelling separately.
        /// </summary>
        public int WalkWorkers = -1; // clamped to [-1, 16]; non-numeric text gives -1
        public string Presenter = "game";
        /// <summary>
        /// This is the lowercase frame-generation name after Load's fallbacks. It may name a mode
        /// with no enum member, such as "streamline" or "fsr-chain", which FrameGenerationMode
        /// cannot express.
        /// </summary>
        public string FrameGeneration = "off";
        /// <summary>
        /// Load truncates the parsed double toward zero, so "1.9" becomes 1.
        /// </summary>
        public int PresentSync = -1;
        public int FrameGenReflex = -1; // -1 = automatic, 0 = off, 1 = low, 2 = boost
        /// <summary>
        /// Lowercased on load; the raw text is kept and not interpreted here.
        /// </summary>
        public string HandOffOrder = "";
        public GateMode GateMode = GateMode.Replace;
        public DebugView DebugView = DebugView.Lit;
        public float PatternStrength = 0.5f;
        public bool CharacterLights = true;
        public bool DecalLights = true;
        public bool LightTree = true;
        public float LampIntensity = 1.0f; // accepted range [0, 100]
        public float EmissiveIntensity = 1.0f; // accepted range [0, 100]
        public bool PatchShaders = true;
        public bool SceneMirror = true;
        public string AutoLoadWorld = "";
        public string TracePath = "";
        public string CapturePath = "";
        public string LookAtSkins = "";
        /// <summary>
        /// Always has an even count, because ParsePixels adds only complete pairs.
        /// </summary>
        public int[] Probes = new int[0]; // flat x,y pixel pairs

        public string Path = ""; // current ini path, for SaveMenuSettings
        /// <summary>
        /// Read from [General] and saved by no method in this class.
        /// </summary>
        public bool Enabled = true;
        /// <summary>
        /// Floats are formatted with the invariant culture, so the text uses '.' as the decimal
        /// separator whatever the user's locale is.
        /// </summary>
        public override string ToString()
        {
            return "GateMode=" + GateMode + ", DebugView=" + DebugView + ", Denoiser=" + Denoiser +
                ", CharacterLights=" + CharacterLights + ", DecalLights=" + DecalLights + ", LightTree=" + LightTree +
                ", UpscalingMode=" + DlssMode + ", Upscaler=" + Upscaler + ", FsrSharpness=" + FsrSharpness.ToString(CultureInfo.InvariantCulture) +
                ", LampIntensity=" + LampIntensity.ToString(CultureInfo.InvariantCulture) + ", EmissiveIntensity=" + EmissiveIntensity.ToString(CultureInfo.InvariantCulture) +
                ", PatternStrength=" + PatternStrength.ToString(CultureInfo.InvariantCulture) +
                ", PatchShaders=" + PatchShaders + ", SceneMirror=" + SceneMirror;
        }

        // Rewrites the menu-persisted [RayTracing] keys. Each value carries a single leading space
        // as separator, which ReadString trims again on the next load.
        public bool SaveMenuSettings()
        {
            // Instances built directly, rather than through Load with a path, have no file to
            // write to.
            if (String.IsNullOrEmpty(Path))
            {
                return false;
            }
            CultureInfo ic = CultureInfo.InvariantCulture;
            // The non-short-circuit &= runs every Write even after one fails, so the remaining
            // keys are still saved and the result is true only if every write succeeded.
            bool ok = true;
            ok &= Write("GateMode", GateMode == GateMode.Off ? "off" :
                GateMode == GateMode.Overlay ? "overlay" : GateMode == GateMode.RoundTrip ? "roundtrip" : "replace");
            ok &= Write("Denoiser", Denoiser == Denoiser.RayReconstruction ? "rr" : Denoiser == Denoiser.Filter ? "filter" : "auto");
            ok &= Write("UpscalingMode", DlssModeName(DlssMode));
            // The older DlssMode key is rewritten only when the file already has it, which keeps
            // both spellings in step. Load prefers UpscalingMode, so a stale DlssMode would only
            // matter if UpscalingMode were later removed. The key is not created when it is
            // absent.
            if (ReadString(Path, "RayTracing", "DlssMode", "").Length > 0)
            {
                ok &= Write("DlssMode", DlssModeName(DlssMode));
            }
            ok &= Write("Upscaler", UpscalerName(Upscaler));
            // "0.0#" keeps one to two decimals: 0.5 is written as "0.5", 1 as "1.0" and 0.333 as
            // "0.33".
            ok &= Write("FsrSharpness", FsrSharpness.ToString("0.0#", ic));
            ok &= Write("FrameGeneration", FrameGenerationName(FrameGenerationMode));
            ok &= Write("LightTree", LightTree ? "true" : "false");
            ok &= Write("CharacterLights", CharacterLights ? "true" : "false");
            ok &= Write("DecalLights", DecalLights ? "true" : "false");
            ok &= Write("LampIntensity", LampIntensity.ToString("0.0#", ic));
            ok &= Write("EmissiveIntensity", EmissiveIntensity.ToString("0.0#", ic));
            return ok;

            bool Write(string key, string value)
            {
                // Every write targets [RayTracing], the section Load reads these keys from.
                return WritePrivateProfileStringW("RayTracing", key, " " + value, Path);
            }
        }

        // Canonical names, read back by ParseDlssMode.
        internal static string DlssModeName(DlssMode mode)
        {
            // Dlaa, and any value without its own case, is written as "native", which
            // ParseDlssMode reads back as Dlaa.
            switch (mode)
            {
                case DlssMode.Quality:
                    return "quality";
                case DlssMode.Balanced:
                    return "balanced";
                case DlssMode.Performance:
                    return "performance";
                case DlssMode.UltraPerformance:
                    return "ultra-performance";
                default:
                    return "native";
            }
        }

        internal static string FrameGenerationName(FrameGenerationMode mode)
        {
            // Off and any other value become "off", which ParseFrameGeneration and
            // PresenterModeFor both treat as off.
            switch (mode)
            {
                case FrameGenerationMode.Auto:
                    return "auto";
                case FrameGenerationMode.Dlss:
                    return "dlss";
                case FrameGenerationMode.Fsr:
                    return "fsr";
                default:
                    return "off";
            }
        }

        internal static FrameGenerationMode ParseFrameGeneration(string text, FrameGenerationMode fallback)
        {
            // Null counts as empty, and empty text matches no case, so it returns the fallback.
            // Boolean-style spellings map to Off or Auto, so "yes" and "1" both mean Auto.
            switch ((text ?? "").Trim().ToLowerInvariant())
            {
                case "off":
                case "false":
                case "no":
                case "0":
                    return FrameGenerationMode.Off;
                case "yes":
                case "on":
                case "auto":
                case "true":
                case "1":
                    return FrameGenerationMode.Auto;
                case "dlss":
                    return FrameGenerationMode.Dlss;
                case "fsr":
                    return FrameGenerationMode.Fsr;
                default:
                    return fallback;
            }
        }

        /// <summary>
        /// Only exact lowercase names match; Load lowercases the text before calling. A result of 0
        /// covers both "off" and unknown text, and Load uses it to normalise anything unrecognised
        /// to "off".
        /// </summary>
        internal static int PresenterModeFor(string frameGeneration)
        {
            switch (frameGeneration)
            {
                case "auto":
                    return 6;
                case "dlss":
                    return 3;
                case "fsr":
                    return 4;
                case "streamline":
                    return 2;
                case "fsr-chain":
                    return 5;
                default:
                    return 0;
            }
        }

        internal static string UpscalerName(Upscaler upscaler)
        {
            // Auto and any other value are written as "auto", which ReadUpscaler reads back as
            // Auto.
            switch (upscaler)
            {
                case Upscaler.Fsr:
                    return "fsr";
                case Upscaler.Off:
                    return "off";
                default:
                    return "auto";
            }
        }

        // Modifier bits that KeyCombo combines with a virtual-key code.
        internal const int ComboCtrl = 0x100;
        /// <summary>
        /// These bits sit above every code VirtualKey returns (at most 0x91), so they never overlap
        /// the key code.
        /// </summary>
        internal const int ComboShift = 0x200;
        internal const int ComboAlt = 0x400;

        [DllImport("kernel32.dll", EntryPoint = "WritePrivateProfileStringW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool WritePrivateProfileStringW(string section, string key, string value, string path);

        [DllImport("kernel32.dll", EntryPoint = "GetPrivateProfileStringW", CharSet = CharSet.Unicode)]
        private static extern int GetPrivateProfileStringW(string section, string key, string fallback, StringBuilder value, int size, string path);

        /// <summary>
        /// Fields with no initializer (Denoiser, DlssMode, Upscaler, FrameGenerationMode,
        /// CaptureWindow, FrameLimit) start at their type's default value. That default is the
        /// fallback when the file has no usable entry.
        /// </summary>
        public static Settings Load(string path)
        {
            Settings settings = new Settings();
            settings.Path = path ?? "";
            settings.Enabled = ReadBool(path, "General", "Enabled", settings.Enabled);
            settings.Diagnostics = ReadBool(path, "General", "Diagnostics", settings.Diagnostics);
            settings.GateMode = ReadGateMode(path, "RayTracing", "GateMode", settings.GateMode);
            settings.DebugView = ReadDebugView(path, "RayTracing", "DebugView", settings.DebugView);
            settings.PatternStrength = (float)ReadDouble(path, "RayTracing", "PatternStrength", settings.PatternStrength);
            settings.Denoiser = ReadDenoiser(path, "RayTracing", "Denoiser", settings.Denoiser);
            settings.CharacterLights = ReadBool(path, "RayTracing", "CharacterLights", settings.CharacterLights);
            settings.DecalLights = ReadBool(path, "RayTracing", "DecalLights", settings.DecalLights);
            settings.LightTree = ReadBool(path, "RayTracing", "LightTree", settings.LightTree);
            // The legacy DlssMode key is read first and used as the fallback for UpscalingMode. So
            // DlssMode=balanced alone gives Balanced, and if both keys are present UpscalingMode
            // wins unless its text is unrecognised.
            settings.DlssMode = ReadDlssMode(path, "RayTracing", "UpscalingMode", ReadDlssMode(path, "RayTracing", "DlssMode", settings.DlssMode));
            settings.Upscaler = ReadUpscaler(path, "RayTracing", "Upscaler", settings.Upscaler);
            double fsrSharpness = ReadDouble(path, "RayTracing", "FsrSharpness", settings.FsrSharpness);
            // A value outside [0, 1], such as 1.5, is dropped and the default of 0 stays.
            settings.FsrSharpness = fsrSharpness >= 0.0 && fsrSharpness <= 1.0 ? (float)fsrSharpness : settings.FsrSharpness;
            settings.LampIntensity = ReadIntensity(path, "LampIntensity", settings.LampIntensity);
            settings.EmissiveIntensity = ReadIntensity(path, "EmissiveIntensity", settings.EmissiveIntensity);
            settings.PatchShaders = ReadBool(path, "RayTracing", "PatchShaders", settings.PatchShaders);
            settings.SceneMirror = ReadBool(path, "RayTracing", "SceneMirror", settings.SceneMirror);
            settings.Presenter = ReadString(path, "Debug", "Presenter", settings.Presenter).ToLowerInvariant();
            // The [Debug] FrameGeneration key, when present, overrides the [RayTracing] mode.
            settings.FrameGenerationMode = ParseFrameGeneration(ReadString(path, "RayTracing", "FrameGeneration", ""), settings.FrameGenerationMode);
            // Unlike the [RayTracing] parser, this path keeps the raw lowercase text. Only "on" is
            // rewritten, so "yes" or "true" here end up as "off" after the check below.
            string frameGeneration = ReadString(path, "Debug", "FrameGeneration", "").ToLowerInvariant();
            if (frameGeneration == "on")
            {
                frameGeneration = "dlss";
            }
            // For example, [Debug] FrameGeneration=On becomes "dlss" and PresenterModeFor gives 3.
            // With the key absent and [RayTracing] FrameGeneration=yes, Auto is converted to
            // "auto".
            settings.FrameGeneration = frameGeneration.Length > 0 ? frameGeneration : FrameGenerationName(settings.FrameGenerationMode);
            if (PresenterModeFor(settings.FrameGeneration) == 0)
            {
                // Unknown values fall back to off.
                settings.FrameGeneration = "off";
            }
            settings.CaptureWindow = ReadBool(path, "Debug", "CaptureWindow", settings.CaptureWindow);
            settings.Foreground = ReadBool(path, "Debug", "Foreground", settings.Foreground);
            settings.FrameLimit = (float)ReadDouble(path, "Debug", "FrameLimit", settings.FrameLimit);
            settings.PresentSync = (int)ReadDouble(path, "Debug", "PresentSync", settings.PresentSync);
            string frameGenReflex = ReadString(path, "Debug", "FrameGenReflex", "").ToLowerInvariant();
            // Empty or any other text, including "auto", gives -1.
            settings.FrameGenReflex = frameGenReflex == "off" ? 0 : frameGenReflex == "low" ? 1 : frameGenReflex == "boost" ? 2 : -1;
            settings.AutoQuitSeconds = ReadDouble(path, "Debug", "AutoQuitSeconds", settings.AutoQuitSeconds);
            settings.SampleThreads = ReadBool(path, "Debug", "SampleThreads", settings.SampleThreads);
            string walkWorkers = ReadString(path, "Debug", "WalkWorkers", "");
            // The value is clamped to [-1, 16], so "40" becomes 16, "-5" becomes -1 and
            // "alternate" becomes -1.
            settings.WalkWorkers = int.TryParse(walkWorkers, out int walkParsed) ? Math.Max(-1, Math.Min(walkParsed, 16)) : -1;
            settings.WalkAlternate = walkWorkers.Equals("alternate", StringComparison.OrdinalIgnoreCase);
            settings.HandOffOrder = ReadString(path, "Debug", "HandOffOrder", settings.HandOffOrder).ToLowerInvariant();
            settings.AutoLoadWorld = ReadString(path, "Debug", "AutoLoadWorld", settings.AutoLoadWorld);
            settings.FreeCamera = ReadBool(path, "Debug", "FreeCamera", settings.FreeCamera);
            settings.InspectorSequence = ReadBool(path, "Debug", "InspectorSequence", settings.InspectorSequence);
            settings.SeatInCockpit = ReadBool(path, "Debug", "SeatInCockpit", settings.SeatInCockpit);
            settings.TestDecals = ReadBool(path, "Debug", "TestDecals", settings.TestDecals);
            settings.TestMenu = ReadBool(path, "Debug", "TestMenu", settings.TestMenu);
            settings.MirrorTransparent = ReadBool(path, "Debug", "MirrorTransparent", settings.MirrorTransparent);
            settings.ScreenshotKeyName = ReadString(path, "Debug", "ScreenshotKey", "");
            // The raw name is kept next to the decoded code; an unparseable name leaves the code
            // 0, meaning no key.
            settings.ScreenshotKey = KeyCombo(settings.ScreenshotKeyName);
            settings.TracingToggleKeyName = ReadString(path, "Debug", "TracingToggleKey", "");
            settings.TracingToggleKey = KeyCombo(settings.TracingToggleKeyName);
            settings.TracePath = ReadString(path, "Debug", "TracePath", settings.TracePath);
            settings.CapturePath = ReadString(path, "Debug", "CapturePath", settings.CapturePath);
            settings.LookAtSkins = ReadString(path, "Debug", "LookAtSkins", settings.LookAtSkins);
            // ReadString never returns null, which ParsePixels needs because it splits the text
            // without a null check.
            settings.Probes = ParsePixels(ReadString(path, "Debug", "Probes", ""));
            return settings;
        }

        // "ctrl+alt+F9" -> VK_F9 | combo bits; untokenizable -> 0.
        internal static int KeyCombo(string text)
        {
            // Tokens other than the last must be modifiers. Empty text gives one empty token,
            // which VirtualKey turns into 0.
            string[] tokens = (text ?? "").Split('+');
            int modifiers = 0;
            // Repeated modifiers only set the same bit again.
            for (int i = 0; i < tokens.Length - 1; ++i)
            {
                switch (tokens[i].Trim().ToUpperInvariant())
                {
                    case "CTRL":
                    case "CONTROL":
                        modifiers |= ComboCtrl;
                        break;
                    case "SHIFT":
                        modifiers |= ComboShift;
                        break;
                    case "ALT":
                        modifiers |= ComboAlt;
                        break;
                    default:
                        // Any unrecognised modifier rejects the whole combination; it is not
                        // skipped.
                        return 0;
                }
            }
            int vkey = VirtualKey(tokens[tokens.Length - 1]);
            // Example: "ctrl+alt+F9" gives modifiers 0x100|0x400 = 0x500 and VK_F9 = 0x78, so the
            // result is 0x578. "ctrl+" has an empty last token and yields 0.
            return vkey != 0 ? vkey | modifiers : 0;
        }

        // Menu spellings back to VK_* codes; unknown names stay 0.
        internal static int VirtualKey(string name)
        {
            string upper = (name ?? "").Trim().ToUpperInvariant();
            // A lone "F" is caught here as the letter key, 0x46, before the function-key branch is
            // tried.
            if (upper.Length == 1 && ((upper[0] >= 'A' && upper[0] <= 'Z') || (upper[0] >= '0' && upper[0] <= '9')))
            {
                return upper[0]; // VK_A-VK_Z are the ASCII codes; VK_0-VK_9 match their digits
            }
            // NumberStyles.None rejects signs and spaces, so "F+1" is refused. "F0" and "F25" fail
            // the range check and fall through to the switch, which returns 0.
            if (upper.Length >= 2 && upper[0] == 'F' && Int32.TryParse(upper.Substring(1), NumberStyles.None, CultureInfo.InvariantCulture, out int function) && function >= 1 && function <= 24)
            {
                // "F12" gives 0x70 + 12 - 1 = 0x7B.
                return 0x70 + function - 1; // VK_F1..VK_F24
            }
            switch (upper)
            {
                case "PAUSE":
                    return 0x13; // VK_PAUSE
                case "SCROLLLOCK":
                    return 0x91; // VK_SCROLL
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Tokens are separated by spaces or tabs and each must be exactly "x,y". For example,
        /// "100,200 5,6 1,2,3 -1,4" yields [100,200,5,6]: the three-part token and the negative
        /// coordinate are dropped.
        /// </summary>
        internal static int[] ParsePixels(string text)
        {
            List<int> points = new List<int>();
            foreach (string token in text.Split(new[] {' ', '\t'}, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] parts = token.Split(',');
                if (parts.Length == 2 && Int32.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int x)
                    && Int32.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int y)
                    && x >= 0 && y >= 0 && x < 65536 && y < 65536)
                {
                    points.Add(x);
                    points.Add(y);
                }
            }
            return points.ToArray();
        }

        // Spaces and underscores count as hyphens; dlaa/native/off all mean Dlaa, and unknown
        // text keeps the fallback.
        internal static DlssMode ParseDlssMode(string text, DlssMode fallback)
        {
            // "Ultra Performance" and "ultra_performance" both normalise to "ultra-performance".
            string token = (text ?? "").Trim().ToLowerInvariant().Replace(" ", "-").Replace("_", "-");
            switch (token)
            {
                case "dlaa":
                case "native":
                case "off":
                    return DlssMode.Dlaa;
                case "quality":
                    return DlssMode.Quality;
                case "balanced":
                    return DlssMode.Balanced;
                case "performance":
                    return DlssMode.Performance;
                case "ultra-performance":
                case "ultraperformance":
                    return DlssMode.UltraPerformance;
                default:
                    return fallback;
            }
        }

        private static DlssMode ReadDlssMode(string path, string section, string key, DlssMode fallback)
        {
            return ParseDlssMode(ReadString(path, section, key, ""), fallback);
        }

        private static Denoiser ReadDenoiser(string path, string section, string key, Denoiser fallback)
        {
            switch (ReadString(path, section, key, "").Trim().ToLowerInvariant())
            {
                case "auto":
                    return Denoiser.Auto;
                case "rr":
                    return Denoiser.RayReconstruction;
                case "filter":
                    return Denoiser.Filter;
                default:
                    return fallback;
            }
        }

        private static GateMode ReadGateMode(string path, string section, string key, GateMode fallback)
        {
            // ReadString has already trimmed the text, so only case is normalised here.
            switch (ReadString(path, section, key, "").ToLowerInvariant())
            {
                case "off":
                    return GateMode.Off;
                case "roundtrip":
                    return GateMode.RoundTrip;
                case "overlay":
                    return GateMode.Overlay;
                case "replace":
                    return GateMode.Replace;
                default:
                    return fallback;
            }
        }

        // Unknown spellings keep the fallback.
        private static Upscaler ReadUpscaler(string path, string section, string key, Upscaler fallback)
        {
            switch (ReadString(path, section, key, "").Trim().ToLowerInvariant())
            {
                case "auto":
                    return Upscaler.Auto;
                case "fsr":
                    return Upscaler.Fsr;
                case "off":
                // "none" is accepted on input, but UpscalerName writes "off".
                case "none":
                    return Upscaler.Off;
                default:
                    return fallback;
            }
        }

        // Trim leading/trailing whitespace and cut the key value at any ';' comment, so a line such
        // as "Upscaler = auto ; comment" never carries stray whitespace or comments.
        private static string ReadString(string path, string section, string key, string fallback)
        {
            // The buffer holds 1024 characters, so longer values come back cut short.
            StringBuilder value = new StringBuilder(1024);
            // When the key or file is missing, the API copies the fallback, which then goes
            // through the same comment cut and trim.
            GetPrivateProfileStringW(section, key, fallback, value, value.Capacity, path);
            string text = value.ToString();
            // Cutting at the first ';' means no value, including a path such as TracePath or
            // CapturePath, can contain a semicolon.
            int comment = text.IndexOf(';');
            if (comment >= 0)
            {
                text = text.Substring(0, comment);
            }
            return text.Trim();
        }

        private static bool ReadBool(string path, string section, string key, bool fallback)
        {
            // An empty or unrecognised value returns the caller's fallback rather than false.
            switch (ReadString(path, section, key, "").ToLowerInvariant())
            {
                case "true":
                case "yes":
                case "on":
                case "1":
                    return true;
                case "false":
                case "no":
                case "off":
                case "0":
                    return false;
                default:
                    return fallback;
            }
        }

        private static double ReadDouble(string path, string section, string key, double fallback)
        {
            // The invariant culture requires '.' as the separator, so "1,5" fails and returns the
            // fallback. NumberStyles.Float accepts exponents, so "1e2" gives 100.
            return Double.TryParse(ReadString(path, section, key, ""), NumberStyles.Float, CultureInfo.InvariantCulture, out double value) ? value : fallback;
        }

        private static float ReadIntensity(string path, string key, float fallback)
        {
            double value = ReadDouble(path, "RayTracing", key, fallback);
            // Out-of-range values, such as 150, and "NaN", which parses but fails both
            // comparisons, keep the fallback.
            return value >= 0.0 && value <= 100.0 ? (float)value : fallback;
        }

        private static DebugView ReadDebugView(string path, string section, string key, DebugView fallback)
        {
            // The keys are hyphenated lowercase names; any unrecognised text keeps the fallback,
            // which Load passes as Lit.
            switch (ReadString(path, section, key, "").ToLowerInvariant())
            {
                case "stripes":
                    return DebugView.Stripes;
                case "normals":
                    return DebugView.Normals;
                case "basecolor":
                    return DebugView.BaseColor;
                case "worldgrid":
                    return DebugView.WorldGrid;
                case "reprojection":
                    return DebugView.Reprojection;
                case "parts":
                    return DebugView.Parts;
                case "mismatch":
                    return DebugView.Mismatch;
                case "faces":
                    return DebugView.Faces;
                case "clay":
                    return DebugView.Clay;
                case "material":
                    return DebugView.Material;
                case "materialcompare":
                    return DebugView.MaterialCompare;
                case "paths":
                    return DebugView.Paths;
                case "lit":
                    return DebugView.Lit;
                case "lit-raw":
                    return DebugView.LitRaw;
                case "emitters":
                    return DebugView.Emitters;
                case "motion":
                    return DebugView.Motion;
                case "lit-rr":
                    return DebugView.LitRR;
                case "lit-filter":
                    return DebugView.LitFilter;
                case "emitters-reference":
                    return DebugView.EmittersReference;
                case "emitters-power-grid":
                    return DebugView.EmittersPowerGrid;
                case "lit-fsr":
                    return DebugView.LitFsr;
                default:
                    return fallback;
            }
        }
    }
}
