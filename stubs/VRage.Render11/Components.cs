// Stands in for the game renderer's scene components and screen decals (VRage.Render11): the component pools by
// type, renderables with their LODs of proxies, lamps with the light data the game sent, and the decals projected
// onto the scene, grouped by material, fading out when too many pile up or their parent goes.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using VRage.Generics;
using VRage.Render.Scene;
using VRage.Render.Scene.Components;
using VRage.Render11.Resources;
using VRage.Utils;
using VRageMath;
using VRageRender.Messages;

namespace VRage.Render11.Scene.Components
{
    public sealed class MyCullProxy
    {
        /// <summary>The actor whose cull entry holds this proxy; null until the renderable is built.</summary>
        public MyActor Parent;
    }

    public sealed class MyRenderableComponent : MyActorComponent
    {
        internal bool m_isRenderedStandalone = true;
        public readonly MyCullProxy CullProxy = new MyCullProxy();
        public int CurrentLod;
        internal VRageRender.MyRenderLod[] m_lods;
        internal Vector3 m_keyColor;
    }

    public sealed class MyLightComponent : MyActorComponent
    {
        internal UpdateRenderLightData m_data;
    }
}

namespace VRage.Render11.Scene
{
    public static class MyComponentFactory
    {
        public static readonly Dictionary<Type, MyRuntimeObjectsPool<MyActorComponent>> m_pools = new Dictionary<Type, MyRuntimeObjectsPool<MyActorComponent>>
        {
            { typeof(Components.MyRenderableComponent), new MyRuntimeObjectsPool<MyActorComponent>() },
            { typeof(VRageRender.MyVoxelCellComponent), new MyRuntimeObjectsPool<MyActorComponent>() },
            { typeof(Components.MyLightComponent), new MyRuntimeObjectsPool<MyActorComponent>() },
        };

        internal static T Add<T>(MyActor actor, T component) where T : MyActorComponent
        {
            actor.AddComponent(component);
            m_pools[typeof(T)].Allocate(component);
            return component;
        }

        internal static void Clear()
        {
            foreach (var pool in m_pools.Values)
                pool.Active.Clear();
        }
    }
}

namespace VRageRender
{
    [Flags]
    public enum MyDecalFlags
    {
        World = 1,
        Closed = 4,
    }

    /// <summary>The maps a decal writes.</summary>
    [Flags]
    public enum MyDecalType
    {
        ColorMetal = 1,
        NormalGloss = 2,
    }

    public static class MyScreenDecals
    {
        public sealed class MyScreenDecal
        {
            /// <summary>When the decal began to fade out (ms since start); uint.MaxValue while it does not.</summary>
            public uint FadeTimestamp = uint.MaxValue;
            public MyDecalTopoData TopoData;
            public uint[] ParentIDs;
            public MyDecalFlags Flags;
            public float RenderSqDistance;
        }

        public sealed class MyDecalTextures
        {
            public MyDecalType DecalType;
            public ISrvTexture ColorMetalTexture, NormalmapTexture, ExtensionsTexture, AlphamaskTexture;
        }

        public struct MyMaterialIdentity : IEquatable<MyMaterialIdentity>
        {
            public MyStringId Material;
            public int Index;

            public bool Equals(MyMaterialIdentity other) => Material == other.Material && Index == other.Index;
            public override bool Equals(object obj) => obj is MyMaterialIdentity other && Equals(other);
            public override int GetHashCode() => Material.Id * 31 + Index;
        }

        // Beyond this many decals of a material the oldest begin to fade out; a fade lasts FadeTime ms.
        const int DecalsPerMaterial = 3;
        const uint FadeTime = 6000;

        static readonly Dictionary<MyMaterialIdentity, List<MyScreenDecal>>[] m_materialsToDraw =
            { new Dictionary<MyMaterialIdentity, List<MyScreenDecal>>() };
        static readonly Dictionary<MyStringId, List<MyDecalTextures>> m_materials = new Dictionary<MyStringId, List<MyDecalTextures>>();
        static float m_qualityFactor = 1f;
        static readonly Stopwatch s_clock = Stopwatch.StartNew();

        public static uint GetTimeStampSinceStart()
        {
            return (uint)s_clock.ElapsedMilliseconds;
        }

        internal static void AddMaterial(string name, MyDecalTextures textures)
        {
            var id = MyStringId.GetOrCompute(name);
            if (!m_materials.TryGetValue(id, out var list))
                m_materials[id] = list = new List<MyDecalTextures>();
            list.Add(textures);
        }

        /// <summary>A decal of the material's first textures on its parents, drawn up to the given distance.</summary>
        internal static void AddDecal(string material, MatrixD world, float renderDistance, params uint[] parents)
        {
            var identity = new MyMaterialIdentity { Material = MyStringId.GetOrCompute(material), Index = 0 };
            if (!m_materialsToDraw[0].TryGetValue(identity, out var decals))
                m_materialsToDraw[0][identity] = decals = new List<MyScreenDecal>();
            decals.Add(new MyScreenDecal
            {
                TopoData = new MyDecalTopoData { WorldMatrix = world }, ParentIDs = parents, Flags = MyDecalFlags.World,
                RenderSqDistance = renderDistance * renderDistance,
            });
            int lasting = 0;
            for (int i = decals.Count - 1; i >= 0; i--)
                if (decals[i].FadeTimestamp == uint.MaxValue && ++lasting > DecalsPerMaterial)
                    decals[i].FadeTimestamp = GetTimeStampSinceStart();
        }

        /// <summary>The parent went: its decals are closed and fade out.</summary>
        internal static void CloseParent(uint parent)
        {
            foreach (var decals in m_materialsToDraw[0].Values)
                foreach (var decal in decals)
                    if (Array.IndexOf(decal.ParentIDs, parent) >= 0 && (decal.Flags & MyDecalFlags.Closed) == 0)
                    {
                        decal.Flags |= MyDecalFlags.Closed;
                        decal.FadeTimestamp = GetTimeStampSinceStart();
                    }
        }

        /// <summary>Drops the decals whose fade has ended.</summary>
        internal static void Update()
        {
            uint now = GetTimeStampSinceStart();
            foreach (var decals in m_materialsToDraw[0].Values)
                decals.RemoveAll(decal => decal.FadeTimestamp != uint.MaxValue && now - decal.FadeTimestamp >= FadeTime);
        }

        internal static void Clear()
        {
            m_materialsToDraw[0].Clear();
            m_materials.Clear();
        }
    }
}
