// Stand-in for the plugin's native layer, the DLL the game loads: it lays out the API table (version 20,
// 296 bytes, the exports in the order NativeApi.Bind reads them), keeps the log, and starts the plugin's
// managed part through SpaceEngineers.RTHWAccel.Plugin.Start as the real layer does.
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace NativeLayer
{
    public static unsafe class Loader
    {
        // One delegate type per export signature; every export is called with the C calling convention.
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int CreateHookFn(IntPtr target, IntPtr detour, IntPtr* original);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int IntFn();
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int PointerIntFn(IntPtr pointer);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate void LogFn(int level, char* text);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int InitializeFn(IntPtr device, RtOptions* options);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate void PointerFn(IntPtr pointer);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate void ValueFn(int value);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate void VoidFn();
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate void FrameFn(RtFrame* frame);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate uint MeshCreateFn(RtMeshDesc* desc);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate void HandleFn(uint handle);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate uint InstancingUpdateFn(uint handle, byte* data, uint count, uint stride);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate void SceneSubmitFn(RtInstance* instances, uint instanceCount,
            RtBucket* buckets, uint bucketCount, float* overrides, uint overrideCount);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate uint MaterialCreateFn(RtMaterialDesc* desc);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate void ProbesFn(uint* pixels, uint count);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate uint MeshVariantFn(uint mesh, uint* materials, uint count);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate void VoxelMaterialsFn(RtVoxelMaterial* materials, uint count, IntPtr random);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate void EnvironmentFn(IntPtr far, IntPtr close);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate void LightsFn(RtLight* lights, uint count);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate void SkinsFn(RtSkin* skins, uint skinCount, float* bones,
            uint boneCount, uint* palettes, uint paletteCount);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate void DecalsFn(RtDecal* decals, uint count);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate void OptionFn(int option, float value);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int PresenterFn(IntPtr swapChain, int mode, IntPtr* window);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int StatusFn(char* buffer, int capacity);

        // The exports in table order. The array keeps the delegates alive for as long as the process runs,
        // since the table holds only their thunks.
        static readonly Delegate[] s_exports =
        {
            new CreateHookFn(MinHook.CreateHook),
            new IntFn(MinHook.ApplyQueued),
            new PointerIntFn(MinHook.RemoveHook),
            new LogFn(LogExport),
            new IntFn(DiagnosticsEnabled),
            new InitializeFn(Recorder.RtInitialize),
            new IntFn(Recorder.RtInstallGate),
            new PointerFn(Recorder.RtSetLightingList),
            new PointerFn(Recorder.RtBindLighting),
            new PointerFn(Recorder.RtSunPassRecorded),
            new ValueFn(Recorder.RtSetGateMode),
            new VoidFn(Recorder.RtShutdown),
            new FrameFn(Recorder.RtSetFrame),
            new ValueFn(Recorder.RtSetDebugView),
            new MeshCreateFn(Recorder.RtMeshCreate),
            new HandleFn(Recorder.RtMeshRelease),
            new InstancingUpdateFn(Recorder.RtInstancingUpdate),
            new HandleFn(Recorder.RtInstancingRelease),
            new SceneSubmitFn(Recorder.RtSceneSubmit),
            new MaterialCreateFn(Recorder.RtMaterialCreate),
            new ProbesFn(Recorder.RtSetProbes),
            new MeshVariantFn(Recorder.RtMeshVariant),
            new VoxelMaterialsFn(Recorder.RtVoxelMaterials),
            new EnvironmentFn(Recorder.RtSetEnvironment),
            new LightsFn(Recorder.RtLightsSubmit),
            new SkinsFn(Recorder.RtSkinsSubmit),
            new DecalsFn(Recorder.RtDecalsSubmit),
            new ValueFn(Recorder.RtSetDecalLights),
            new ValueFn(Recorder.RtSetLightTree),
            new ValueFn(Recorder.RtSetDlssMode),
            new OptionFn(Recorder.RtSetOption),
            new PresenterFn(Recorder.RtSetPresenter),
            new IntFn(Recorder.RtPresenterAttach),
            new VoidFn(Recorder.RtCaptureHudless),
            new StatusFn(Recorder.RtFrameGenStatus),
            new StatusFn(Recorder.RtFsrStatus),
        };

        static readonly string[] s_levels = { "DEBUG", "INFO", "WARNING", "ERROR" };
        static readonly object s_logLock = new object();
        static string s_logPath;
        static bool s_diagnostics;

        // Lays out the table in unmanaged memory: size and version, then one pointer per export at 8 + 8 * i.
        // The settings file gives the log's folder and the Diagnostics switch.
        public static IntPtr CreateTable(string iniPath)
        {
            string folder = Path.GetDirectoryName(Path.GetFullPath(iniPath));
            s_logPath = Path.Combine(folder, "SpaceEngineers.RTHWAccel.log");
            s_diagnostics = ReadSwitch(iniPath, "Diagnostics", false);

            byte* table = (byte*)Marshal.AllocHGlobal(8 + 8 * s_exports.Length);
            *(uint*)table = (uint)(8 + 8 * s_exports.Length);
            *(uint*)(table + 4) = 20;
            for (int i = 0; i < s_exports.Length; i++)
                *(IntPtr*)(table + 8 + 8 * i) = Marshal.GetFunctionPointerForDelegate(s_exports[i]);
            return (IntPtr)table;
        }

        // What the game does when it loads the native layer: a fresh log, the table, and the plugin's start unless
        // the settings file disables it.
        public static int Start(string pluginDirectory, string iniPath)
        {
            string folder = Path.GetDirectoryName(Path.GetFullPath(iniPath));
            File.WriteAllText(Path.Combine(folder, "SpaceEngineers.RTHWAccel.log"), "");
            IntPtr table = CreateTable(iniPath);
            // [General] Enabled = false keeps the plugin out; the game runs on without it.
            if (!ReadSwitch(iniPath, "Enabled", true))
            {
                Log(1, "The plugin is disabled in its settings file (" + iniPath + "); not started.");
                return 0;
            }
            int code;
            try
            {
                var assembly = Assembly.LoadFrom(Path.Combine(pluginDirectory, "SpaceEngineers.RTHWAccel.dll"));
                var start = assembly.GetType("SpaceEngineers.RTHWAccel.Plugin", true).GetMethod("Start",
                    BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(string) }, null);
                string argument = "api=0x" + ((long)table).ToString("X") + ";dir=" + pluginDirectory + ";ini=" + iniPath;
                code = (int)start.Invoke(null, new object[] { argument });
            }
            catch (Exception exception)
            {
                Log(3, "Loading the plugin from " + pluginDirectory + " failed: " + exception);
                return -1;
            }
            Log(1, "Plugin.Start returned " + code + ".");
            return code;
        }

        // One line to the program's output and to the log file; the lock keeps lines from different
        // threads whole and in order.
        public static void WriteLine(string line)
        {
            lock (s_logLock)
            {
                Console.WriteLine(line);
                // A log file that cannot be written costs only the file's copy of the line; nothing may
                // throw back into the caller of an export.
                try
                {
                    if (s_logPath != null)
                        File.AppendAllText(s_logPath, line + Environment.NewLine);
                }
                catch (IOException) { }
            }
        }

        // The native layer's own lines carry the level's name first, as the Log export's do.
        internal static void Log(int level, string text)
        {
            WriteLine((level >= 0 && level < s_levels.Length ? s_levels[level] : "LEVEL" + level) + " " + text);
        }

        static void LogExport(int level, char* text)
        {
            Log(level, text == null ? "" : new string(text));
        }

        static int DiagnosticsEnabled()
        {
            return s_diagnostics ? 1 : 0;
        }

        // A [General] switch as the plugin reads one: true, yes, on or 1, and false, no, off or 0; anything else, or no
        // value, gives the fallback.
        static bool ReadSwitch(string path, string key, bool fallback)
        {
            switch ((ReadIni(path, "General", key) ?? "").ToLowerInvariant())
            {
                case "true": case "yes": case "on": case "1":
                    return true;
                case "false": case "no": case "off": case "0":
                    return false;
                default:
                    return fallback;
            }
        }

        // The value of a key in a section of an INI file, both names compared without case; null when the
        // file, the section or the key is missing.
        static string ReadIni(string path, string section, string key)
        {
            if (!File.Exists(path))
                return null;
            bool inSection = false;
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                    inSection = string.Equals(line.Substring(1, line.Length - 2).Trim(), section, StringComparison.OrdinalIgnoreCase);
                else if (inSection && line.IndexOf('=') > 0 &&
                    string.Equals(line.Substring(0, line.IndexOf('=')).Trim(), key, StringComparison.OrdinalIgnoreCase))
                {
                    // As the plugin reads its settings, a ';' starts a comment after the value.
                    string value = line.Substring(line.IndexOf('=') + 1);
                    return (value.IndexOf(';') >= 0 ? value.Substring(0, value.IndexOf(';')) : value).Trim();
                }
            }
            return null;
        }
    }
}
