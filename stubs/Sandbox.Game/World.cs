// Stands in for the game's world state: the session and its camera controller, the sector's
// main camera, the spectator camera, and the entity and camera types they use.
using System;
using System.Runtime.CompilerServices;
using Sandbox.Engine.Utils;
using VRage.Game;
using VRage.Game.Utils;
using VRage.ModAPI;
using VRageMath;
using VRageRender;

namespace Sandbox.Game.World
{
    /// <summary>The loaded world; Static is null while no world is loaded.</summary>
    public class MySession
    {
        public static MySession Static { get; set; }

        public string WorldName { get; set; }

        /// <summary>True once the world has finished loading.</summary>
        public bool Ready { get; set; }

        /// <summary>True where this machine runs the world (always in single player).</summary>
        public bool IsServer { get; set; }

        /// <summary>Creative worlds allow the spectator camera.</summary>
        public bool CreativeMode { get; set; }

        public MyCameraControllerEnum CameraController { get; private set; } = MyCameraControllerEnum.Entity;

        /// <summary>The entity the camera follows (for Entity and ThirdPersonSpectator), or null.</summary>
        public IMyEntity CameraEntity { get; private set; }

        /// <summary>Switches the camera; a position moves the spectator camera there.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetCameraController(MyCameraControllerEnum cameraControllerEnum, IMyEntity cameraEntity = null, Vector3D? position = null)
        {
            CameraController = cameraControllerEnum;
            CameraEntity = cameraEntity;
            if (position.HasValue && cameraControllerEnum == MyCameraControllerEnum.Spectator)
                MySpectatorCameraController.Static.Position = position.Value;
        }
    }

    public static class MySessionLoader
    {
        /// <summary>Raised on the loading thread after the session and main camera exist, before the world is ready; the game program builds the world here.</summary>
        public static event Action<MySession> SessionLoading;

        /// <summary>Loads the named world on the calling thread (the game thread): session, main camera, then the scene is shown.</summary>
        public static void LoadSingleplayerSession(string worldName)
        {
            UnloadSession();
            MySession session = new MySession { WorldName = worldName, IsServer = true };
            MySector.MainCamera = new MyCamera { FieldOfView = Sandbox.MySandboxGame.Config.FieldOfView };
            MySession.Static = session;
            SessionLoading?.Invoke(session);
            session.Ready = true;
            MyRenderProxy.SceneVisible = true;
            VRage.Utils.MyLog.Default.WriteLine("World loaded: " + worldName);
        }

        /// <summary>Unloads the current world, if any.</summary>
        public static void UnloadSession()
        {
            if (MySession.Static == null)
                return;
            MyRenderProxy.SceneVisible = false;
            MySession.Static = null;
            MySector.MainCamera = null;
        }
    }

    public static class MySector
    {
        /// <summary>The camera the world is drawn from; null until a world is loaded.</summary>
        public static MyCamera MainCamera { get; set; }
    }
}

namespace Sandbox.Engine.Utils
{
    /// <summary>The free-flying spectator camera.</summary>
    public class MySpectatorCameraController
    {
        /// <summary>Radians of turn per unit of mouse movement.</summary>
        const float RotationPerUnit = 0.0025f;

        public static MySpectatorCameraController Static { get; } = new MySpectatorCameraController();

        public Vector3D Position { get; set; }

        /// <summary>The rotation part only (no translation).</summary>
        public MatrixD Orientation { get; set; } = MatrixD.Identity;

        /// <summary>Metres per update at move indicator 1.</summary>
        public float SpeedModeLinear { get; set; } = 0.1f;

        public MatrixD WorldMatrix
        {
            get
            {
                MatrixD world = Orientation;
                world.Translation = Position;
                return world;
            }
        }

        /// <summary>
        /// One update of the camera: turns by the mouse movement (X pitch, Y yaw) and the roll
        /// (radians) in the camera's own axes, then moves along them by move × SpeedModeLinear.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void MoveAndRotate(Vector3 moveIndicator, Vector2 rotationIndicator, float rollIndicator)
        {
            MatrixD turn = MatrixD.CreateFromYawPitchRoll(
                -rotationIndicator.Y * RotationPerUnit, -rotationIndicator.X * RotationPerUnit, -rollIndicator);
            Orientation = turn * Orientation;
            Position += Vector3D.TransformNormal(moveIndicator * SpeedModeLinear, Orientation);
        }
    }
}

namespace VRage.Game
{
    public enum MyCameraControllerEnum
    {
        Spectator,
        Entity,
        ThirdPersonSpectator,
    }
}

namespace VRage.Game.Utils
{
    public class MyCamera
    {
        public MatrixD WorldMatrix { get; set; } = MatrixD.Identity;
        public Vector3D Position => WorldMatrix.Translation;

        /// <summary>Vertical field of view in radians.</summary>
        public float FieldOfView { get; set; } = MathHelper.ToRadians(70f);

        public float NearPlaneDistance = 0.05f;
        public float FarPlaneDistance = 20000f;
    }
}

namespace VRage.ModAPI
{
    /// <summary>An entity of the world (a character, a grid, ...).</summary>
    public interface IMyEntity
    {
        MatrixD WorldMatrix { get; }
    }
}
