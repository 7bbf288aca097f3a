// Stands in for the game renderer's core (VRage.Render11): the renderer the render proxy drives, the device and
// swap chain on the game's window, each frame's camera environment and frame constants, the game scene's draw
// with its lighting stage, and the shader compiler's folders with the lighting shaders it loads and reloads.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using Sandbox.Game.World;
using SharpDX;
using SharpDX.Direct3D11;
using VRage.FileSystem;
using VRage.Render11.Common;
using VRage.Render11.Culling;
using VRage.Render11.GBufferResolve;
using VRage.Render11.LightingStage;
using VRage.Render11.RenderContext;
using VRage.Render11.Resources;
using VRage.Utils;
using VRageMath;

namespace VRageRender
{
    /// <summary>The renderer: MyRenderProxy.Initialize starts it on the render thread, which then draws with it.</summary>
    public sealed class MyRenderer : IMyRender
    {
        public void Start(IntPtr windowHandle, int width, int height)
        {
            MyRender11.Start(windowHandle, width, height);
        }

        public void Draw()
        {
            MyRender11.Draw();
        }

        public void ReloadEffects()
        {
            MyShaderCompiler.LoadLightingShaders("reloaded");
        }
    }

    public sealed class MyEnvironmentMatrices
    {
        public Vector3D CameraPosition;
        // Camera-relative: the view looks from the origin.
        public Matrix ViewAt0, InvViewAt0, Projection, InvProjection, ViewProjectionAt0, InvViewProjectionAt0;
    }

    public sealed class MyEnvironment
    {
        public readonly MyEnvironmentMatrices Matrices = new MyEnvironmentMatrices();
        public MyEnvironmentData Data;
    }

    /// <summary>The frame's constants as the shaders' constant buffer holds them.</summary>
    [StructLayout(LayoutKind.Sequential, Size = 1280)]
    public struct MyFrameConstantsLayout
    {
        public Matrix ViewProjection;
        public Matrix InvViewProjection;
        public Vector3 CameraPosition;
        public uint FrameIndex;
        public Vector2 Resolution;
        public float Time;
        public float SunDiffuse;
        public Vector3 SunDirection;
        public float Padding;
        public Vector3 SunColor;
    }

    public static class MyCommon
    {
        public static MyFrameConstantsLayout FrameConstantsData;
        public static readonly MyVoxelMaterialsConstants VoxelMaterialsConstants = new MyVoxelMaterialsConstants();
    }

    public static class MyRender11
    {
        static MyGeneratedTexture s_backbuffer, s_lightBuffer;
        static readonly MyCullQuery s_cullQuery = new MyCullQuery();
        static uint s_frame;

        /// <summary>The D3D11 device; null until the renderer has started.</summary>
        public static Device DeviceInstance { get; private set; }
        internal static ComObject m_swapchain;
        public static MyEnvironment Environment = new MyEnvironment();
        public static Vector2I ResolutionI { get; private set; }
        internal static MyRenderContext RC, DeferredRC;
        internal static MyGeneratedTexture GBuffer;

        /// <summary>A zeroed unmanaged block the renderer's SharpDX objects wrap; it lives as long as the process.</summary>
        internal static IntPtr NativeBlock(int size)
        {
            IntPtr block = Marshal.AllocHGlobal(size);
            Marshal.Copy(new byte[size], 0, block, size);
            return block;
        }

        internal static void Start(IntPtr window, int width, int height)
        {
            ResolutionI = new Vector2I(width, height);
            // The swap chain's block starts with the window it presents to.
            IntPtr swapchain = NativeBlock(64);
            Marshal.WriteIntPtr(swapchain, window);
            m_swapchain = new ComObject(swapchain);
            RC = new MyRenderContext(false);
            DeferredRC = new MyRenderContext(true);
            s_backbuffer = new MyGeneratedTexture();
            GBuffer = new MyGeneratedTexture();
            s_lightBuffer = new MyGeneratedTexture();
            MyGeneratedTextureManager.Init();
            MyManagers.EnvironmentProbe = new VRage.Render11.LightingStage.EnvironmentProbe.MyEnvironmentProbe();
            Environment.Data = new MyEnvironmentData
            {
                SunDirection = Vector3.Normalize(new Vector3(0.3f, 0.8f, 0.5f)), SunColor = new Vector3(1f, 0.95f, 0.85f), SunDiffuse = 1.2f,
            };
            MyShaderCompiler.Init();
            MyShaderCompiler.LoadLightingShaders("loaded");
            // Last: the device's appearance tells the plugin the renderer is up.
            DeviceInstance = new Device(NativeBlock(64));
            MyLog.Default.WriteLine($"Renderer: started on window 0x{window.ToInt64():X}, {width}x{height}.");
        }

        /// <summary>One frame: the scene's changes, then, while a world is shown, the camera and the game scene.</summary>
        internal static void Draw()
        {
            bool visible = MyRenderProxy.SceneVisible && MySession.Static != null;
            if (visible)
                UpdateEnvironment();
            MyRenderScene.Update(visible);
            if (!visible)
                return;
            IBorrowedRtvTexture debugAmbientOcclusion = null;
            DrawGameScene(s_backbuffer, ref debugAmbientOcclusion);
        }

        /// <summary>The camera's position and camera-relative matrices, and the frame constants made from them.</summary>
        static void UpdateEnvironment()
        {
            var camera = MySector.MainCamera;
            MatrixD world = camera?.WorldMatrix ?? MatrixD.Identity;
            MatrixD view = MatrixD.Invert(world);
            view.Translation = Vector3D.Zero;
            var matrices = Environment.Matrices;
            matrices.CameraPosition = world.Translation;
            matrices.ViewAt0 = (Matrix)view;
            matrices.InvViewAt0 = Matrix.Invert(matrices.ViewAt0);
            matrices.Projection = Matrix.CreatePerspectiveFieldOfView(camera?.FieldOfView ?? MathHelper.ToRadians(70f),
                (float)ResolutionI.X / ResolutionI.Y, camera?.NearPlaneDistance ?? 0.05f, camera?.FarPlaneDistance ?? 20000f);
            matrices.InvProjection = Matrix.Invert(matrices.Projection);
            matrices.ViewProjectionAt0 = matrices.ViewAt0 * matrices.Projection;
            matrices.InvViewProjectionAt0 = Matrix.Invert(matrices.ViewProjectionAt0);

            s_frame++;
            ref MyFrameConstantsLayout constants = ref MyCommon.FrameConstantsData;
            constants.ViewProjection = matrices.ViewProjectionAt0;
            constants.InvViewProjection = matrices.InvViewProjectionAt0;
            constants.CameraPosition = (Vector3)matrices.CameraPosition;
            constants.FrameIndex = s_frame;
            constants.Resolution = new Vector2(ResolutionI.X, ResolutionI.Y);
            constants.Time = MyScreenDecals.GetTimeStampSinceStart() / 1000f;
            constants.SunDirection = Environment.Data.SunDirection;
            constants.SunColor = Environment.Data.SunColor;
            constants.SunDiffuse = Environment.Data.SunDiffuse;
        }

        /// <summary>The game scene: culling, the G-buffer, then the sun and the lamps into the light buffer.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static void DrawGameScene(IRtvBindable renderTarget, ref IBorrowedRtvTexture debugAmbientOcclusion)
        {
            debugAmbientOcclusion = null;
            s_cullQuery.Cull();
            MyGBufferResolver.DoWork(s_cullQuery);
            MyLightsRendering.RenderDirectionalEnvironmentLight(RC, GBuffer, s_lightBuffer);
            MyLightsRendering.Render(RC, s_cullQuery.Results, GBuffer, s_lightBuffer);
            // The light buffer is copied into the target with one full-screen draw.
            RC.Bind(s_lightBuffer, (IRtvTexture)renderTarget);
            RC.Draw(1);
        }
    }

    public static class MyShaderCompiler
    {
        static readonly string[] LightingShaders = { "LightDir.hlsl", "LightPoint.hlsl", "LightSpot.hlsl" };
        // The stand-in tells which of the sources it read carry the plugin's patch, by the plugin's marker.
        const string PatchMarker = "SpaceEngineers.RTHWAccel";

        static string m_shadersPath;
        static List<string> m_includes;
        // The lighting shaders' sources with their includes, by file name.
        static readonly Dictionary<string, string> s_sources = new Dictionary<string, string>();

        internal static void Init()
        {
            m_shadersPath = Path.Combine(MyFileSystem.ShadersBasePath ?? "", "Shaders");
            m_includes = new List<string> { m_shadersPath };
        }

        /// <summary>Reads the lighting shaders from the shader folder, with their includes, and logs what it read.</summary>
        internal static void LoadLightingShaders(string verb)
        {
            string root = string.IsNullOrEmpty(m_shadersPath) ? Path.Combine(MyFileSystem.ShadersBasePath ?? "", "Shaders") : m_shadersPath;
            try
            {
                int files = 0;
                foreach (string name in LightingShaders)
                    s_sources[name] = Read(Path.Combine(root, "Lighting", name), ref files);
                var patched = LightingShaders.Where(name => s_sources[name].Contains(PatchMarker)).ToArray();
                MyLog.Default.WriteLine($"Renderer: {verb} {LightingShaders.Length} lighting shaders from {root} ({files} files read "
                    + $"with their includes; patched: {(patched.Length == 0 ? "none" : string.Join(", ", patched))}).");
            }
            catch (IOException error)
            {
                MyLog.Default.WriteLine($"Renderer: the lighting shaders could not be {verb} from {root}: {error.Message}");
            }
        }

        // A source with its #include "file" lines replaced by the files, found beside it or in an include folder.
        static string Read(string path, ref int files)
        {
            files++;
            var source = new StringBuilder();
            foreach (string line in File.ReadAllLines(path))
            {
                string trimmed = line.Trim();
                if (!trimmed.StartsWith("#include \"", StringComparison.Ordinal))
                {
                    source.AppendLine(line);
                    continue;
                }
                string name = trimmed.Substring(10).TrimEnd('"');
                string found = new[] { Path.GetDirectoryName(path) }.Concat(m_includes ?? new List<string>())
                    .Select(folder => Path.Combine(folder, name)).FirstOrDefault(File.Exists)
                    ?? throw new FileNotFoundException("include " + name + " of " + path + " not found");
                source.Append(Read(found, ref files));
            }
            return source.ToString();
        }
    }
}
