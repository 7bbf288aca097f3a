/*
 * Enables the F8 spectator camera through detours and zooms the main camera with the mouse wheel.
 * Install looks up the three game methods by reflection, throws if any is missing, and installs
 * their detours inside one HookTransaction so they are enabled together. Each target's original
 * entry point is kept as a function pointer whose first parameter carries the instance where the
 * target is an instance method. Zoom changes the main camera's field of view through
 * PhotoControls.Fov and records that it did so.
 */
using System.Linq.Expressions;
using System.Reflection;
using Sandbox.Engine.Utils;

namespace SpaceEngineers.RTHWAccel
{
// The F8 spectator camera: detours of 'MyGuiScreenGamePlay.SpectatorEnabled', 'MySpectatorCameraController.MoveAndRotate' and
// 'MySession.SetCameraController', and the mouse wheel zoom of the main camera.
  internal static partial class FreeCamera
  {
    /// <summary>
    /// Set from the value transaction.Install returns and cast to the target's own signature.
    /// </summary>
    private static unsafe delegate* <bool> s_spectatorEnabled;
    private static unsafe delegate* <object, VRageMath.Vector3, VRageMath.Vector2, float, void> s_moveAndRotate;
    private static unsafe delegate* <object, VRage.Game.MyCameraControllerEnum, VRage.ModAPI.IMyEntity, VRageMath.Vector3D?, void> s_setCameraController;
    /// <summary>
    /// Set by Zoom once the field of view has been changed.
    /// </summary>
    private static bool s_zoomed;

    public static unsafe void Install()
    {
      var spectatorEnabled = typeof(Sandbox.Game.Gui.MyGuiScreenGamePlay).GetProperty("SpectatorEnabled", BindingFlags.Public | BindingFlags.Static)?.GetGetMethod();
      var moveAndRotate = typeof(MySpectatorCameraController).GetMethod("MoveAndRotate", BindingFlags.Public | BindingFlags.Instance,
        null, new[] { typeof(VRageMath.Vector3), typeof(VRageMath.Vector2), typeof(float) }, null);
      var setCameraController = typeof(Sandbox.Game.World.MySession).GetMethod("SetCameraController", BindingFlags.Public | BindingFlags.Instance,
        null, new[] { typeof(VRage.Game.MyCameraControllerEnum), typeof(VRage.ModAPI.IMyEntity), typeof(VRageMath.Vector3D?) }, null);
      if (spectatorEnabled == null || moveAndRotate == null || setCameraController == null)
        throw new DetourException("a spectator method is missing (SpectatorEnabled, MoveAndRotate, SetCameraController)");
      // If an Install or Commit throws, Dispose removes the hooks created so far; after a
      // successful Commit it leaves them in place.
      using (var transaction = new HookTransaction())
      {
        // Own finds detours by name among non-public static methods; a null result is rejected by
        // Detour.Create.
        s_spectatorEnabled = (delegate* <bool>) transaction.Install(spectatorEnabled, Own(nameof(SpectatorEnabledDetour)));
        s_moveAndRotate = (delegate* <object, VRageMath.Vector3, VRageMath.Vector2, float, void>) transaction.Install(moveAndRotate, Own(nameof(MoveAndRotateDetour)));
        s_setCameraController = (delegate* <object, VRage.Game.MyCameraControllerEnum, VRage.ModAPI.IMyEntity, VRageMath.Vector3D?, void>)
          transaction.Install(setCameraController, Own(nameof(SetCameraControllerDetour)));
        transaction.Commit();
      }
      Log.Info("Free camera: the spectator camera (F8 free, F6 back to the character) is available in worlds this machine runs"
        + "; in it Ctrl flies down, Shift faster, Alt slower, Q/E roll, the mouse wheel zooms.");
    }

    /// <summary>
    /// Public entry that forwards to Zoom.
    /// </summary>
    public static float ZoomNow(int wheel) => Zoom(wheel);

    private static MethodInfo Own(string name) => typeof(FreeCamera).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static);

    private static float Zoom(int wheel)
    {
      var camera = Sandbox.Game.World.MySector.MainCamera;
      // With no main camera, nothing changes and s_zoomed stays as it was.
      if (camera == null) return 0f;
      camera.FieldOfView = PhotoControls.Fov(camera.FieldOfView, wheel);
      s_zoomed = true;
      return camera.FieldOfView;
    }
  }
}
