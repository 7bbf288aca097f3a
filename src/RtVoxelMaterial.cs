using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace SpaceEngineers.RTHWAccel;

/// <summary>
/// Field order sets the offsets native code reads, so reordering fields shifts them.
/// </summary>
internal struct RtVoxelMaterial
{
    /// <summary>
    /// The size reserves 16 bytes, room for four floats; only the first is declared, and the rest
    /// are reached by offset from it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 16)]
    [UnsafeValueType]
    public struct DistanceAndScaleData
    {
        public float FixedElementField;
    }

    [StructLayout(LayoutKind.Sequential, Size = 16)]
    [UnsafeValueType]
    public struct Far1Data
    {
        public float FixedElementField;
    }

    [StructLayout(LayoutKind.Sequential, Size = 16)]
    [UnsafeValueType]
    public struct Far2Data
    {
        public float FixedElementField;
    }

    [StructLayout(LayoutKind.Sequential, Size = 16)]
    [UnsafeValueType]
    public struct Far3Data
    {
        public float FixedElementField;
    }

    [StructLayout(LayoutKind.Sequential, Size = 16)]
    [UnsafeValueType]
    public struct ColorFar3Data
    {
        public float FixedElementField;
    }

    /// <summary>
    /// 144 bytes holds 18 long texture handles, addressed from the first.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 144)]
    [UnsafeValueType]
    public struct TexturesData
    {
        public long FixedElementField;
    }

    public RtVoxelMaterial.DistanceAndScaleData DistanceAndScale;

    public RtVoxelMaterial.Far1Data Far1;

    public RtVoxelMaterial.Far2Data Far2;

    public RtVoxelMaterial.Far3Data Far3;

    public RtVoxelMaterial.ColorFar3Data ColorFar3;

    public RtVoxelMaterial.TexturesData Textures;
}

internal enum Upscaler
{
    Auto,
    Fsr,
    Off
}
