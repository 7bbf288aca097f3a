// Stands in for the game renderer's geometry (VRage.Render11): the models and their instances of the newer
// pipeline (GeometryStage2), and the older one's meshes, vertex layouts, material proxies, instancing records,
// renderable proxies, voxel cells and voxel materials, in the tables the renderer indexes them by.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using VRage.Render.Scene;
using VRage.Render.Scene.Components;
using VRage.Render11.GeometryStage2.Model;
using VRage.Render11.GeometryStage2.Model.Preprocess;
using VRage.Render11.Resources;
using VRageMath;
using VRageMath.PackedVector;

// The tests build their scenes with the renderer's own classes.
[assembly: InternalsVisibleTo("SpaceEngineers.RTHWAccel.Tests")]

namespace VRage.Render11.GeometryStage2.Model
{
    public sealed class MyModel
    {
        public bool IsValid = true;
        internal readonly List<MyLod> m_lods = new List<MyLod>();

        public MyModel(string name)
        {
        }
    }

    public sealed class MyLod
    {
        public IBuffer VB0, VB1;
        public IIndexBuffer IB;
        internal readonly MyPreprocessedParts m_preprocessedParts = new MyPreprocessedParts();
        // Per instance material offset of a part, the slot of the instance's material cache it reads.
        readonly List<int> m_instanceMaterialOffsets = new List<int>();

        public List<int> GetInstanceMaterialOffsets()
        {
            return m_instanceMaterialOffsets;
        }

        /// <summary>Adds a part; a part with instance materials takes the next slot of the instance's cache.</summary>
        internal void AddPart(int indexStart, int indicesCount, MyTechnique technique, ISrvTexture[] srvs, bool instanceMaterial)
        {
            int offset = -1;
            if (instanceMaterial)
            {
                offset = m_instanceMaterialOffsets.Count;
                m_instanceMaterialOffsets.Add(offset);
            }
            m_preprocessedParts.GBufferParts.Add(new MyPreprocessedPart
            {
                IndexStart = indexStart, IndicesCount = indicesCount, InstanceMaterialOffsetWithinLod = offset,
                Material = new MyPartMaterial { Technique = technique, Binding = new MySrvTable { Srvs = srvs } },
                RasterizerState = technique == MyTechnique.Glass || technique == MyTechnique.AlphaMasked
                    ? MyRasterizerStateManager.NocullRasterizerState : MyRasterizerStateManager.CullBackRasterizerState,
            });
        }
    }

    /// <summary>An instance's own state of its model: the changes a skin makes and the textures its LODs bind.</summary>
    public sealed class MyModelInstance
    {
        public List<string> Changes = new List<string>();
        public MyLodInstance[] LodInstances;
    }

    public sealed class MyLodInstance
    {
        public MyLodInstancePart[] GBufferParts;
    }

    public struct MyLodInstancePart
    {
        public ISrvTexture[] Srvs;
        public ISrvTexture SrvAlphamask;
    }
}

namespace VRage.Render11.GeometryStage2.Model.Preprocess
{
    public sealed class MyPreprocessedParts
    {
        public readonly List<MyPreprocessedPart> GBufferParts = new List<MyPreprocessedPart>();
    }

    public sealed class MyPreprocessedPart
    {
        public int IndexStart;
        public int IndicesCount;
        public MyPartMaterial Material;
        public int InstanceMaterialOffsetWithinLod;
        public MyRasterizerState RasterizerState;
    }

    public sealed class MyPartMaterial
    {
        public MyTechnique Technique;
        public MySrvTable Binding;
    }
}

namespace VRage.Render11.Resources
{
    public sealed class MySrvTable
    {
        public ISrvTexture[] Srvs;
    }
}

namespace VRage.Render11.GeometryStage2.Instancing
{
    /// <summary>A model placed in the scene by an actor.</summary>
    public sealed class MyInstance
    {
        public MyActor Owner;
        public MyModel Model;
        public readonly MyLodStrategy LodStrategy = new MyLodStrategy();
        public bool IsDummyModel;
        public HalfVector4 KeyColor = new HalfVector4(0f, -1f, 0f, 0f);
        public bool MetalnessColorable;
        public MyModelInstance ModelInstance;
        internal readonly MyInstanceMaterials m_instanceMaterials = new MyInstanceMaterials();
        internal bool m_drawnInMainView = true;

        public bool IsGBufferVisible()
        {
            return Owner.IsVisible && !Owner.IsDestroyed && m_drawnInMainView;
        }

        public bool IsDepthVisible()
        {
            return Owner.IsVisible && !Owner.IsDestroyed;
        }
    }

    public sealed class MyLodStrategy
    {
        internal int m_currentLod;
        /// <summary>A LOD the game forces, or -1.</summary>
        internal int m_explicitState = -1;

        /// <summary>LOD 0 up to 30 m from the camera, then one LOD per 30 m, up to the model's last.</summary>
        internal void Update(double distance, int lods)
        {
            m_currentLod = Math.Min(lods - 1, (int)(distance / 30));
        }
    }

    public sealed class MyInstanceMaterials
    {
        internal MyInstanceMaterial[] m_instanceMaterialsCache = new MyInstanceMaterial[0];
    }

    public struct MyInstanceMaterial
    {
        public HalfVector4 PackedColorMultEmissivity;
    }

    public sealed class MyInstancesManager
    {
        internal readonly MyObjectsPool<MyInstance> m_instances = new MyObjectsPool<MyInstance>();
    }

    public sealed class MyObjectsPool<T> where T : class
    {
        internal readonly List<T> m_active = new List<T>();
    }
}

namespace VRageRender
{
    public struct MeshId { public int Index; }
    public struct LodMeshId { public int Index; }
    public struct InstancingId { public int Index; }
    public struct MyMaterialProxyId { public int Index; }
    public struct VertexLayoutId { public int Index; }

    /// <summary>Items by index, as the renderer's tables keep them (Data may be longer than Count).</summary>
    public sealed class MyIndexedList<T>
    {
        public T[] Data = new T[8];
        public int Count;

        public int Allocate(T item)
        {
            if (Count == Data.Length)
                Array.Resize(ref Data, Count * 2);
            Data[Count] = item;
            return Count++;
        }
    }

    public struct MyMeshBuffers
    {
        public IBuffer VB0, VB1;
        public IIndexBuffer IB;
    }

    public struct MyLodMeshInfo
    {
        public int VerticesNum;
        public int IndicesNum;
        public MyMeshRawData Data;
    }

    public struct MyMeshRawData
    {
        public VertexLayoutId VertexLayout;
    }

    public static class MyMeshes
    {
        // Per mesh, its LOD meshes.
        static readonly List<LodMeshId[]> s_meshes = new List<LodMeshId[]>();
        public static MyMeshBuffers[] LodMeshBuffers = new MyMeshBuffers[0];
        public static readonly MyIndexedList<MyLodMeshInfo> LodMeshInfos = new MyIndexedList<MyLodMeshInfo>();

        public static bool TryGetLodMesh(MeshId mesh, int lod, out LodMeshId lodMesh)
        {
            lodMesh = new LodMeshId { Index = -1 };
            if (mesh.Index < 0 || mesh.Index >= s_meshes.Count || lod < 0 || lod >= s_meshes[mesh.Index].Length)
                return false;
            lodMesh = s_meshes[mesh.Index][lod];
            return true;
        }

        internal static LodMeshId CreateLodMesh(MyMeshBuffers buffers, VertexLayoutId layout)
        {
            var info = new MyLodMeshInfo
            {
                VerticesNum = buffers.VB0.ElementCount, IndicesNum = buffers.IB.ElementCount,
                Data = new MyMeshRawData { VertexLayout = layout },
            };
            int index = LodMeshInfos.Allocate(info);
            Array.Resize(ref LodMeshBuffers, LodMeshInfos.Count);
            LodMeshBuffers[index] = buffers;
            return new LodMeshId { Index = index };
        }

        internal static MeshId CreateMesh(params LodMeshId[] lods)
        {
            s_meshes.Add(lods);
            return new MeshId { Index = s_meshes.Count - 1 };
        }
    }

    public struct MyVertexLayoutInfo
    {
        public bool HasBonesInfo;
    }

    public static class MyVertexLayouts
    {
        public static readonly MyIndexedList<MyVertexLayoutInfo> Layouts = new MyIndexedList<MyVertexLayoutInfo>();

        internal static VertexLayoutId GetLayout(bool bones)
        {
            for (int i = 0; i < Layouts.Count; i++)
                if (Layouts.Data[i].HasBonesInfo == bones)
                    return new VertexLayoutId { Index = i };
            return new VertexLayoutId { Index = Layouts.Allocate(new MyVertexLayoutInfo { HasBonesInfo = bones }) };
        }
    }

    public struct MyMaterialProxy
    {
        public MySrvTable MaterialSrvs;
    }

    public static class MyMaterials1
    {
        public static readonly MyIndexedList<MyMaterialProxy> ProxyPool = new MyIndexedList<MyMaterialProxy>();

        internal static MyMaterialProxyId CreateProxy(params ISrvTexture[] srvs)
        {
            return new MyMaterialProxyId { Index = ProxyPool.Allocate(new MyMaterialProxy { MaterialSrvs = new MySrvTable { Srvs = srvs } }) };
        }
    }

    /// <summary>A block of a cube grid: its transform in the grid.</summary>
    [StructLayout(LayoutKind.Sequential, Size = 64)]
    public struct MyCubeInstanceData
    {
        public Matrix LocalMatrix;
    }

    /// <summary>A generic instance: where, how large, which colour.</summary>
    [StructLayout(LayoutKind.Sequential, Size = 32)]
    public struct MyGenericInstanceData
    {
        public Vector3 Position;
        public float Scale;
        public Vector4 Color;
    }

    public struct MyInstancingInfo
    {
        public byte[] Data;
        public int VisibleCapacity;
        public int Stride;
        internal List<MyGenericInstanceData> GenericData;
    }

    public static class MyInstancing
    {
        public static readonly MyIndexedList<MyInstancingInfo> Instancings = new MyIndexedList<MyInstancingInfo>();

        internal static InstancingId Create(int stride)
        {
            var info = new MyInstancingInfo { Stride = stride, GenericData = new List<MyGenericInstanceData>() };
            return new InstancingId { Index = Instancings.Allocate(info) };
        }

        /// <summary>Writes a cube grid's block records; the array is kept while the capacity fits in it.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void UpdateCube(InstancingId id, List<MyCubeInstanceData> instanceData, string debugName, int capacity)
        {
            ref MyInstancingInfo info = ref Instancings.Data[id.Index];
            if (info.Data == null || info.Data.Length < capacity * info.Stride)
                info.Data = new byte[capacity * info.Stride];
            MyBuffer.Write(instanceData, info.Data, info.Stride);
            info.VisibleCapacity = instanceData.Count;
        }

        /// <summary>Writes a generic instancing's records from its instances.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void RebuildGeneric(InstancingId id)
        {
            ref MyInstancingInfo info = ref Instancings.Data[id.Index];
            int count = info.GenericData.Count;
            if (info.Data == null || info.Data.Length < count * info.Stride)
                info.Data = new byte[count * info.Stride];
            MyBuffer.Write(info.GenericData, info.Data, info.Stride);
            info.VisibleCapacity = count;
        }
    }

    public sealed class MyRenderLod
    {
        public MyRenderableProxy[] RenderableProxies;
    }

    [Flags]
    public enum MyRenderableProxyFlags
    {
        SkipInMainView = 4,
        MetalnessColorable = 2048,
    }

    public struct MyDrawSubmesh
    {
        public int IndexCount;
        public int StartIndex;
        public int BaseVertex;
        public MyMaterialProxyId MaterialId;
        public int[] BonesMapping;
    }

    public struct MyObjectDataCommon
    {
        public Vector3 ColorMul;
        public float Emissive;
    }

    public struct MyObjectDataVoxelCommon
    {
        public Vector3 VoxelOffset;
        public Vector3 VoxelScale;
    }

    /// <summary>One drawn part of a renderable: its mesh range, material, instancing and per-object data.</summary>
    public sealed class MyRenderableProxy
    {
        public LodMeshId Mesh;
        public InstancingId Instancing = new InstancingId { Index = -1 };
        public int InstanceCount;
        public int StartInstance;
        public MyRenderableProxyFlags Flags;
        public Matrix[] SkinningMatrices;
        public MyTechnique Technique;
        public MyDrawSubmesh DrawSubmesh;
        public MyRasterizerState GbufferRasterizerState = MyRasterizerStateManager.CullBackRasterizerState;
        public MyObjectDataCommon CommonObjectData = new MyObjectDataCommon { ColorMul = Vector3.One };
        public MyObjectDataVoxelCommon VoxelCommonObjectData;
    }

    public sealed class MyVoxelMesh
    {
        public bool Ready;
        internal MeshId m_mesh;
    }

    public sealed class MyVoxelCellComponent : MyActorComponent
    {
        internal readonly MyVoxelMesh m_voxelMesh = new MyVoxelMesh();
        internal MyRenderableProxy m_proxy;
    }

    /// <summary>A voxel material's textures (near, far and farther of each map) and tiling.</summary>
    public sealed class MyVoxelMaterialDetails
    {
        public string[] ColorMetalXZnY_Filepaths, ColorMetalY_Filepaths, NormalGlossXZnY_Filepaths, NormalGlossY_Filepaths,
            ExtXZnY_Filepaths, ExtY_Filepaths;
        public float InitialDistance, InitialScale, DistanceMultiplier, ScaleMultiplier, TilingScale;
        public Vector3 Far3Color;
    }

    public struct MyVoxelMaterialEntry
    {
        public MyVoxelMaterialDetails Resource;
    }

    public struct MyTilingSetup
    {
        public Vector4 DistanceAndScale;
        public Vector3 DistanceAndScaleFar;
        public float TilingScale;
        public Vector3 DistanceAndScaleFar2;
        public Vector3 DistanceAndScaleFar3;
    }

    public struct MyVoxelMaterialConstants
    {
        public MyTilingSetup StandardTilingSetup;
        public Vector3 Far3Color;
    }

    public sealed class MyVoxelMaterialsConstants
    {
        public MyVoxelMaterialConstants[] m_entries = new MyVoxelMaterialConstants[0];
    }

    public static class MyVoxelMaterials
    {
        public static MyVoxelMaterialEntry[] Table;

        /// <summary>The material table and, per material, its tiling constants: each band's distance and scale grow by the material's multipliers.</summary>
        internal static void Set(params MyVoxelMaterialDetails[] materials)
        {
            var table = new MyVoxelMaterialEntry[materials.Length];
            var constants = new MyVoxelMaterialConstants[materials.Length];
            for (int i = 0; i < materials.Length; i++)
            {
                var m = materials[i];
                table[i].Resource = m;
                Func<int, Vector3> band = n => new Vector3(m.InitialDistance * (float)Math.Pow(m.DistanceMultiplier, n),
                    m.InitialScale * (float)Math.Pow(m.ScaleMultiplier, n), 1f);
                constants[i].StandardTilingSetup = new MyTilingSetup
                {
                    DistanceAndScale = new Vector4(m.InitialDistance, m.InitialScale, band(1).X, band(1).Y),
                    DistanceAndScaleFar = band(2), TilingScale = m.TilingScale,
                    DistanceAndScaleFar2 = band(3), DistanceAndScaleFar3 = band(4),
                };
                constants[i].Far3Color = m.Far3Color;
            }
            MyCommon.VoxelMaterialsConstants.m_entries = constants;
            Table = table;
        }
    }
}
