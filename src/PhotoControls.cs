namespace SpaceEngineers.RTHWAccel;

using System;
using VRageMath;

/// <summary>
/// Photo mode camera controls: movement speed, roll and field of view.
/// </summary>
internal static class PhotoControls
{
    public const float FastFactor = 5f;
    public const float SlowFactor = 0.2f;

    public const float RollPerStep = 0.01f;
    public const float BaseRollPerSpeed = 0.1f;

    /// <summary>The cap on the roll of one step.</summary>
    public const float BaseRollLimit = 0.02f;

    public const float MinFov = 0.08726647f; // 5 degrees
    public const float MaxFov = 2.0943952f; // 120 degrees
    public const float FovStep = 0.9f;

    /// <summary>The speed factor: faster with Shift, slower with Alt.</summary>
    public static float SpeedFactor(bool shift, bool alt) =>
        (shift ? FastFactor : 1f) * (alt ? SlowFactor : 1f);

    /// <summary>
    /// Scales a move by the speed factor; with Ctrl, the vertical axis is moved down by one
    /// (not below -1).
    /// </summary>
    public static Vector3 Move(Vector3 move, bool ctrl, float factor)
    {
        // With Ctrl, Y moves 0 to -1 and 1 to 0, and -1 stays at -1; the result is then scaled, so
        // with Shift it becomes -5.
        if (ctrl)
            move.Y = Math.Max(-1f, move.Y - 1f);
        return move * factor;
    }

    /// <summary>
    /// The roll of one step in the direction of <paramref name="roll"/>: the per-step angle times
    /// the speed factor, capped at <see cref="BaseRollLimit"/>, divided by the linear speed.
    /// </summary>
    public static float Roll(float roll, float linearSpeed, float factor)
    {
        if (roll == 0f)
            return 0f;
        // At factor 1, 0.01 / (0.1 × speed 1) gives 0.1. With Shift the step caps at 0.02, giving
        // 0.2. Only roll's sign counts, and a zero speed is floored to avoid dividing by zero.
        float unscaled = Math.Min(RollPerStep * factor, BaseRollLimit);
        return Math.Sign(roll) * unscaled / (BaseRollPerSpeed * Math.Max(linearSpeed, 1e-6f));
    }

    /// <summary>Zooms by <see cref="FovStep"/> per wheel notch (120 units), within the zoom range.</summary>
    public static float Fov(float fov, int wheel) =>
        MathHelper.Clamp(fov * (float)Math.Pow(FovStep, wheel / 120.0), MinFov, MaxFov);
}
