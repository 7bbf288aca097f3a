// Stand-in for the native layer's own copies of the structs it shares with the plugin (the plugin's
// NativeApi.cs, NativeTypes.cs and RtVoxelMaterial.cs): same fields, same order, same 64-bit layout.
using System;

namespace NativeLayer
{
    // The options RtInitialize is given; 64 bytes, TracePath at 16.
    internal struct RtOptions
    {
        public uint Size;
        public int GateMode;
        public float PatternStrength;
        public int DebugView;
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

    internal struct RtMeshPart
    {
        public uint IndexStart;
        public uint IndexCount;
        public int BaseVertex;
        public uint Flags;
        public uint Material;
    }

    internal struct RtSkin
    {
        public uint Instance;
        public uint FirstBone;
        public uint BoneCount;
        public uint FirstPalette;
        public uint PaletteCount;
        public uint Reserved;
    }

    internal unsafe struct RtInstance
    {
        public uint Mesh;
        public uint Mask;
        public uint Flags;
        public uint Id;
        public fixed double Translation[3];
        public fixed float Rotation[9];
        public uint Overrides;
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

    internal unsafe struct RtFrame
    {
        public uint Size;
        public uint Width;
        public uint Height;
        public uint Reserved;
        public fixed double CameraPosition[3];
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
        public IntPtr GameFrame;
        public uint GameFrameSize;
        public uint Reserved4;
    }

    internal unsafe struct RtDecal
    {
        public fixed double Translation[3];
        public fixed float Rotation[9];
        public uint Material;
        public uint Maps;
        public float Fade;
    }

    // 224 bytes: five float4 blocks (distance and scale, far 1-3, far 3 colour), then 18 texture handles.
    internal unsafe struct RtVoxelMaterial
    {
        public fixed float DistanceAndScale[4];
        public fixed float Far1[4];
        public fixed float Far2[4];
        public fixed float Far3[4];
        public fixed float ColorFar3[4];
        public fixed long Textures[18];
    }
}
