// Stands in for the game's render scene while a world is loaded (VRage.Render11): the actors, model instances,
// renderables, instanced blocks, a character, a voxel cell, lamps and decals the game would send the renderer,
// built when the world is shown and changed each frame (a turning turret with its spot lamp, the character's
// bones, blocks added and removed, debris drifting, new decals), cleared when the world goes.
using System;
using System.Collections.Generic;
using VRage.Render.Scene;
using VRage.Render11.Common;
using VRage.Render11.GeometryStage2.Instancing;
using VRage.Render11.GeometryStage2.Model;
using VRage.Render11.Resources;
using VRage.Render11.Scene;
using VRage.Render11.Scene.Components;
using VRageMath;
using VRageMath.PackedVector;
using VRageRender.Messages;
using static VRageRender.MyScreenDecals;

namespace VRageRender
{
    internal static class MyRenderScene
    {
        const float BlockSize = 2.5f;
        const string BulletHole = "BulletHole", Scorch = "Scorch";

        static bool s_built;
        static int s_frame;
        static uint s_nextId = 1;
        static MyActor s_turret, s_grid;
        static MyRenderableProxy s_character;
        static Instanced s_cubes, s_debris;
        static readonly List<MyCubeInstanceData> s_blocks = new List<MyCubeInstanceData>();

        // An instancing and the proxy drawing it, whose instance count follows the records.
        struct Instanced
        {
            public InstancingId Id;
            public MyRenderableProxy Proxy;
        }

        /// <summary>Builds the scene when the world is shown, changes it each frame, clears it when the world goes.</summary>
        internal static void Update(bool visible)
        {
            if (!visible)
            {
                if (s_built)
                    Clear();
                return;
            }
            if (!s_built)
                Build();
            Animate(++s_frame);
        }

        static ISrvTexture Texture(string name) => MyFileTextureManager.GetTexture("Textures/" + name + ".dds");

        static MyActor Actor(Vector3D position)
        {
            return new MyActor { ID = s_nextId++, WorldMatrix = MatrixD.CreateTranslation(position) };
        }

        /// <summary>A box of the given half size: four vertices per face with the face's normal, faces +X, -X, +Y, -Y, +Z, -Z.</summary>
        static void Box(Vector3 half, List<Vector3> positions, List<Vector3> normals, List<ushort> indices)
        {
            foreach (var normal in new[] { Vector3.Right, Vector3.Left, Vector3.Up, Vector3.Down, Vector3.Backward, Vector3.Forward })
            {
                Vector3 u = Math.Abs(normal.Y) > 0.5f ? Vector3.Right : Vector3.Up, v = Vector3.Cross(normal, u);
                int first = positions.Count;
                for (int corner = 0; corner < 4; corner++)
                {
                    var p = normal + u * ((corner & 1) == 0 ? -1f : 1f) + v * ((corner & 2) == 0 ? -1f : 1f);
                    positions.Add(new Vector3(p.X * half.X, p.Y * half.Y, p.Z * half.Z));
                    normals.Add(normal);
                }
                foreach (int corner in new[] { 0, 1, 2, 2, 1, 3 })
                    indices.Add((ushort)(first + corner));
            }
        }

        /// <summary>A box's buffers: float3 positions (or, for a voxel mesh, ushort4 positions packed over the box), float3 normals (with the bone of each vertex by height when skinned).</summary>
        static MyMeshBuffers BoxBuffers(Vector3 half, bool packed = false, bool bones = false)
        {
            var positions = new List<Vector3>();
            var normals = new List<Vector3>();
            var indices = new List<ushort>();
            Box(half, positions, normals, indices);
            var buffers = new MyMeshBuffers { IB = new MyIndexBuffer(indices.ToArray()) };
            if (packed)
            {
                var corners = new List<ulong>();
                foreach (var p in positions)
                    corners.Add((p.X > 0 ? 0xFFFFul : 0) | (p.Y > 0 ? 0xFFFFul : 0) << 16 | (p.Z > 0 ? 0xFFFFul : 0) << 32);
                buffers.VB0 = new MyBuffer(MyBuffer.Bytes(corners, 8), 8);
            }
            else
                buffers.VB0 = new MyBuffer(MyBuffer.Bytes(positions, 12), 12);
            if (!bones)
            {
                buffers.VB1 = new MyBuffer(MyBuffer.Bytes(normals, 12), 12);
                return buffers;
            }
            var skinned = new List<Vector4>();
            for (int i = 0; i < normals.Count; i++)
                skinned.Add(new Vector4(normals[i], (int)((positions[i].Y / half.Y + 1f) * 1.999f)));
            buffers.VB1 = new MyBuffer(MyBuffer.Bytes(skinned, 16), 16);
            return buffers;
        }

        static MyRenderableProxy Proxy(LodMeshId mesh, int startIndex, int indexCount, MyTechnique technique, MyMaterialProxyId material)
        {
            return new MyRenderableProxy
            {
                Mesh = mesh, Technique = technique, InstanceCount = 1,
                DrawSubmesh = new MyDrawSubmesh { StartIndex = startIndex, IndexCount = indexCount, MaterialId = material },
            };
        }

        static void Renderable(MyActor actor, Vector3 keyColor, params MyRenderableProxy[] proxies)
        {
            var renderable = MyComponentFactory.Add(actor, new MyRenderableComponent
            {
                m_lods = new[] { new MyRenderLod { RenderableProxies = proxies } }, m_keyColor = keyColor,
            });
            renderable.CullProxy.Parent = actor;
        }

        static MyInstance Instance(MyModel model, MyActor actor)
        {
            var instance = new MyInstance { Owner = actor, Model = model, ModelInstance = new MyModelInstance() };
            // One cache slot per part with instance materials; white and not emissive unless changed.
            instance.m_instanceMaterials.m_instanceMaterialsCache = new MyInstanceMaterial[model.m_lods[0].GetInstanceMaterialOffsets().Count];
            for (int i = 0; i < instance.m_instanceMaterials.m_instanceMaterialsCache.Length; i++)
                instance.m_instanceMaterials.m_instanceMaterialsCache[i].PackedColorMultEmissivity = new HalfVector4(Vector4.One);
            MyManagers.Instances.m_instances.m_active.Add(instance);
            return instance;
        }

        static void Lamp(MyActor actor, bool point, bool spot, string reflector, Vector3 color)
        {
            var light = new MyLightLayout { Range = 12f, Color = color, Intensity = 4f, Falloff = 1.5f, GlossFactor = 1f, DiffuseFactor = 1f };
            MyComponentFactory.Add(actor, new MyLightComponent
            {
                m_data = new UpdateRenderLightData
                {
                    PointLightOn = point, SpotLightOn = spot, PointOffset = 0.5f, PointLight = light, ReflectorTexture = reflector,
                    SpotLight = new MySpotLightLayout { Light = light, ApertureCos = 0.8f },
                },
            });
        }

        static void Build()
        {
            s_built = true;
            s_frame = 0;
            var armor = new[] { Texture("Models/Armor_cm"), Texture("Models/Armor_ng"), Texture("Models/Armor_add"), null };
            var grating = new[] { armor[0], armor[1], armor[2], Texture("Models/Grating_alphamask") };
            var skin = new[] { Texture("Models/Skin_cm"), armor[1], armor[2], null };

            // A container model of two LODs (armour with instance colours, a masked grating, a glass window, a decal
            // with a generated map), placed five times: one turns, one is forced to LOD 0, one carries a skin with its
            // own textures, one is a dummy.
            var container = new MyModel("Container");
            for (int lod = 0; lod < 2; lod++)
            {
                var buffers = BoxBuffers(new Vector3(1.25f - lod * 0.05f, 1.25f, 1.25f));
                var part = new MyLod { VB0 = buffers.VB0, VB1 = buffers.VB1, IB = buffers.IB };
                part.AddPart(0, lod == 0 ? 12 : 24, MyTechnique.Mesh, armor, true);
                part.AddPart(lod == 0 ? 12 : 24, lod == 0 ? 12 : 6, MyTechnique.AlphaMasked, grating, false);
                part.AddPart(30, 6, lod == 0 ? MyTechnique.Glass : MyTechnique.Decal, armor, false);
                if (lod == 0)
                    part.AddPart(24, 6, MyTechnique.Decal, new[] { armor[0], armor[1], MyGeneratedTextureManager.ZeroTex }, false);
                container.m_lods.Add(part);
            }
            var first = Actor(new Vector3D(-4, 0, -15));
            Instance(container, first);
            s_turret = Actor(new Vector3D(4, 0, -15));
            var turret = Instance(container, s_turret);
            turret.KeyColor = new HalfVector4(0.6f, 0.2f, 0.1f, 1f);
            turret.MetalnessColorable = true;
            turret.m_instanceMaterials.m_instanceMaterialsCache[0].PackedColorMultEmissivity = new HalfVector4(1f, 0.4f, 0.4f, 0.5f);
            var far = Instance(container, Actor(new Vector3D(0, 2, -70)));
            far.LodStrategy.m_explicitState = 0;
            var skinned = Instance(container, Actor(new Vector3D(0, 0, -20)));
            skinned.ModelInstance.Changes.Add("Armor");
            skinned.ModelInstance.LodInstances = new MyLodInstance[2];
            for (int lod = 0; lod < 2; lod++)
            {
                var parts = new MyLodInstancePart[container.m_lods[lod].m_preprocessedParts.GBufferParts.Count];
                for (int i = 0; i < parts.Length; i++)
                    parts[i] = new MyLodInstancePart { Srvs = skin, SrvAlphamask = i == 1 ? grating[3] : null };
                skinned.ModelInstance.LodInstances[lod] = new MyLodInstance { GBufferParts = parts };
            }
            Instance(container, Actor(new Vector3D(0, -3, -15))).IsDummyModel = true;

            // Cargo containers of the older pipeline on one mesh: a coloured part, a masked metalness-colourable
            // one, glass and a part seen only in shadows; the second container has another material.
            var cargo = MyMeshes.CreateLodMesh(BoxBuffers(new Vector3(1f, 1f, 2f)), MyVertexLayouts.GetLayout(false));
            var armorMaterial = MyMaterials1.CreateProxy(armor);
            var grateMaterial = MyMaterials1.CreateProxy(grating);
            for (int i = 0; i < 2; i++)
            {
                var parts = new[]
                {
                    Proxy(cargo, 0, 12, MyTechnique.Mesh, i == 0 ? armorMaterial : MyMaterials1.CreateProxy(skin)),
                    Proxy(cargo, 12, 12, MyTechnique.AlphaMasked, grateMaterial),
                    Proxy(cargo, 24, 6, MyTechnique.Glass, armorMaterial),
                    Proxy(cargo, 30, 6, MyTechnique.Mesh, armorMaterial),
                };
                parts[0].CommonObjectData = new MyObjectDataCommon { ColorMul = new Vector3(1f, 0.6f + i * 0.2f, 0.5f), Emissive = 0.2f * i };
                parts[1].Flags = MyRenderableProxyFlags.MetalnessColorable;
                parts[1].GbufferRasterizerState = MyRasterizerStateManager.NocullRasterizerState;
                parts[3].Flags = MyRenderableProxyFlags.SkipInMainView;
                Renderable(Actor(new Vector3D(-8 + 16 * i, 0, -20)), new Vector3(0.1f * i, 0.5f, 0.5f), parts);
            }

            // A cube grid's blocks and a cloud of debris, each drawn instanced from its records.
            var block = MyMeshes.CreateLodMesh(BoxBuffers(new Vector3(BlockSize / 2, BlockSize / 2, BlockSize / 2)), MyVertexLayouts.GetLayout(false));
            s_grid = Actor(new Vector3D(-5, -5, -25));
            s_cubes = new Instanced { Id = MyInstancing.Create(64), Proxy = Proxy(block, 0, 36, MyTechnique.Mesh, armorMaterial) };
            s_cubes.Proxy.Instancing = s_cubes.Id;
            Renderable(s_grid, Vector3.Zero, s_cubes.Proxy);
            s_blocks.Clear();
            for (int i = 0; i < 4; i++)
                s_blocks.Add(new MyCubeInstanceData { LocalMatrix = Matrix.CreateTranslation(i * BlockSize, 0, 0) });
            UpdateBlocks();
            s_debris = new Instanced { Id = MyInstancing.Create(32), Proxy = Proxy(block, 0, 36, MyTechnique.Mesh, armorMaterial) };
            s_debris.Proxy.Instancing = s_debris.Id;
            Renderable(Actor(new Vector3D(0, 6, -30)), Vector3.Zero, s_debris.Proxy);
            var debris = MyInstancing.Instancings.Data[s_debris.Id.Index].GenericData;
            debris.Clear();
            for (int i = 0; i < 6; i++)
                debris.Add(new MyGenericInstanceData { Position = new Vector3(i * 1.5f - 4f, i % 2, 0), Scale = 0.2f, Color = Vector4.One });
            UpdateDebris();

            // A character: a body and a helmet, skinned by four bones, the helmet by the last two only.
            var body = MyMeshes.CreateLodMesh(BoxBuffers(new Vector3(0.4f, 0.9f, 0.25f), bones: true), MyVertexLayouts.GetLayout(true));
            var bones = new[] { Matrix.Identity, Matrix.Identity, Matrix.Identity, Matrix.Identity };
            var skinMaterial = MyMaterials1.CreateProxy(skin);
            var character = new[] { Proxy(body, 0, 30, MyTechnique.Mesh, skinMaterial), Proxy(body, 30, 6, MyTechnique.Mesh, armorMaterial) };
            character[0].DrawSubmesh.BonesMapping = new[] { 0, 1, 2, 3 };
            character[1].DrawSubmesh.BonesMapping = new[] { 2, 3 };
            foreach (var part in character)
                part.SkinningMatrices = bones;
            s_character = character[0];
            Renderable(Actor(new Vector3D(3, -1, -10)), new Vector3(0.5f, 0.2f, 0.7f), character);

            // A voxel cell of 32 m: its positions are packed over the cell, unpacked by the proxy's offset and scale.
            var cell = MyComponentFactory.Add(Actor(new Vector3D(-16, -30, -50)), new MyVoxelCellComponent());
            cell.m_voxelMesh.m_mesh = MyMeshes.CreateMesh(MyMeshes.CreateLodMesh(BoxBuffers(Vector3.One, packed: true), MyVertexLayouts.GetLayout(false)));
            cell.m_voxelMesh.Ready = true;
            cell.m_proxy = new MyRenderableProxy { VoxelCommonObjectData = new MyObjectDataVoxelCommon { VoxelOffset = Vector3.Zero, VoxelScale = new Vector3(32f / 65535f, 32f / 65535f, 32f / 65535f) } };
            MyVoxelMaterials.Set(Voxel("Stone", "Stone_cm", "Stone_ng", 1f), Voxel("Ice", "Ice_cm", "Ice_ng", 0.7f));

            // Lamps: a point lamp, the turret's spot lamp with a reflector texture, and a grid lamp with both whose
            // reflector texture is missing.
            Lamp(first, true, false, null, new Vector3(1f, 0.9f, 0.7f));
            Lamp(s_turret, false, true, "Textures/Lights/reflector.dds", new Vector3(0.8f, 0.9f, 1f));
            Lamp(s_grid, true, true, "Textures/Lights/reflector_wide.dds", new Vector3(1f, 0.5f, 0.2f));

            // Decals: bullet holes (colour, normals, mask) on the grid's blocks, and a scorch (colour, mask).
            AddMaterial(BulletHole, new MyDecalTextures
            {
                DecalType = MyDecalType.ColorMetal | MyDecalType.NormalGloss, ColorMetalTexture = Texture("Decals/BulletHole_cm"),
                NormalmapTexture = Texture("Decals/BulletHole_ng"), AlphamaskTexture = Texture("Decals/BulletHole_alphamask"),
            });
            AddMaterial(Scorch, new MyDecalTextures
            {
                DecalType = MyDecalType.ColorMetal, ColorMetalTexture = Texture("Decals/Scorch_cm"), AlphamaskTexture = Texture("Decals/BulletHole_alphamask"),
            });
            AddDecal(Scorch, MatrixD.CreateTranslation(s_grid.WorldMatrix.Translation + new Vector3D(0, BlockSize / 2, 0)), 100f, s_grid.ID);
            AddDecal(BulletHole, BlockFace(0), 100f, s_grid.ID, BlockId(0));
        }

        static MyVoxelMaterialDetails Voxel(string name, string color, string normal, float scale)
        {
            string[] Maps(string file) => new[] { "Textures/Voxels/" + file + ".dds", "Textures/Voxels/" + file + ".dds", "Textures/Voxels/" + file + ".dds" };
            return new MyVoxelMaterialDetails
            {
                ColorMetalXZnY_Filepaths = Maps(color), ColorMetalY_Filepaths = Maps(color), NormalGlossXZnY_Filepaths = Maps(normal),
                NormalGlossY_Filepaths = Maps(normal), ExtXZnY_Filepaths = Maps("Stone_add"), ExtY_Filepaths = Maps("Stone_add"),
                InitialDistance = 10f, InitialScale = 2f * scale, DistanceMultiplier = 4f, ScaleMultiplier = 3f, TilingScale = 32f * scale,
                Far3Color = new Vector3(0.3f, 0.3f, 0.3f) * (2f - scale),
            };
        }

        static uint BlockId(int block) => 1000 + (uint)block;

        // The +Z face of a block of the grid.
        static MatrixD BlockFace(int block) => MatrixD.CreateTranslation(new Vector3D(block * BlockSize, 0, BlockSize / 2)) * s_grid.WorldMatrix;

        static void UpdateBlocks()
        {
            MyInstancing.UpdateCube(s_cubes.Id, s_blocks, "Grid", 8);
            s_cubes.Proxy.InstanceCount = s_blocks.Count;
        }

        static void UpdateDebris()
        {
            MyInstancing.RebuildGeneric(s_debris.Id);
            s_debris.Proxy.InstanceCount = MyInstancing.Instancings.Data[s_debris.Id.Index].VisibleCapacity;
        }

        /// <summary>The frame's changes: the turret turns with its lamp, the character moves its bones, every 2 s a bullet hits the grid, every 3 s a block is added or the last one removed (its decals close), every 5 s the debris drifts.</summary>
        static void Animate(int frame)
        {
            double time = frame / 60.0;
            s_turret.WorldMatrix = MatrixD.CreateRotationY(time) * MatrixD.CreateTranslation(s_turret.WorldMatrix.Translation);
            var bones = s_character.SkinningMatrices;
            for (int i = 1; i < bones.Length; i++)
                bones[i] = Matrix.CreateFromYawPitchRoll(0f, (float)Math.Sin(time * 2 + i) * 0.3f, 0f);

            var camera = MyRender11.Environment.Matrices.CameraPosition;
            foreach (var instance in MyManagers.Instances.m_instances.m_active)
                instance.LodStrategy.Update((instance.Owner.WorldMatrix.Translation - camera).Length(), instance.Model.m_lods.Count);

            if (frame % 120 == 0)
                AddDecal(BulletHole, BlockFace(frame / 120 % s_blocks.Count), 100f, s_grid.ID, BlockId(frame / 120 % s_blocks.Count));
            if (frame % 180 == 0)
            {
                if (s_blocks.Count < 5)
                    s_blocks.Add(new MyCubeInstanceData { LocalMatrix = Matrix.CreateTranslation(s_blocks.Count * BlockSize, 0, 0) });
                else
                {
                    s_blocks.RemoveAt(s_blocks.Count - 1);
                    CloseParent(BlockId(s_blocks.Count));
                }
                UpdateBlocks();
            }
            if (frame % 300 == 0)
            {
                var debris = MyInstancing.Instancings.Data[s_debris.Id.Index].GenericData;
                for (int i = 0; i < debris.Count; i++)
                    debris[i] = new MyGenericInstanceData { Position = debris[i].Position + new Vector3(0, 0, -0.5f), Scale = debris[i].Scale, Color = debris[i].Color };
                UpdateDebris();
            }
            MyScreenDecals.Update();
        }

        static void Clear()
        {
            s_built = false;
            MyComponentFactory.Clear();
            MyManagers.Instances.m_instances.m_active.Clear();
            MyScreenDecals.Clear();
        }
    }
}
