// Stand-in for the native layer's path-tracing core: a recorder. It keeps what the plugin hands it (options,
// gate mode, probes, frame, the lighting hooks' calls, meshes, materials, instances, buckets, skins, lights, decals,
// environment, presenter), checks the references a caller could get wrong, and logs a summary; there is no GPU work.
using System;
using System.Collections.Generic;
using System.Globalization;

// The tests read back what the recorder kept.
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("SpaceEngineers.RTHWAccel.Tests")]

namespace NativeLayer
{
    internal static unsafe class Recorder
    {
        sealed class Mesh
        {
            public uint PartCount;
            // Zero for a mesh of its own; the base mesh's handle for a variant.
            public uint Base;
        }

        // A block of instancing records: how many were handed over.
        sealed class Instancing
        {
            public uint Count;
        }

        static readonly object s_lock = new object();
        static readonly string[] s_gateModes = { "off", "round trip", "overlay", "replace" };
        static readonly string[] s_switch = { "off", "on" };
        static readonly string[] s_dlssModes = { "native", "quality", "balanced", "performance", "ultra performance" };
        // RtSetOption's options by index (the plugin's RtOption), as the summary names them and, where they have
        // names, their values.
        static readonly string[] s_optionNames = { "denoiser", "suit lights", "lamp light", "emissive light",
            "hand-off order", "frame limit", "present sync", "reflex", "sample threads", "upscaler", "FSR sharpening",
            "FSR debug view" };
        static readonly string[][] s_optionValues = { new[] { "auto", "ray reconstruction", "filter" }, s_switch, null,
            null, new[] { "after", "before", "alternate" }, null, null, null, s_switch, new[] { "auto", "FSR", "off" } };

        static bool s_initialized, s_gateInstalled;
        static string s_tracePath;
        static int s_gateMode, s_debugView, s_dlssMode, s_lightTree, s_decalLights;
        static readonly Dictionary<int, float> s_settings = new Dictionary<int, float>();
        static uint[] s_probes = new uint[0];

        static long s_frames;
        static RtFrame s_frame;
        // The lighting hooks' calls in the frame under way: its command list, how many contexts were bound (the sun
        // pass's and the lamp pass's) and the sun pass's context. The frames that got them, and the frames that came
        // with the game's frame constants, are counted until the next summary.
        static IntPtr s_lightingList, s_sunPassContext;
        static int s_lightingBinds;
        static long s_windowFrames, s_listFrames, s_lampBindFrames, s_sunPassFrames, s_gameFrameFrames;

        static uint s_nextHandle = 1;
        static readonly Dictionary<uint, Mesh> s_meshes = new Dictionary<uint, Mesh>();
        static readonly Dictionary<string, uint> s_materials = new Dictionary<string, uint>();
        static readonly Dictionary<uint, Instancing> s_instancings = new Dictionary<uint, Instancing>();

        static RtInstance[] s_instances = new RtInstance[0];
        static RtBucket[] s_buckets = new RtBucket[0];
        static float[] s_overrides = new float[0];
        static RtSkin[] s_skins = new RtSkin[0];
        static RtLight[] s_lights = new RtLight[0];
        static RtDecal[] s_decals = new RtDecal[0];
        static RtVoxelMaterial[] s_voxelMaterials = new RtVoxelMaterial[0];
        static IntPtr s_environmentFar, s_environmentClose;
        static long s_refusedFrames, s_refusedInstances, s_refusedOverrides, s_refusedBuckets, s_refusedSkins,
            s_refusedHandles, s_refusedLists, s_refusedBinds, s_refusedSunPasses;

        static IntPtr s_window;
        static int s_presenterMode;

        // Refuses a zero device (step 1) and an options struct that is missing or of another size (step 2).
        public static int RtInitialize(IntPtr device, RtOptions* options)
        {
            lock (s_lock)
            {
                if (device == IntPtr.Zero)
                {
                    Loader.Log(3, "Recorder: no D3D11 device given.");
                    return 1;
                }
                if (options == null || options->Size != sizeof(RtOptions))
                {
                    Loader.Log(3, "Recorder: the options are " + (options == null ? "missing" : options->Size + " bytes") +
                        ", expected " + sizeof(RtOptions) + ".");
                    return 2;
                }
                s_tracePath = options->TracePath == IntPtr.Zero ? "" : new string((char*)options->TracePath);
                s_gateMode = options->GateMode;
                s_debugView = options->DebugView;
                s_dlssMode = options->DlssMode;
                s_lightTree = options->LightTree;
                s_decalLights = options->DecalLights;
                // The options screen's options start as the settings file gives them.
                s_settings[0] = options->Denoiser;
                s_settings[1] = options->CharacterLights;
                s_settings[2] = options->LampIntensity;
                s_settings[3] = options->EmissiveIntensity;
                s_settings[9] = options->Upscaler;
                s_settings[10] = options->FsrSharpness;
                s_initialized = true;
                Loader.Log(1, "Recorder: initialized on device 0x" + ((long)device).ToString("X") + ", gate mode " +
                    GateName(s_gateMode) + ", debug view " + s_debugView + ", trace path \"" + s_tracePath + "\".");
                return 0;
            }
        }

        // The gate goes in once, after the core has started.
        public static int RtInstallGate()
        {
            lock (s_lock)
            {
                if (!s_initialized || s_gateInstalled)
                {
                    Loader.Log(3, "Recorder: the gate " + (s_initialized ? "is already installed." : "needs RtInitialize first."));
                    return s_initialized ? 2 : 1;
                }
                s_gateInstalled = true;
                return 0;
            }
        }

        // A zero pointer from a lighting hook is refused.
        public static void RtSetLightingList(IntPtr commandList)
        {
            lock (s_lock)
                if (commandList == IntPtr.Zero)
                    s_refusedLists++;
                else
                    s_lightingList = commandList;
        }

        public static void RtBindLighting(IntPtr context)
        {
            lock (s_lock)
                if (context == IntPtr.Zero)
                    s_refusedBinds++;
                else
                    s_lightingBinds++;
        }

        public static void RtSunPassRecorded(IntPtr context)
        {
            lock (s_lock)
                if (context == IntPtr.Zero)
                    s_refusedSunPasses++;
                else
                    s_sunPassContext = context;
        }

        public static void RtSetGateMode(int mode) { lock (s_lock) s_gateMode = mode; }
        // The plugin never calls these two (nor RtCaptureHudless): their table slots do nothing.
        public static void RtShutdown() { }
        public static void RtSetDebugView(int view) { }
        public static void RtSetDecalLights(int on) { lock (s_lock) s_decalLights = on; }
        public static void RtSetLightTree(int on) { lock (s_lock) s_lightTree = on; }
        public static void RtSetDlssMode(int mode) { lock (s_lock) s_dlssMode = mode; }
        public static void RtSetOption(int option, float value) { lock (s_lock) s_settings[option] = value; }
        public static void RtCaptureHudless() { }

        public static void RtSetProbes(uint* pixels, uint count)
        {
            lock (s_lock) s_probes = Copy(pixels, count * 2);
        }

        // A frame of another size is refused; frames are counted, and the first and every 300th are summed up.
        public static void RtSetFrame(RtFrame* frame)
        {
            lock (s_lock)
            {
                if (frame == null || frame->Size != sizeof(RtFrame))
                {
                    s_refusedFrames++;
                    return;
                }
                // The frame before this one is over: what its lighting hooks sent is counted.
                if (s_frames > 0)
                {
                    s_windowFrames++;
                    if (s_lightingList != IntPtr.Zero)
                        s_listFrames++;
                    // The sun pass binds a context too; a bind beyond it is the lamp pass's.
                    if (s_lightingBinds > (s_sunPassContext != IntPtr.Zero ? 1 : 0))
                        s_lampBindFrames++;
                    if (s_sunPassContext != IntPtr.Zero)
                        s_sunPassFrames++;
                    // The game's frame constants are a copy of its 1280-byte FrameConstantsData.
                    if (s_frame.GameFrame != IntPtr.Zero && s_frame.GameFrameSize == 1280)
                        s_gameFrameFrames++;
                    s_lightingList = s_sunPassContext = IntPtr.Zero;
                    s_lightingBinds = 0;
                }
                s_frame = *frame;
                s_frames++;
                if (s_frames == 1 || s_frames % 300 == 0)
                {
                    Loader.Log(1, Summary());
                    s_windowFrames = s_listFrames = s_lampBindFrames = s_sunPassFrames = s_gameFrameFrames = 0;
                }
            }
        }

        // A mesh needs parts and both buffers; the handle names it until it is released.
        public static uint RtMeshCreate(RtMeshDesc* desc)
        {
            lock (s_lock)
            {
                if (desc == null || desc->PartCount == 0 || desc->Parts == IntPtr.Zero || desc->VertexBuffer == IntPtr.Zero ||
                    desc->IndexBuffer == IntPtr.Zero)
                    return 0;
                uint handle = s_nextHandle++;
                s_meshes[handle] = new Mesh { PartCount = desc->PartCount };
                return handle;
            }
        }

        public static void RtMeshRelease(uint mesh)
        {
            lock (s_lock)
                if (!s_meshes.Remove(mesh))
                    s_refusedHandles++;
        }

        // A variant of a live mesh takes one material per part of it.
        public static uint RtMeshVariant(uint mesh, uint* materials, uint count)
        {
            lock (s_lock)
            {
                Mesh source;
                if (!s_meshes.TryGetValue(mesh, out source) || materials == null || count != source.PartCount)
                {
                    s_refusedHandles++;
                    return 0;
                }
                uint handle = s_nextHandle++;
                s_meshes[handle] = new Mesh { PartCount = count, Base = mesh };
                return handle;
            }
        }

        // One handle per distinct material: the same flags, paths and rendered textures give the same handle.
        public static uint RtMaterialCreate(RtMaterialDesc* desc)
        {
            lock (s_lock)
            {
                if (desc == null)
                    return 0;
                string key = desc->Flags + "|" + Text(desc->ColorMetal) + "|" + Text(desc->NormalGloss) + "|" +
                    Text(desc->Extensions) + "|" + Text(desc->Alphamask) + "|" + (long)desc->RenderedColorMetal + "|" +
                    (long)desc->RenderedNormalGloss + "|" + (long)desc->RenderedExtensions + "|" + (long)desc->RenderedAlphamask;
                uint handle;
                if (!s_materials.TryGetValue(key, out handle))
                    s_materials[key] = handle = s_nextHandle++;
                return handle;
            }
        }

        // Handle 0 asks for a new block of records; a live handle gets its records replaced.
        public static uint RtInstancingUpdate(uint handle, byte* data, uint count, uint stride)
        {
            lock (s_lock)
            {
                if (handle != 0 && !s_instancings.ContainsKey(handle))
                {
                    s_refusedHandles++;
                    return 0;
                }
                if (handle == 0)
                    handle = s_nextHandle++;
                s_instancings[handle] = new Instancing { Count = count };
                return handle;
            }
        }

        public static void RtInstancingRelease(uint handle)
        {
            lock (s_lock)
            {
                if (!s_instancings.Remove(handle))
                    s_refusedHandles++;
            }
        }

        // The frame's instances and buckets; each must name a live mesh (and a bucket a live instancing block
        // that holds its range), and an instance's overrides index (1-based) must lie in the float4 list.
        public static void RtSceneSubmit(RtInstance* instances, uint instanceCount, RtBucket* buckets, uint bucketCount,
            float* overrides, uint overrideCount)
        {
            lock (s_lock)
            {
                s_overrides = Copy(overrides, overrideCount * 4);
                var kept = new List<RtInstance>();
                for (int i = 0; i < instanceCount; i++)
                {
                    if (!s_meshes.ContainsKey(instances[i].Mesh))
                        s_refusedInstances++;
                    else if (instances[i].Overrides > overrideCount)
                        s_refusedOverrides++;
                    else
                        kept.Add(instances[i]);
                }
                s_instances = kept.ToArray();
                var keptBuckets = new List<RtBucket>();
                for (int i = 0; i < bucketCount; i++)
                {
                    Instancing block;
                    if (!s_meshes.ContainsKey(buckets[i].Mesh) || !s_instancings.TryGetValue(buckets[i].Instancing, out block) ||
                        (ulong)buckets[i].Start + buckets[i].Count > block.Count)
                        s_refusedBuckets++;
                    else
                        keptBuckets.Add(buckets[i]);
                }
                s_buckets = keptBuckets.ToArray();
            }
        }

        // Skins point at instances of the frame's scene list (by index), at bones (12 floats each) and at
        // palette entries that were handed over with them.
        public static void RtSkinsSubmit(RtSkin* skins, uint skinCount, float* bones, uint boneCount, uint* palettes,
            uint paletteCount)
        {
            lock (s_lock)
            {
                var kept = new List<RtSkin>();
                for (int i = 0; i < skinCount; i++)
                {
                    RtSkin skin = skins[i];
                    if (skin.Instance >= s_instances.Length || (ulong)skin.FirstBone + skin.BoneCount > boneCount ||
                        (ulong)skin.FirstPalette + skin.PaletteCount > paletteCount)
                        s_refusedSkins++;
                    else
                        kept.Add(skin);
                }
                s_skins = kept.ToArray();
            }
        }

        public static void RtLightsSubmit(RtLight* lights, uint count)
        {
            lock (s_lock) s_lights = Copy(lights, count);
        }

        public static void RtDecalsSubmit(RtDecal* decals, uint count)
        {
            lock (s_lock) s_decals = Copy(decals, count);
        }

        public static void RtVoxelMaterials(RtVoxelMaterial* materials, uint count, IntPtr random)
        {
            lock (s_lock)
            {
                s_voxelMaterials = Copy(materials, count);
            }
        }

        public static void RtSetEnvironment(IntPtr far, IntPtr close)
        {
            lock (s_lock)
            {
                s_environmentFar = far;
                s_environmentClose = close;
            }
        }

        // The game's swap chain stand-in carries its window's handle in its first 8 bytes.
        public static int RtSetPresenter(IntPtr swapChain, int mode, IntPtr* window)
        {
            lock (s_lock)
            {
                if (swapChain == IntPtr.Zero)
                {
                    Loader.Log(3, "Recorder: the presenter was given no swap chain.");
                    return 0;
                }
                s_window = *(IntPtr*)swapChain;
                s_presenterMode = mode;
                if (window != null)
                    *window = s_window;
                Loader.Log(1, "Recorder: presenter mode " + mode + " over window 0x" + ((long)s_window).ToString("X") + ".");
                return 1;
            }
        }

        public static int RtPresenterAttach()
        {
            lock (s_lock) return s_window != IntPtr.Zero ? 1 : 0;
        }

        // The frame generation of the presenter's mode (2 and 3 DLSS, 4 to 6 FSR, Auto taking FSR): DLSS's needs
        // an NVIDIA GPU, which is not here; FSR's runs.
        public static int RtFrameGenStatus(char* buffer, int capacity)
        {
            int mode;
            lock (s_lock) mode = s_presenterMode;
            if (mode == 2 || mode == 3)
                return Status(buffer, capacity, 2, "DLSS Frame Generation needs an NVIDIA RTX 40/50 GPU; none here (no GPU)");
            return Status(buffer, capacity, 0, mode >= 4 ? "AMD FSR Frame Generation" : "");
        }

        public static int RtFsrStatus(char* buffer, int capacity)
        {
            return Status(buffer, capacity, 0, "runs (no GPU here: recorded only)");
        }

        static string Summary()
        {
            int point = 0, spot = 0, masked = 0, variants = 0;
            foreach (var light in s_lights)
            {
                if (light.Flags == 1) spot++;
                else point++;
                if (light.MaskMaterial != 0) masked++;
            }
            foreach (var mesh in s_meshes.Values)
                if (mesh.Base != 0) variants++;
            long blocks = 0, bones = 0;
            foreach (var bucket in s_buckets)
                blocks += bucket.Count;
            foreach (var skin in s_skins)
                bones += skin.BoneCount;
            // The options by index, then the upscaling mode and the two switches that have calls of their own.
            var options = new List<string>();
            for (int option = 0; option < s_optionNames.Length; option++)
            {
                float value;
                if (s_settings.TryGetValue(option, out value))
                    options.Add(s_optionNames[option] + " " +
                        Name(option < s_optionValues.Length ? s_optionValues[option] : null, value));
            }
            options.Add("upscaling mode " + Name(s_dlssModes, s_dlssMode));
            options.Add("light tree " + Name(s_switch, s_lightTree));
            options.Add("decal lights " + Name(s_switch, s_decalLights));
            var camera = s_frame;
            return string.Format(CultureInfo.InvariantCulture,
                "Recorder: frame {0}, {1}x{2}, camera ({3:0.##}, {4:0.##}, {5:0.##}), gate {6}, {7}, {8} probes, {9} frames " +
                "since the last summary ({10} with a lighting list, {11} with a lamp-pass bind, {12} with a sun pass, {13} " +
                "with the game's frame constants), {14} meshes, {15} variants, {16} materials, {17} instances, {18} buckets " +
                "({19} blocks), {20} skins ({21} bones), {22} lights ({23} point, {24} spot, {25} masked), {26} decals, {27} " +
                "voxel materials, environment far {28} close {29}, refused: {30} frames, {31} instances, {32} overrides, " +
                "{33} buckets, {34} skins, {35} handles, {36} lighting lists, {37} lighting binds, {38} sun passes.",
                s_frames, camera.Width, camera.Height, camera.CameraPosition[0], camera.CameraPosition[1],
                camera.CameraPosition[2], GateName(s_gateMode), string.Join(", ", options), s_probes.Length / 2,
                s_windowFrames, s_listFrames, s_lampBindFrames, s_sunPassFrames, s_gameFrameFrames, s_meshes.Count - variants,
                variants, s_materials.Count, s_instances.Length, s_buckets.Length, blocks, s_skins.Length, bones,
                s_lights.Length, point, spot, masked, s_decals.Length, s_voxelMaterials.Length,
                s_environmentFar != IntPtr.Zero ? "set" : "unset", s_environmentClose != IntPtr.Zero ? "set" : "unset",
                s_refusedFrames, s_refusedInstances, s_refusedOverrides, s_refusedBuckets, s_refusedSkins, s_refusedHandles,
                s_refusedLists, s_refusedBinds, s_refusedSunPasses);
        }

        static string GateName(int mode)
        {
            return mode >= 0 && mode < s_gateModes.Length ? s_gateModes[mode] : mode.ToString();
        }

        // A value's name where it is a whole number that has one, else the number.
        static string Name(string[] names, float value)
        {
            int index = (int)value;
            return names != null && index == value && index >= 0 && index < names.Length ? names[index] :
                value.ToString("0.##", CultureInfo.InvariantCulture);
        }

        // A NUL-terminated UTF-16 path, or "" for none.
        static string Text(IntPtr text)
        {
            return text == IntPtr.Zero ? "" : new string((char*)text);
        }

        static T[] Copy<T>(T* source, uint count) where T : unmanaged
        {
            var copy = new T[source == null ? 0 : count];
            for (int i = 0; i < copy.Length; i++)
                copy[i] = source[i];
            return copy;
        }

        // The text goes into the caller's buffer, cut to its capacity and NUL-terminated.
        static int Status(char* buffer, int capacity, int status, string text)
        {
            if (buffer != null && capacity > 0)
            {
                int length = Math.Min(text.Length, capacity - 1);
                for (int i = 0; i < length; i++)
                    buffer[i] = text[i];
                buffer[length] = '\0';
            }
            return status;
        }
    }
}
