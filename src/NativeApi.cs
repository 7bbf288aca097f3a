/*
 * Binds the native library's function table into unmanaged function pointers, and wraps each one
 * in a managed method that pins or converts its arguments. Bind must succeed before any other
 * member is used: it reads the table's size and version header, checks that the shared structs
 * have the byte sizes the library expects, and then loads each function pointer from its fixed
 * offset. The wrappers pin arrays, strings and structs with fixed only for the length of each
 * call. They turn bools into 0 or 1 and enums into ints, and some of them keep shared state, such
 * as the current gate mode. Status text is read back through a bounded stack buffer.
 */
using System;
using System.Runtime.InteropServices;

namespace SpaceEngineers.RTHWAccel
{
    // The native layer's API table: the functions it exports, bound by their offsets in the table.
    static unsafe class NativeApi
    {
        // The table's expected version and size; a table that differs does not bind.
        public const uint ExpectedVersion = 20;
        /// <summary>
        /// The header's eight bytes plus 36 pointer slots at 8 bytes each, at offsets 8 to 288,
        /// give 8 + 36·8 = 296.
        /// </summary>
        public const uint ExpectedSize = 296;

        /// <summary>
        /// Hook creation reports the address to call the original through via its third, out
        /// argument.
        /// </summary>
        static delegate* unmanaged[Cdecl]<nint, nint, nint*, int> s_createHook;
        static delegate* unmanaged[Cdecl]<int> s_applyQueued;
        static delegate* unmanaged[Cdecl]<nint, int> s_removeHook;
        /// <summary>
        /// The log export receives a pointer to UTF-16 characters from a pinned string.
        /// </summary>
        static delegate* unmanaged[Cdecl]<int, char*, void> s_log;
        static delegate* unmanaged[Cdecl]<int> s_diagnosticsEnabled;
        /// <summary>
        /// Initialization gets the device and a pointer to the options struct, and returns zero on
        /// success.
        /// </summary>
        static delegate* unmanaged[Cdecl]<nint, RtOptions*, int> s_rtInitialize;
        static delegate* unmanaged[Cdecl]<int> s_rtInstallGate;
        static delegate* unmanaged[Cdecl]<nint, void> s_rtSetLightingList;
        static delegate* unmanaged[Cdecl]<nint, void> s_rtBindLighting;
        static delegate* unmanaged[Cdecl]<nint, void> s_rtSunPassRecorded;
        static delegate* unmanaged[Cdecl]<int, void> s_rtSetGateMode;
        static delegate* unmanaged[Cdecl]<void> s_rtShutdown;
        static delegate* unmanaged[Cdecl]<RtFrame*, void> s_rtSetFrame;
        static delegate* unmanaged[Cdecl]<int, void> s_rtSetDebugView;
        static delegate* unmanaged[Cdecl]<RtMeshDesc*, uint> s_rtMeshCreate;
        static delegate* unmanaged[Cdecl]<uint, void> s_rtMeshRelease;
        static delegate* unmanaged[Cdecl]<uint, byte*, uint, uint, uint> s_rtInstancingUpdate;
        static delegate* unmanaged[Cdecl]<uint, void> s_rtInstancingRelease;
        /// <summary>
        /// One call passes instances, buckets and override floats, each with its count.
        /// </summary>
        static delegate* unmanaged[Cdecl]<RtInstance*, uint, RtBucket*, uint, float*, uint, void> s_rtSceneSubmit;
        static delegate* unmanaged[Cdecl]<RtMaterialDesc*, uint> s_rtMaterialCreate;
        static delegate* unmanaged[Cdecl]<uint*, uint, void> s_rtSetProbes;
        static delegate* unmanaged[Cdecl]<uint, uint*, uint, uint> s_rtMeshVariant;
        static delegate* unmanaged[Cdecl]<RtVoxelMaterial*, uint, nint, void> s_rtVoxelMaterials;
        static delegate* unmanaged[Cdecl]<nint, nint, void> s_rtSetEnvironment;
        static delegate* unmanaged[Cdecl]<RtLight*, uint, void> s_rtLightsSubmit;
        static delegate* unmanaged[Cdecl]<RtSkin*, uint, float*, uint, uint*, uint, void> s_rtSkinsSubmit;
        static delegate* unmanaged[Cdecl]<RtDecal*, uint, void> s_rtDecalsSubmit;
        static delegate* unmanaged[Cdecl]<int, void> s_rtSetDecalLights;
        static delegate* unmanaged[Cdecl]<int, void> s_rtSetLightTree;
        static delegate* unmanaged[Cdecl]<int, void> s_rtSetDlssMode;
        static delegate* unmanaged[Cdecl]<int, float, void> s_rtSetOption;
        /// <summary>
        /// The presenter export writes a window handle through its third argument.
        /// </summary>
        static delegate* unmanaged[Cdecl]<nint, int, nint*, int> s_rtSetPresenter;
        static delegate* unmanaged[Cdecl]<int> s_rtPresenterAttach;
        static delegate* unmanaged[Cdecl]<void> s_rtCaptureHudless;
        /// <summary>
        /// Both status exports fill a caller-supplied character buffer and take its capacity.
        /// </summary>
        static delegate* unmanaged[Cdecl]<char*, int, int> s_rtFrameGenStatus;
        static delegate* unmanaged[Cdecl]<char*, int, int> s_rtFsrStatus;

        // The gate mode in effect; the tracing toggle reads it.
        public static volatile GateMode CurrentGateMode;
        /// <summary>
        /// s_log is set only by a Bind that passed all checks, so this is false before binding and
        /// after a rejected table.
        /// </summary>
        public static bool IsBound { get { return s_log != null; } }

        // Binds the native API table at its address; null when it is bound, else the reason it does not
        // match.
        public static string Bind(IntPtr table)
        {
            // Nothing is read from a zero address.
            if (table == IntPtr.Zero) return "no native API table";
            byte* t = (byte*)table;
            // The table begins with its byte size at offset 0 and its version at offset 4; the
            // function pointers follow from offset 8.
            uint size = *(uint*)t, version = *(uint*)(t + 4);
            // Size is checked before version, so a table of another size reports its size and is
            // never read further.
            if (size != ExpectedSize) return "native API table size " + size + ", expected " + ExpectedSize;
            if (version != ExpectedVersion) return "native API version " + version + ", expected " + ExpectedVersion;

            // The library has its own copies of the scene structs; a struct that does not match here is
            // a mixed installation.
            if (sizeof(RtVoxelMaterial) != 224) return "RtVoxelMaterial is " + sizeof(RtVoxelMaterial) + " bytes, " +
                "expected 224";
            // Each struct size must match the library's copy exactly, since the structs are passed
            // by pointer and read field by field on the other side.
            if (sizeof(RtFrame) != 544) return "RtFrame is " + sizeof(RtFrame) + " bytes, expected 544";
            if (sizeof(RtLight) != 104) return "RtLight is " + sizeof(RtLight) + " bytes, expected 104";
            if (sizeof(RtSkin) != 24) return "RtSkin is " + sizeof(RtSkin) + " bytes, expected 24";
            if (sizeof(RtDecal) != 72) return "RtDecal is " + sizeof(RtDecal) + " bytes, expected 72";
            // The five scene structs are checked together and reported in one message, in the
            // order listed.
            if (sizeof(RtMeshPart) != 20 || sizeof(RtMeshDesc) != 72 || sizeof(RtInstance) != 96 ||
                sizeof(RtBucket) != 80 || sizeof(RtMaterialDesc) != 72)
                return "scene structs are " + sizeof(RtMeshPart) + "/" + sizeof(RtMeshDesc) + "/" +
                    sizeof(RtInstance) + "/" + sizeof(RtBucket) + "/" + sizeof(RtMaterialDesc) + " bytes, " +
                    "expected 20/72/96/80/72";

            // Each slot is read as a pointer-sized value 8 bytes after the previous one, in the
            // same order as the table; no pointer is set until every check above has passed.
            s_createHook = (delegate* unmanaged[Cdecl]<nint, nint, nint*, int>)(*(nint*)(t + 8));
            s_applyQueued = (delegate* unmanaged[Cdecl]<int>)(*(nint*)(t + 16));
            s_removeHook = (delegate* unmanaged[Cdecl]<nint, int>)(*(nint*)(t + 24));
            s_log = (delegate* unmanaged[Cdecl]<int, char*, void>)(*(nint*)(t + 32));
            s_diagnosticsEnabled = (delegate* unmanaged[Cdecl]<int>)(*(nint*)(t + 40));
            s_rtInitialize = (delegate* unmanaged[Cdecl]<nint, RtOptions*, int>)(*(nint*)(t + 48));
            s_rtInstallGate = (delegate* unmanaged[Cdecl]<int>)(*(nint*)(t + 56));
            s_rtSetLightingList = (delegate* unmanaged[Cdecl]<nint, void>)(*(nint*)(t + 64));
            s_rtBindLighting = (delegate* unmanaged[Cdecl]<nint, void>)(*(nint*)(t + 72));
            s_rtSunPassRecorded = (delegate* unmanaged[Cdecl]<nint, void>)(*(nint*)(t + 80));
            s_rtSetGateMode = (delegate* unmanaged[Cdecl]<int, void>)(*(nint*)(t + 88));
            s_rtShutdown = (delegate* unmanaged[Cdecl]<void>)(*(nint*)(t + 96));
            s_rtSetFrame = (delegate* unmanaged[Cdecl]<RtFrame*, void>)(*(nint*)(t + 104));
            s_rtSetDebugView = (delegate* unmanaged[Cdecl]<int, void>)(*(nint*)(t + 112));
            s_rtMeshCreate = (delegate* unmanaged[Cdecl]<RtMeshDesc*, uint>)(*(nint*)(t + 120));
            s_rtMeshRelease = (delegate* unmanaged[Cdecl]<uint, void>)(*(nint*)(t + 128));
            s_rtInstancingUpdate = (delegate* unmanaged[Cdecl]<uint, byte*, uint, uint, uint>)(*(nint*)(t + 136));
            s_rtInstancingRelease = (delegate* unmanaged[Cdecl]<uint, void>)(*(nint*)(t + 144));
            s_rtSceneSubmit = (delegate* unmanaged[Cdecl]<RtInstance*, uint, RtBucket*, uint, float*, uint, void>)
                (*(nint*)(t + 152));
            s_rtMaterialCreate = (delegate* unmanaged[Cdecl]<RtMaterialDesc*, uint>)(*(nint*)(t + 160));
            s_rtSetProbes = (delegate* unmanaged[Cdecl]<uint*, uint, void>)(*(nint*)(t + 168));
            s_rtMeshVariant = (delegate* unmanaged[Cdecl]<uint, uint*, uint, uint>)(*(nint*)(t + 176));
            s_rtVoxelMaterials = (delegate* unmanaged[Cdecl]<RtVoxelMaterial*, uint, nint, void>)(*(nint*)(t + 184));
            s_rtSetEnvironment = (delegate* unmanaged[Cdecl]<nint, nint, void>)(*(nint*)(t + 192));
            s_rtLightsSubmit = (delegate* unmanaged[Cdecl]<RtLight*, uint, void>)(*(nint*)(t + 200));
            s_rtSkinsSubmit = (delegate* unmanaged[Cdecl]<RtSkin*, uint, float*, uint, uint*, uint, void>)
                (*(nint*)(t + 208));
            s_rtDecalsSubmit = (delegate* unmanaged[Cdecl]<RtDecal*, uint, void>)(*(nint*)(t + 216));
            s_rtSetDecalLights = (delegate* unmanaged[Cdecl]<int, void>)(*(nint*)(t + 224));
            s_rtSetLightTree = (delegate* unmanaged[Cdecl]<int, void>)(*(nint*)(t + 232));
            s_rtSetDlssMode = (delegate* unmanaged[Cdecl]<int, void>)(*(nint*)(t + 240));
            s_rtSetOption = (delegate* unmanaged[Cdecl]<int, float, void>)(*(nint*)(t + 248));
            s_rtSetPresenter = (delegate* unmanaged[Cdecl]<nint, int, nint*, int>)(*(nint*)(t + 256));
            s_rtPresenterAttach = (delegate* unmanaged[Cdecl]<int>)(*(nint*)(t + 264));
            s_rtCaptureHudless = (delegate* unmanaged[Cdecl]<void>)(*(nint*)(t + 272));
            s_rtFrameGenStatus = (delegate* unmanaged[Cdecl]<char*, int, int>)(*(nint*)(t + 280));
            s_rtFsrStatus = (delegate* unmanaged[Cdecl]<char*, int, int>)(*(nint*)(t + 288));
            // Null is returned only here, after every pointer has been loaded.
            return null;
        }

        /// <summary>
        /// The original pointer is copied to the out parameter whatever the status; the caller
        /// decides from the status whether it is usable.
        /// </summary>
        public static int CreateHook(nint target, nint detour, out nint hook)
        {
            nint original;
            int status = s_createHook(target, detour, &original);
            hook = original;
            return status;
        }

        /// <summary>
        /// Applies the hooks queued by earlier CreateHook calls.
        /// </summary>
        public static int ApplyQueued() { return s_applyQueued(); }
        public static int RemoveHook(nint target) { return s_removeHook(target); }

        /// <summary>
        /// A null message is logged as an empty string; the string is pinned only for the call.
        /// </summary>
        public static void Log(int level, string message)
        {
            fixed (char* text = message ?? "") s_log(level, text);
        }

        /// <summary>
        /// The native side answers, and any nonzero value counts as on.
        /// </summary>
        public static bool DiagnosticsEnabled { get { return s_diagnosticsEnabled() != 0; } }

        // The options go in the struct's field order; a successful start sets the gate mode in effect.
        public static int RtInitialize(IntPtr device, GateMode gateMode, DebugView debugView, float patternStrength,
            string tracePath, Denoiser denoiser, bool characterLights, float lampIntensity, float emissiveIntensity,
            bool decalLights, bool lightTree, DlssMode dlssMode, Upscaler upscaler, float fsrSharpness)
        {
            // TracePath points into this pinned string only while the fixed block runs; a null
            // path is sent as an empty string, not as a zero pointer.
            fixed (char* path = tracePath ?? "")
            {
                var options = new RtOptions
                {
                    Size = (uint)sizeof(RtOptions), GateMode = (int)gateMode, PatternStrength = patternStrength,
                    DebugView = (int)debugView, TracePath = (IntPtr)path, Denoiser = (int)denoiser,
                    CharacterLights = characterLights ? 1 : 0, LampIntensity = lampIntensity,
                    EmissiveIntensity = emissiveIntensity, DecalLights = decalLights ? 1 : 0, LightTree = lightTree ? 1 : 0,
                    DlssMode = (int)dlssMode, Upscaler = (int)upscaler, FsrSharpness = fsrSharpness,
                };
                int result = s_rtInitialize(device, &options);
                // CurrentGateMode changes only when initialization returns zero; a failed start
                // leaves it as it was.
                if (result == 0) CurrentGateMode = gateMode;
                return result;
            }
        }

        public static int RtInstallGate() { return s_rtInstallGate(); }
        public static void RtSetLightingList(nint commandList) { s_rtSetLightingList(commandList); }
        public static void RtBindLighting(nint context) { s_rtBindLighting(context); }
        public static void RtSunPassRecorded(nint context) { s_rtSunPassRecorded(context); }

        public static void RtSetGateMode(GateMode mode)
        {
            // The native call is made first, then the mode is recorded for the tracing toggle.
            s_rtSetGateMode((int)mode);
            CurrentGateMode = mode;
        }

        public static void RtSetFrame(ref RtFrame frame)
        {
            // The caller's frame is pinned in place and not copied for the call.
            fixed (RtFrame* data = &frame) s_rtSetFrame(data);
        }

        // The descriptor is pointed at the pinned parts for the call.
        public static uint RtMeshCreate(ref RtMeshDesc desc, RtMeshPart[] parts, int partCount)
        {
            // Pinning a null or empty parts array gives a zero pointer.
            fixed (RtMeshPart* part = parts)
            fixed (RtMeshDesc* data = &desc)
            {
                // These are written into the caller's desc through the ref, so its Parts and
                // PartCount stay set after the call.
                data->Parts = (IntPtr)part;
                data->PartCount = (uint)partCount;
                return s_rtMeshCreate(data);
            }
        }

        public static void RtMeshRelease(uint mesh) { s_rtMeshRelease(mesh); }

        public static uint RtInstancingUpdate(uint handle, byte[] data, int count, int stride)
        {
            // Count and stride go as given; a null or empty array gives a zero pointer.
            fixed (byte* records = data) return s_rtInstancingUpdate(handle, records, (uint)count, (uint)stride);
        }

        public static void RtInstancingRelease(uint handle) { s_rtInstancingRelease(handle); }

        public static void RtSceneSubmit(RtInstance[] instances, int instanceCount, RtBucket[] buckets, int bucketCount,
            float[] overrides, int overrideCount)
        {
            // All three arrays stay pinned together for the one call; each count is the number of
            // entries to read, not the array length.
            fixed (RtInstance* i = instances)
            fixed (RtBucket* b = buckets)
            fixed (float* o = overrides)
                s_rtSceneSubmit(i, (uint)instanceCount, b, (uint)bucketCount, o, (uint)overrideCount);
        }

        // A null path is passed as a zero pointer.
        public static uint RtMaterialCreate(uint flags, string colorMetal, string normalGloss, string extensions,
            string alphamask, IntPtr[] rendered)
        {
            // Pinning a null string gives a zero pointer, which is how a missing texture path
            // reaches the library.
            fixed (char* c = colorMetal)
            fixed (char* n = normalGloss)
            fixed (char* e = extensions)
            fixed (char* a = alphamask)
            {
                var desc = new RtMaterialDesc
                {
                    Size = (uint)sizeof(RtMaterialDesc), Flags = flags,
                    ColorMetal = (IntPtr)c, NormalGloss = (IntPtr)n, Extensions = (IntPtr)e, Alphamask = (IntPtr)a,
                    RenderedColorMetal = rendered[0], RenderedNormalGloss = rendered[1],
                    RenderedExtensions = rendered[2], RenderedAlphamask = rendered[3],
                };
                return s_rtMaterialCreate(&desc);
            }
        }

        public static void RtSetProbes(int[] pixels)
        {
            // The count sent is the number of int pairs: ten ints send five, and an odd last int
            // is not counted.
            fixed (int* p = pixels) s_rtSetProbes((uint*)p, (uint)(pixels.Length / 2));
        }

        public static uint RtMeshVariant(uint mesh, uint[] materials, int count)
        {
            // Count may be smaller than the array; only that many material ids are read.
            fixed (uint* m = materials) return s_rtMeshVariant(mesh, m, (uint)count);
        }

        public static void RtVoxelMaterials(RtVoxelMaterial[] materials, int count, IntPtr random)
        {
            fixed (RtVoxelMaterial* m = materials) s_rtVoxelMaterials(m, (uint)count, random);
        }

        /// <summary>
        /// Both handles are passed through unchanged.
        /// </summary>
        public static void RtSetEnvironment(IntPtr far, IntPtr close) { s_rtSetEnvironment(far, close); }

        public static void RtLightsSubmit(RtLight[] lights, int count)
        {
            // The whole lights array is pinned, but only count entries are announced, so unused
            // capacity at the end is ignored.
            fixed (RtLight* l = lights) s_rtLightsSubmit(l, (uint)count);
        }

        public static void RtSkinsSubmit(RtSkin[] skins, int skinCount, float[] bones, int boneCount, uint[] palettes,
            int paletteCount)
        {
            // Three arrays are pinned at once for skins, bone floats and palette entries, each
            // sent with its own count.
            fixed (RtSkin* s = skins)
            fixed (float* b = bones)
            fixed (uint* p = palettes)
                s_rtSkinsSubmit(s, (uint)skinCount, b, (uint)boneCount, p, (uint)paletteCount);
        }

        public static void RtDecalsSubmit(RtDecal[] decals, int count)
        {
            fixed (RtDecal* d = decals) s_rtDecalsSubmit(d, (uint)count);
        }

        /// <summary>
        /// Bools become 1 or 0, and enums become their int values.
        /// </summary>
        public static void RtSetDecalLights(bool on) { s_rtSetDecalLights(on ? 1 : 0); }
        public static void RtSetLightTree(bool on) { s_rtSetLightTree(on ? 1 : 0); }
        public static void RtSetDlssMode(DlssMode mode) { s_rtSetDlssMode((int)mode); }
        public static void RtSetOption(RtOption option, float value) { s_rtSetOption((int)option, value); }

        /// <summary>
        /// True when the export returns nonzero; the window handle is copied out either way.
        /// </summary>
        public static bool RtSetPresenter(IntPtr swapChain, int mode, out IntPtr window)
        {
            nint handle;
            int result = s_rtSetPresenter(swapChain, mode, &handle);
            window = handle;
            return result != 0;
        }

        /// <summary>
        /// True when the export returns nonzero.
        /// </summary>
        public static bool RtPresenterAttach() { return s_rtPresenterAttach() != 0; }

        /// <summary>
        /// The export's int result is returned as is, and its text comes back through the out
        /// parameter.
        /// </summary>
        public static int RtFrameGenStatus(out string note) { return Status(s_rtFrameGenStatus, out note); }
        public static int RtFsrStatus(out string status) { return Status(s_rtFsrStatus, out status); }

        // A status export writes NUL-terminated UTF-16 text into the buffer it is given.
        static int Status(delegate* unmanaged[Cdecl]<char*, int, int> export, out string text)
        {
            // The buffer is 512 UTF-16 characters on the stack, so nothing is allocated on the
            // heap until the string is built.
            const int capacity = 512;
            char* buffer = stackalloc char[capacity];
            // An export that writes nothing still leaves an empty string.
            buffer[0] = '\0';
            int result = export(buffer, capacity);
            // The last slot is forced to NUL, so the string built next stops inside the buffer
            // even if the export filled it completely; at most 511 characters come back.
            buffer[capacity - 1] = '\0';
            text = new string(buffer);
            return result;
        }

        /// <summary>
        /// Sequential layout keeps the fields in declaration order, matching the order RtInitialize
        /// fills them in.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct RtOptions
        {
            public uint Size;
            public int GateMode;
            public float PatternStrength;
            public int DebugView;
            /// <summary>
            /// Holds the address of the pinned trace path, valid only during the RtInitialize call.
            /// </summary>
            public IntPtr TracePath;
            public int Denoiser;
            public int CharacterLights;
            public float LampIntensity;
            public float EmissiveIntensity;
            public int DecalLights;
            public int LightTree;
            public int DlssMode;
            public int Upscaler;
            public float FsrSharpness;
        }
    }
}
