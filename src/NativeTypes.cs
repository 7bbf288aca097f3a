/*
 * Declares the enums and blittable structs the plugin shares with its native ray-tracing library.
 * The structs use C#'s default sequential layout, so field order, field widths and fixed-buffer
 * lengths decide every offset and must match the native side exactly. Positions and translations
 * are doubles, while directions, rotations and matrices are floats.
 */
using System;

namespace SpaceEngineers.RTHWAccel
{
    /// <summary>
    /// Auto is 0, so a default or zeroed Denoiser reads as Auto.
    /// </summary>
    internal enum Denoiser
    {
        Auto = 0,
        RayReconstruction = 1,
        Filter = 2,
    }

    /// <summary>
    /// Dlaa is 0, so a zeroed DlssMode reads as Dlaa.
    /// </summary>
    internal enum DlssMode
    {
        Dlaa = 0,
        Quality = 1,
        Balanced = 2,
        Performance = 3,
        UltraPerformance = 4,
    }

    /// <summary>
    /// Off is 0, so a default value leaves frame generation off.
    /// </summary>
    internal enum FrameGenerationMode
    {
        Off = 0,
        Auto = 1,
        Dlss = 2,
        Fsr = 3,
    }

    /// <summary>
    /// Every option carries an explicit number, so reordering the members does not change which
    /// option a value names.
    /// </summary>
    internal enum RtOption
    {
        Denoiser = 0,
        CharacterLights = 1,
        LampIntensity = 2,
        EmissiveIntensity = 3,
        HandOffOrder = 4,
        FrameLimit = 5,
        PresentSync = 6,
        ReflexMode = 7,
        SampleThreads = 8,
        Upscaler = 9,
        FsrSharpness = 10,
        FsrDebugView = 11,
    }

    /// <summary>
    /// The values run without gaps from 0 to 20.
    /// </summary>
    internal enum DebugView
    {
        Stripes = 0,
        Normals = 1,
        BaseColor = 2,
        WorldGrid = 3,
        Reprojection = 4,
        Parts = 5,
        Mismatch = 6,
        Faces = 7,
        Clay = 8,
        Material = 9,
        MaterialCompare = 10,
        Paths = 11,
        Lit = 12,
        LitRaw = 13,
        Emitters = 14,
        Motion = 15,
        LitRR = 16,
        LitFilter = 17,
        EmittersReference = 18,
        EmittersPowerGrid = 19,
        LitFsr = 20,
    }

    /// <summary>
    /// Off is 0, so a zeroed GateMode is Off.
    /// </summary>
    internal enum GateMode
    {
        Off = 0,
        RoundTrip = 1,
        Overlay = 2,
        Replace = 3,
    }

    // Blittable mirrors of the native library's structures; vectors and matrices are
    // fixed buffers, so no managed math type shapes the layout.
    internal struct RtMaterialDesc
    {
        public uint Size;
        public uint Flags;
        public IntPtr ColorMetal;
        public IntPtr NormalGloss;
        public IntPtr Extensions;
        public IntPtr Alphamask;
        public IntPtr RenderedColorMetal;
        public IntPtr RenderedNormalGloss;
        public IntPtr RenderedExtensions;
        public IntPtr RenderedAlphamask;
    }

    internal struct RtMeshDesc
    {
        public uint Size;
        public uint PositionFormat;
        public uint VertexStride;
        public uint VertexCount;
        public IntPtr VertexBuffer;
        public IntPtr AttributeBuffer;
        public uint AttributeStride;
        public uint IndexFormat;
        public IntPtr IndexBuffer;
        public uint IndexCount;
        public uint PartCount;
        public IntPtr Parts;
        public uint Kind;
        public uint Flags;
    }

    /// <summary>
    /// BaseVertex is the only signed field here, so it can hold a negative offset.
    /// </summary>
    internal struct RtMeshPart
    {
        public uint IndexStart;
        public uint IndexCount;
        public int BaseVertex;
        public uint Flags;
        public uint Material;
    }

    /// <summary>
    /// Six uints make this record 24 bytes with no padding.
    /// </summary>
    internal struct RtSkin
    {
        public uint Instance;
        public uint FirstBone;
        public uint BoneCount;
        public uint FirstPalette;
        public uint PaletteCount;
        public uint Reserved;
    }

    /// <summary>
    /// The type is unsafe because of its fixed buffers, which are stored inline and so count toward
    /// the struct's size.
    /// </summary>
    internal unsafe struct RtInstance
    {
        public uint Mesh;
        public uint Mask;
        public uint Flags;
        public uint Id;
        public fixed double Translation[3];
        /// <summary>
        /// Nine floats, laid out as a 3×3 rotation beside the double-precision translation.
        /// </summary>
        public fixed float Rotation[9];
        public uint Overrides;
        /// <summary>
        /// Four floats stored inline after Overrides.
        /// </summary>
        public fixed float KeyColor[4];
    }

    internal unsafe struct RtBucket
    {
        public uint Mesh;
        public uint Instancing;
        public uint Start;
        public uint Count;
        public fixed double Translation[3];
        public fixed float Rotation[9];
        public uint Mask;
    }

    /// <summary>
    /// The Reserved fields take up space so the fields after them stay at the offsets the native
    /// side expects.
    /// </summary>
    internal unsafe struct RtLight
    {
        public uint Flags;
        public uint Id;
        public uint MaskMaterial;
        public uint Reserved;
        public fixed double Position[3];
        public fixed float Direction[3];
        public float ApertureCos;
        public fixed float Up[3];
        public float Range;
        public fixed float Color[3];
        public float Falloff;
        public float GlossFactor;
        public float DiffuseFactor;
        public fixed float Reserved2[2];
    }

    /// <summary>
    /// Six 4×4 float matrices sit inline here, so this struct is by far the largest of these
    /// mirrors.
    /// </summary>
    internal unsafe struct RtFrame
    {
        public uint Size;
        public uint Width;
        public uint Height;
        public uint Reserved;
        public fixed double CameraPosition[3];
        /// <summary>
        /// This reserved double follows the three-double camera position, so the matrices after it
        /// keep their offsets.
        /// </summary>
        public double Reserved2;
        public fixed float ViewAt0[16];
        public fixed float InvViewAt0[16];
        public fixed float Projection[16];
        public fixed float InvProjection[16];
        public fixed float ViewProjectionAt0[16];
        public fixed float InvViewProjectionAt0[16];
        public fixed float SunDirection[3];
        public float SunDiffuse;
        public fixed float SunColor[3];
        public float Reserved3;
        public fixed float Multipliers[16];
        /// <summary>
        /// Pointer and byte count travel as a pair; the pointer itself is all this struct holds.
        /// </summary>
        public IntPtr GameFrame;
        public uint GameFrameSize;
        public uint Reserved4;
    }

    /// <summary>
    /// Unlike the descriptor structs, this record has no Size field.
    /// </summary>
    internal unsafe struct RtDecal
    {
        public fixed double Translation[3];
        public fixed float Rotation[9];
        public uint Material;
        public uint Maps;
        public float Fade;
    }
}
