// Stands in for the game renderer's resources and lighting stage (VRage.Render11): textures from files and
// generated ones, buffers, rasterizer states, the render contexts with their SharpDX device contexts and command
// lists, the culling of a frame, the G-buffer resolve and the sun and lamp passes the plugin hooks, the
// environment probe and the managers. No GPU work: the SharpDX objects wrap unmanaged blocks of the stand-in's
// own, and a buffer's block holds its data.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using VRage.FileSystem;
using VRage.Render.Scene.Components;
using VRage.Render11.Common;
using VRage.Render11.Culling;
using VRage.Render11.GeometryStage2.Instancing;
using VRage.Render11.RenderContext;
using VRage.Render11.Resources;
using VRage.Render11.Resources.Internal;
using VRage.Render11.Scene;
using VRage.Render11.Scene.Components;
using VRageRender;

namespace VRage.Render11.Resources
{
    public interface ISrvTexture
    {
    }

    public interface IRtvTexture
    {
    }

    public interface IRtvBindable
    {
    }

    public interface IBorrowedRtvTexture : IRtvTexture
    {
    }

    public interface IResource
    {
        SharpDX.Direct3D11.Resource Resource { get; }
    }

    public interface IGeneratedTexture : ISrvTexture, IResource
    {
    }

    public interface IBuffer
    {
        SharpDX.Direct3D11.Buffer Buffer { get; }
        int ElementCount { get; }
        BufferDescription Description { get; }
    }

    public interface IIndexBuffer : IBuffer
    {
        Format Format { get; }
    }

    /// <summary>A texture the renderer makes itself (a render target, a cubemap, a generated pattern).</summary>
    public sealed class MyGeneratedTexture : IGeneratedTexture, IRtvBindable, IBorrowedRtvTexture
    {
        public MyGeneratedTexture()
        {
            Resource = new Texture2D(MyRender11.NativeBlock(64));
        }

        public SharpDX.Direct3D11.Resource Resource { get; }
    }

    /// <summary>A buffer whose unmanaged block holds the elements it was created with.</summary>
    public class MyBuffer : IBuffer
    {
        public MyBuffer(byte[] data, int stride, BindFlags bindFlags = BindFlags.VertexBuffer)
        {
            IntPtr block = MyRender11.NativeBlock(data.Length);
            Marshal.Copy(data, 0, block, data.Length);
            Buffer = new SharpDX.Direct3D11.Buffer(block);
            ElementCount = data.Length / stride;
            Description = new BufferDescription(data.Length, bindFlags, ResourceUsage.Immutable) { StructureByteStride = stride };
        }

        public SharpDX.Direct3D11.Buffer Buffer { get; }
        public int ElementCount { get; }
        public BufferDescription Description { get; }

        /// <summary>The elements' bytes, for the buffer's creation.</summary>
        public static byte[] Bytes<T>(IList<T> items, int stride) where T : unmanaged
        {
            var data = new byte[items.Count * stride];
            Write(items, data, stride);
            return data;
        }

        /// <summary>Writes the elements one per stride bytes from the start of the array.</summary>
        public static unsafe void Write<T>(IList<T> items, byte[] data, int stride) where T : unmanaged
        {
            fixed (byte* bytes = data)
                for (int i = 0; i < items.Count; i++)
                    *(T*)(bytes + i * stride) = items[i];
        }
    }

    public sealed class MyIndexBuffer : MyBuffer, IIndexBuffer
    {
        public MyIndexBuffer(ushort[] indices) : base(Bytes(indices, 2), 2, BindFlags.IndexBuffer)
        {
        }

        public Format Format => Format.R16_UInt;
    }

    public sealed class MyRasterizerState
    {
    }

    public static class MyRasterizerStateManager
    {
        public static readonly MyRasterizerState CullBackRasterizerState = new MyRasterizerState();
        public static readonly MyRasterizerState NocullRasterizerState = new MyRasterizerState();
    }

    /// <summary>How a part is drawn; the values the plugin tells apart.</summary>
    public enum MyTechnique
    {
        Mesh = 0,
        AlphaMasked = 3,
        Decal = 6,
        Glass = 15,
    }

    public static class MyResourceUtils
    {
        /// <summary>The full path of a texture file named relative to the content folder; null when there is no such file.</summary>
        public static string GetTextureFullPath(string filepath, string contentPath = null)
        {
            if (string.IsNullOrEmpty(filepath))
                return null;
            string full = Path.GetFullPath(Path.Combine(contentPath ?? MyFileSystem.ShadersBasePath ?? "", filepath.Replace('\\', '/')));
            return File.Exists(full) ? full : null;
        }
    }

    public static class MyGeneratedTextureManager
    {
        public static IGeneratedTexture RandomTex;
        public static IGeneratedTexture ZeroTex;

        internal static void Init()
        {
            RandomTex = new MyGeneratedTexture();
            ZeroTex = new MyGeneratedTexture();
        }
    }

    /// <summary>The file textures by name, each loaded once.</summary>
    public static class MyFileTextureManager
    {
        static readonly Dictionary<string, MyFileTexture> s_textures = new Dictionary<string, MyFileTexture>();

        public static ISrvTexture GetTexture(string name)
        {
            if (!s_textures.TryGetValue(name, out MyFileTexture texture))
            {
                // A file that is missing keeps its name as its path, as the game's missing-texture fallback does.
                texture = new MyFileTexture(MyResourceUtils.GetTextureFullPath(name) ?? name);
                s_textures[name] = texture;
            }
            return texture;
        }
    }
}

namespace VRage.Render11.Resources.Internal
{
    public sealed class MyFileTexture : ISrvTexture
    {
        internal string m_path;

        internal MyFileTexture(string path)
        {
            m_path = path;
        }
    }
}

namespace VRage.Render11.RenderContext
{
    /// <summary>A context the passes record into: SharpDX's context, the bound render target and a count of draws.</summary>
    public sealed class MyRenderContext
    {
        internal DeviceContext m_deviceContext;
        readonly MyFinishedContext m_finished = new MyFinishedContext();
        IRtvTexture m_rtv;
        int m_draws;

        internal MyRenderContext(bool deferred)
        {
            m_deviceContext = new DeviceContext(MyRender11.NativeBlock(64));
            if (deferred)
                m_finished.CommandList = new CommandList(MyRender11.NativeBlock(64));
        }

        internal void Bind(ISrvTexture srv, IRtvTexture rtv)
        {
            m_rtv = rtv;
        }

        internal void Draw(int count)
        {
            if (m_rtv == null)
                throw new InvalidOperationException("no render target bound");
            m_draws += count;
        }

        /// <summary>Closes the recorded draws into the command list.</summary>
        internal MyFinishedContext Finish()
        {
            m_finished.Draws = m_draws;
            m_draws = 0;
            return m_finished;
        }

        internal void ExecuteCommandList(MyFinishedContext finished)
        {
            m_draws = 0;
        }
    }

    public sealed class MyFinishedContext
    {
        public CommandList CommandList;
        public int Draws;
    }
}

namespace VRage.Render11.Culling
{
    /// <summary>What a frame draws: the visible renderables, voxel cells and model instances, and its lamps.</summary>
    public sealed class MyCullQuery
    {
        public readonly List<MyActorComponent> Renderables = new List<MyActorComponent>();
        public int Instances;
        public readonly MyCullResults Results = new MyCullResults();

        internal void Cull()
        {
            Renderables.Clear();
            Results.PointLights.Clear();
            Results.SpotLights.Clear();
            foreach (var pool in MyComponentFactory.m_pools.Values)
                foreach (var component in pool.Active)
                {
                    if (component.Owner == null || component.Owner.IsDestroyed || !component.Owner.IsVisible)
                        continue;
                    if (component is MyLightComponent light)
                    {
                        if (light.m_data.PointLightOn)
                            Results.PointLights.Add(light);
                        if (light.m_data.SpotLightOn)
                            Results.SpotLights.Add(light);
                    }
                    else
                        Renderables.Add(component);
                }
            Instances = 0;
            foreach (var instance in MyManagers.Instances.m_instances.m_active)
                if (instance.IsGBufferVisible())
                    Instances++;
        }
    }

    public sealed class MyCullResults
    {
        public readonly List<MyLightComponent> PointLights = new List<MyLightComponent>();
        public readonly List<MyLightComponent> SpotLights = new List<MyLightComponent>();
    }
}

namespace VRage.Render11.GBufferResolve
{
    public static class MyGBufferResolver
    {
        /// <summary>The G-buffer's draws of the last frame, closed into a command list.</summary>
        static MyFinishedContext m_fc;

        /// <summary>Records the frame's G-buffer draws on the deferred context; returns their number.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int DoWork(MyCullQuery cullQuery)
        {
            MyRenderContext context = MyRender11.DeferredRC;
            context.Bind(null, MyRender11.GBuffer);
            context.Draw(cullQuery.Renderables.Count);
            context.Draw(cullQuery.Instances);
            m_fc = context.Finish();
            MyRender11.RC.ExecuteCommandList(m_fc);
            return m_fc.Draws;
        }
    }
}

namespace VRage.Render11.LightingStage
{
    public static class MyLightsRendering
    {
        /// <summary>The sun, its shadows and the ambient light over the whole screen: one full-screen draw.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void RenderDirectionalEnvironmentLight(MyRenderContext rc, ISrvTexture gbuffer, IRtvTexture output)
        {
            if (MyRender11.Environment.Data.SunDiffuse <= 0)
                return;
            rc.Bind(gbuffer, output);
            rc.Draw(1);
        }

        /// <summary>The lamps: the point lamps in one tiled draw, each spot lamp as its own cone.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Render(MyRenderContext rc, MyCullResults cullResults, ISrvTexture gbuffer, IRtvTexture output)
        {
            rc.Bind(gbuffer, output);
            if (cullResults.PointLights.Count > 0)
                rc.Draw(1);
            rc.Draw(cullResults.SpotLights.Count);
        }
    }
}

namespace VRage.Render11.LightingStage.EnvironmentProbe
{
    /// <summary>The sky around the camera as cubemaps, far and close.</summary>
    public sealed class MyEnvironmentProbe
    {
        public IResource FarCubemapFinal = new MyGeneratedTexture();
        public IResource CloseCubemapFinal = new MyGeneratedTexture();
    }
}

namespace VRage.Render11.Common
{
    public static class MyManagers
    {
        public static readonly MyInstancesManager Instances = new MyInstancesManager();
        public static LightingStage.EnvironmentProbe.MyEnvironmentProbe EnvironmentProbe;
    }
}
