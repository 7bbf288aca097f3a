// Stands in for the game's world state: the session (loading and unloading the one world, its
// character and camera controller), the sector's main camera, the spectator camera, and the entity
// and camera types they use.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using Sandbox;
using Sandbox.Engine.Utils;
using Sandbox.Game.Gui;
using Sandbox.Graphics.GUI;
using SpaceEngineers.Game.GUI;
using VRage.Game;
using VRage.Game.Utils;
using VRage.ModAPI;
using VRage.Utils;
using VRageMath;
using VRageRender;

namespace Sandbox.Game.World
{
    /// <summary>The loaded world; Static is null while no world is loaded.</summary>
    public class MySession
    {
        /// <summary>Where the character's eyes are above its feet.</summary>
        const float HeadHeight = 1.7f;

        public static MySession Static { get; set; }

        public string WorldName { get; set; }

        /// <summary>True once the world has finished loading.</summary>
        public bool Ready { get; set; }

        /// <summary>True where this machine runs the world (always in single player).</summary>
        public bool IsServer { get; set; }

        /// <summary>Creative worlds allow the spectator camera.</summary>
        public bool CreativeMode { get; }

        /// <summary>The player's character.</summary>
        public MyCharacter LocalCharacter { get; set; }

        public MyCameraControllerEnum CameraController { get; private set; } = MyCameraControllerEnum.Entity;

        /// <summary>The entity the camera follows (for Entity), or null.</summary>
        public IMyEntity CameraEntity { get; private set; }

        /// <summary>Switches the camera; a position moves the spectator camera there.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetCameraController(MyCameraControllerEnum cameraControllerEnum, IMyEntity cameraEntity = null, Vector3D? position = null)
        {
            CameraController = cameraControllerEnum;
            CameraEntity = cameraEntity;
            if (position.HasValue && cameraControllerEnum == MyCameraControllerEnum.Spectator)
                MySpectatorCameraController.Static.Position = position.Value;
            VRage.Utils.MyLog.Default.WriteLine("Camera controller: " + cameraControllerEnum + ".");
        }

        /// <summary>One update of the world: the main camera follows its controller (its field of view stays as it is).</summary>
        public void Update()
        {
            MyCamera camera = MySector.MainCamera;
            if (camera == null)
                return;
            if (CameraController == MyCameraControllerEnum.Spectator)
                camera.WorldMatrix = MySpectatorCameraController.Static.WorldMatrix;
            else if (CameraEntity != null)
            {
                MatrixD head = CameraEntity.WorldMatrix;
                head.Translation += head.Up * HeadHeight;
                camera.WorldMatrix = head;
            }
        }
    }

    /// <summary>A character standing in the world.</summary>
    public class MyCharacter : IMyEntity
    {
        public MatrixD WorldMatrix { get; set; } = MatrixD.Identity;
    }

    public static class MySessionLoader
    {
        /// <summary>The worlds in the game's saves, by name.</summary>
        public static readonly List<string> Worlds = new List<string> { "Test world" };

        /// <summary>
        /// Loads the named world on the calling thread (the game thread): the session with its character and
        /// camera, the game-play screen in place of the menus, then the scene is shown. An unknown name is
        /// refused with a message box.
        /// </summary>
        public static void LoadSingleplayerSession(string worldName)
        {
            if (!Worlds.Contains(worldName))
            {
                MyLog.Default.WriteLine("World '" + worldName + "' not found; nothing loaded.");
                MyGuiSandbox.AddScreen(MyGuiSandbox.CreateMessageBox(MyMessageBoxStyleEnum.Error, MyMessageBoxButtonsType.OK,
                    new StringBuilder("The world '" + worldName + "' was not found."), new StringBuilder("Load world")));
                return;
            }
            Unload();
            foreach (MyGuiScreenBase screen in MyScreenManager.Screens)
                screen.CloseScreen();

            MyCharacter character = new MyCharacter { WorldMatrix = MatrixD.CreateWorld(new Vector3D(0, 0, 10), Vector3.Forward, Vector3.Up) };
            MySession session = new MySession { WorldName = worldName, IsServer = true, LocalCharacter = character };
            MySector.MainCamera = new MyCamera { FieldOfView = MySandboxGame.Config.FieldOfView };
            MySession.Static = session;
            session.SetCameraController(MyCameraControllerEnum.Entity, character);
            session.Update();
            session.Ready = true;
            MyRenderProxy.SceneVisible = true;
            MyGuiSandbox.AddScreen(new MyGuiScreenGamePlay());
            MyLog.Default.WriteLine("World '" + worldName + "' loaded.");
        }

        /// <summary>Unloads the current world, if any, and goes back to the main menu.</summary>
        public static void UnloadSession()
        {
            if (!Unload())
                return;
            foreach (MyGuiScreenBase screen in MyScreenManager.Screens)
                screen.CloseScreen();
            MyGuiSandbox.AddScreen(new MyGuiScreenMainMenu());
        }

        static bool Unload()
        {
            MySession session = MySession.Static;
            if (session == null)
                return false;
            MyRenderProxy.SceneVisible = false;
            MySession.Static = null;
            MySector.MainCamera = null;
            MyLog.Default.WriteLine("World '" + session.WorldName + "' unloaded.");
            return true;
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

        /// <summary>Metres moved per update at move indicator 1 and linear speed 1.</summary>
        const float MovePerUpdate = 0.1f;

        /// <summary>Radians rolled per update at roll indicator 1 and linear speed 1.</summary>
        const float RollPerUpdate = 0.1f;

        public static MySpectatorCameraController Static { get; } = new MySpectatorCameraController();

        public Vector3D Position { get; set; }

        /// <summary>The rotation part only (no translation).</summary>
        public MatrixD Orientation { get; set; } = MatrixD.Identity;

        /// <summary>The spectator's linear speed; moves and rolls scale with it.</summary>
        public float SpeedModeLinear { get; set; } = 1f;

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
        /// One update of the camera: turns by the mouse movement (X pitch, Y yaw) and rolls by the roll
        /// indicator, in the camera's own axes, then moves along them; moving and rolling scale with
        /// SpeedModeLinear.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void MoveAndRotate(Vector3 moveIndicator, Vector2 rotationIndicator, float rollIndicator)
        {
            MatrixD turn = MatrixD.CreateFromYawPitchRoll(
                -rotationIndicator.Y * RotationPerUnit, -rotationIndicator.X * RotationPerUnit,
                -rollIndicator * RollPerUpdate * SpeedModeLinear);
            Orientation = turn * Orientation;
            Position += Vector3D.TransformNormal(moveIndicator * (MovePerUpdate * SpeedModeLinear), Orientation);
        }
    }
}

namespace VRage.Game
{
    public enum MyCameraControllerEnum
    {
        Spectator,
        Entity,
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
