using Sandbox;
using Sandbox.Engine.Utils;
using VRage.Input;

namespace SpaceEngineers.RTHWAccel
{
// The three detours of the free camera: the spectator allowed where this machine runs the world, its moves and roll
// with the photo controls, and the game's field of view given back when the camera leaves it after a zoom.
  internal static partial class FreeCamera
  {
    private static unsafe bool SpectatorEnabledDetour()
    {
      var session = Sandbox.Game.World.MySession.Static;
      return (session != null && session.IsServer) || s_spectatorEnabled();
    }

    private static unsafe void MoveAndRotateDetour(object controller, VRageMath.Vector3 moveIndicator, VRageMath.Vector2 rotationIndicator, float rollIndicator)
    {
      var input = MyInput.Static;
      // Shift and Alt set the speed, Ctrl flies down, Q and E roll at the spectator's linear speed.
      float factor = PhotoControls.SpeedFactor(input.IsAnyShiftKeyPressed(), input.IsAnyAltKeyPressed());
      moveIndicator = PhotoControls.Move(moveIndicator, input.IsAnyCtrlKeyPressed(), factor);
      float roll = (input.IsKeyPress(MyKeys.E) ? 1f : 0f) - (input.IsKeyPress(MyKeys.Q) ? 1f : 0f);
      rollIndicator += PhotoControls.Roll(roll, ((MySpectatorCameraController) controller).SpeedModeLinear, factor);
      int wheel = input.DeltaMouseScrollWheelValue();
      if (wheel != 0) Zoom(wheel);
      s_moveAndRotate(controller, moveIndicator, rotationIndicator, rollIndicator);
    }

    private static unsafe void SetCameraControllerDetour(object session, VRage.Game.MyCameraControllerEnum cameraControllerType,
      VRage.ModAPI.IMyEntity cameraController, VRageMath.Vector3D? position)
    {
      s_setCameraController(session, cameraControllerType, cameraController, position);
      // Leaving the spectator after a zoom gives the main camera the game's own field of view back.
      if (!s_zoomed || cameraControllerType == VRage.Game.MyCameraControllerEnum.Spectator) return;
      var camera = Sandbox.Game.World.MySector.MainCamera;
      if (camera != null) camera.FieldOfView = MySandboxGame.Config.FieldOfView;
      s_zoomed = false;
    }
  }
}
