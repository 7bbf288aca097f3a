/*
 * Declares a fixed-size voxel material record of float quadruples plus texture handles, and an
 * upscaler choice.
 */
namespace SpaceEngineers.RTHWAccel;

/// <summary>
/// Five four-float buffers (80 bytes) precede the handles, giving 224 bytes with no padding.
/// </summary>
internal unsafe struct RtVoxelMaterial
{
    public fixed float DistanceAndScale[4];

    public fixed float Far1[4];

    public fixed float Far2[4];

    public fixed float Far3[4];

    public fixed float ColorFar3[4];

    /// <summary>
    /// 18 long texture handles, 144 bytes.
    /// </summary>
    public fixed long Textures[18];
}

internal enum Upscaler
{
    Auto,
    Fsr,
    Off
}
