using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using VRage.Render.Scene;
using VRage.Render11.Common;
using VRage.Render11.GeometryStage2.Instancing;
using VRage.Render11.GeometryStage2.Model;
using VRage.Render11.Resources;
using VRage.Render11.Scene;
using VRage.Render11.Scene.Components;
using VRageMath;
using VRageMath.PackedVector;
using VRageRender;
using VRageRender.Messages;
using VRage.Utils;
using Xunit;

namespace SpaceEngineers.RTHWAccel.Tests
{
    // The native layer's API table, bound once for the whole process as Plugin.Start binds it. Every test class
    // that reaches the native layer calls Bind before its first NativeApi call.
    internal static class NativeTable
    {
        private static readonly string s_folder = Path.Combine(Path.GetTempPath(), "RTHWAccel-native-" + Guid.NewGuid().ToString("N"));

        static NativeTable()
        {
            // The settings file need not exist; its folder takes the native layer's log.
            Directory.CreateDirectory(s_folder);
            string error = NativeApi.Bind(NativeLayer.Loader.CreateTable(Path.Combine(s_folder, "SpaceEngineers.RTHWAccel.ini")));
            if (error != null)
                throw new InvalidOperationException(error);
            // xunit runs the tests in an AppDomain of their own, which unloads before the process exits.
            EventHandler clean = delegate { if (Directory.Exists(s_folder)) Directory.Delete(s_folder, true); };
            AppDomain.CurrentDomain.DomainUnload += clean;
            AppDomain.CurrentDomain.ProcessExit += clean;
        }

        // The first call runs the static constructor, later calls do nothing.
        public static void Bind()
        {
        }
    }

    // The scene and decal mirrors' walk as the render thread runs it (Resolve, then one Snapshot a frame) over small
    // scenes built with the renderer stand-in's classes; what the walk hands over is read back from the recorder.
    public sealed class SceneMirrorTests
    {
        private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Static;
        private static readonly ISrvTexture[] s_armor = Textures("Armor"), s_skin = Textures("Skin");
        private static readonly Action s_snapshot;
        private static uint s_nextId = 1;

        static SceneMirrorTests()
        {
            NativeTable.Bind();
            SceneMirror.Resolve(typeof(MyRender11).Assembly);
            s_snapshot = (Action)Delegate.CreateDelegate(typeof(Action), typeof(SceneMirror).GetMethod("Snapshot", Private));
        }

        // Each test starts from an empty scene.
        public SceneMirrorTests()
        {
            MyComponentFactory.Clear();
            MyManagers.Instances.m_instances.m_active.Clear();
        }

        private static ISrvTexture[] Textures(string name) => new[] { MyFileTextureManager.GetTexture("Textures/Models/" + name + "_cm.dds"), null, null, null };

        private static T Plugin<T>(string field) => (T)typeof(SceneMirror).GetField(field, Private).GetValue(null);
        private static T Recorded<T>(string field) => (T)typeof(NativeLayer.Recorder).GetField(field, Private).GetValue(null);
        private static IDictionary Meshes => Recorded<IDictionary>("s_meshes");
        private static uint Field(object mesh, string name) => (uint)mesh.GetType().GetField(name).GetValue(mesh);
        private static float[] Overrides => Recorded<float[]>("s_overrides");
        private static int FrameNumber => Plugin<int>("s_frame");
        private static uint Parts(MyActor actor) => Field(Meshes[Submitted(actor).Mesh], "PartCount");
        private static NativeLayer.RtInstance Submitted(MyActor actor) => Recorded<NativeLayer.RtInstance[]>("s_instances").Single(i => i.Id == actor.ID);

        private static MyMeshBuffers Buffers(int indices) => new MyMeshBuffers { VB0 = new MyBuffer(new byte[288], 12), IB = new MyIndexBuffer(new ushort[indices]) };

        // An instance of a model of one LOD with these parts, one after the other; a coloured part reads the next
        // slot of the instance's material cache, which holds the authored white.
        private static MyInstance Instance(params (MyTechnique Technique, int Indices, bool Coloured)[] parts)
        {
            var buffers = Buffers(parts.Sum(part => part.Indices));
            var lod = new MyLod { VB0 = buffers.VB0, IB = buffers.IB };
            int start = 0;
            foreach (var part in parts)
            {
                lod.AddPart(start, part.Indices, part.Technique, s_armor, part.Coloured);
                start += part.Indices;
            }
            var model = new MyModel("Test");
            model.m_lods.Add(lod);
            var instance = new MyInstance { Owner = new MyActor { ID = s_nextId++ }, Model = model, ModelInstance = new MyModelInstance() };
            var cache = instance.m_instanceMaterials.m_instanceMaterialsCache = new MyInstanceMaterial[lod.GetInstanceMaterialOffsets().Count];
            for (int i = 0; i < cache.Length; i++)
                cache[i].PackedColorMultEmissivity = new HalfVector4(Vector4.One);
            MyManagers.Instances.m_instances.m_active.Add(instance);
            return instance;
        }

        private static MyRenderableProxy Proxy(LodMeshId mesh, int start, int indices, MyTechnique technique, MyMaterialProxyId material) =>
            new MyRenderableProxy { Mesh = mesh, Technique = technique, DrawSubmesh = new MyDrawSubmesh { StartIndex = start, IndexCount = indices, MaterialId = material } };

        private static MyActor Renderable(params MyRenderableProxy[] proxies)
        {
            var actor = new MyActor { ID = s_nextId++ };
            MyComponentFactory.Add(actor, new MyRenderableComponent { m_lods = new[] { new MyRenderLod { RenderableProxies = proxies } } })
                .CullProxy.Parent = actor;
            return actor;
        }

        private static LodMeshId LodMesh(int indices) => MyMeshes.CreateLodMesh(Buffers(indices), MyVertexLayouts.GetLayout(false));

        // A model instance and a renderable with the same parts: solid, masked, glass, holo, 18 and 21, six indices
        // each, and a solid one without indices.
        private static (MyActor Model, MyActor Renderable) FilteredScene()
        {
            var techniques = new[] { MyTechnique.Mesh, MyTechnique.AlphaMasked, MyTechnique.Glass, (MyTechnique)9, (MyTechnique)18, (MyTechnique)21, MyTechnique.Mesh };
            var instance = Instance(techniques.Select((technique, i) => (technique, i < 6 ? 6 : 0, false)).ToArray());
            var mesh = LodMesh(36);
            var material = MyMaterials1.CreateProxy(s_armor);
            return (instance.Owner, Renderable(techniques.Select((technique, i) => Proxy(mesh, i * 6, i < 6 ? 6 : 0, technique, material)).ToArray()));
        }

        [Fact]
        public void TransparentAndEmptyPartsAreLeftOutAndMaskedPartsFlagged()
        {
            var scene = FilteredScene();
            s_snapshot();

            Assert.Equal(2u, Parts(scene.Model));
            Assert.Equal(2u, Parts(scene.Renderable));
            // The renderable's mesh was registered last: a solid part, then the masked one with part flag 1.
            var parts = Plugin<RtMeshPart[]>("s_parts");
            Assert.Equal(new[] { 0u, 1u }, new[] { parts[0].Flags & 1, parts[1].Flags & 1 });
            // Its values follow the registered parts: two of them (the model instance has no coloured part).
            Assert.Equal(8, Overrides.Length);

            var mirrorTransparent = typeof(SceneMirror).GetField("s_mirrorTransparent", Private);
            mirrorTransparent.SetValue(null, true);
            try
            {
                scene = FilteredScene();
                s_snapshot();

                Assert.Equal(6u, Parts(scene.Model));
                Assert.Equal(6u, Parts(scene.Renderable));
            }
            finally
            {
                mirrorTransparent.SetValue(null, false);
            }
        }

        [Fact]
        public void OnlyAnInstanceWithItsOwnPartColoursSubmitsOverrides()
        {
            var parts = new[] { (MyTechnique.Mesh, 6, true), (MyTechnique.Mesh, 6, true), (MyTechnique.AlphaMasked, 6, false) };
            var authored = Instance(parts);
            var painted = Instance(parts);
            painted.m_instanceMaterials.m_instanceMaterialsCache[1].PackedColorMultEmissivity = new HalfVector4(0.5f, 0.25f, 1f, 0.75f);
            s_snapshot();

            Assert.Equal(0u, Submitted(authored.Owner).Overrides);
            // One value per registered part from the first float4 on: the authored instance appended nothing, and
            // the part without a slot keeps white.
            Assert.Equal(1u, Submitted(painted.Owner).Overrides);
            Assert.Equal(new[] { 1f, 1f, 1f, 1f, 0.5f, 0.25f, 1f, 0.75f, 1f, 1f, 1f, 1f }, Overrides);
        }

        [Fact]
        public void APartHiddenInTheMainViewCarriesEmissivityMinusOne()
        {
            var mesh = LodMesh(12);
            var material = MyMaterials1.CreateProxy(s_armor);
            var shown = Proxy(mesh, 0, 6, MyTechnique.Mesh, material);
            shown.CommonObjectData = new MyObjectDataCommon { ColorMul = new Vector3(1f, 0.5f, 0.25f), Emissive = 0.5f };
            var hidden = Proxy(mesh, 6, 6, MyTechnique.Mesh, material);
            hidden.Flags = MyRenderableProxyFlags.SkipInMainView;
            var actor = Renderable(shown, hidden);
            s_snapshot();

            var instance = Submitted(actor);
            // Instance flag 2: parts shown and hidden in the main view.
            Assert.Equal(2u, instance.Flags);
            Assert.Equal(1u, instance.Overrides);
            Assert.Equal(new[] { 1f, 0.5f, 0.25f, 0.5f, 1f, 1f, 1f, -1f }, Overrides);
        }

        [Fact]
        public void RenderablesWithTheSameOtherTexturesShareOneVariant()
        {
            var mesh = LodMesh(12);
            var armor = MyMaterials1.CreateProxy(s_armor);
            Func<MyMaterialProxyId, MyActor> cargo = first => Renderable(Proxy(mesh, 0, 6, MyTechnique.Mesh, first), Proxy(mesh, 6, 6, MyTechnique.Mesh, armor));
            // The first walked registers the mesh with its materials; the other two use the skin's textures, each
            // through a material proxy of its own.
            var authored = cargo(armor);
            var skinned = new[] { cargo(MyMaterials1.CreateProxy(s_skin)), cargo(MyMaterials1.CreateProxy(s_skin)) };
            s_snapshot();

            uint baseMesh = Submitted(authored).Mesh, variant = Submitted(skinned[0]).Mesh;
            Assert.Equal(0u, Field(Meshes[baseMesh], "Base"));
            Assert.Equal(baseMesh, Field(Meshes[variant], "Base"));
            Assert.Equal(variant, Submitted(skinned[1]).Mesh);
            Assert.Single(Meshes.Values.Cast<object>(), recorded => Field(recorded, "Base") == baseMesh);
        }

        [Fact]
        public void AnEntryUnseenFor600FramesIsReleasedAtThe600thFrame()
        {
            while (FrameNumber % 600 != 0)
                s_snapshot();
            var kept = Instance((MyTechnique.Mesh, 6, false));
            var dropped = Instance((MyTechnique.Mesh, 6, false));
            s_snapshot();
            uint keptMesh = Submitted(kept.Owner).Mesh, droppedMesh = Submitted(dropped.Owner).Mesh;
            MyManagers.Instances.m_instances.m_active.Remove(dropped);

            // Unseen for 599 frames at the next 600th frame: kept; past 600 frames it lasts until the 600th after.
            do
                s_snapshot();
            while (FrameNumber % 600 != 0);
            Assert.True(Meshes.Contains(droppedMesh));
            while (FrameNumber % 600 != 599)
                s_snapshot();
            Assert.True(Meshes.Contains(droppedMesh));
            s_snapshot();

            Assert.False(Meshes.Contains(droppedMesh));
            Assert.True(Meshes.Contains(keptMesh));
        }
        [Fact]
        public void ClosedFadedAndDistantDecalsAreLeftOutAndAFadingOneKeepsItsFade()
        {
            const uint now = 100000;
            typeof(DecalMirror).GetField("s_now", Private).SetValue(null, (Func<uint>)(() => now));
            MyScreenDecals.AddMaterial("TestDecal", new MyScreenDecals.MyDecalTextures { ColorMetalTexture = s_armor[0] });
            Func<double, MyDecalFlags, uint, MyScreenDecals.MyScreenDecal> decal = (x, flags, fadeTimestamp) => new MyScreenDecals.MyScreenDecal
            {
                TopoData = new MyDecalTopoData { WorldMatrix = new MatrixD { M11 = 1, M22 = 1, M33 = 1, M44 = 1, Translation = new Vector3D(x, 0, 0) } },
                Flags = MyDecalFlags.World | flags, FadeTimestamp = fadeTimestamp, RenderSqDistance = 100f, ParentIDs = new uint[0],
            };
            var toDraw = ((Dictionary<MyScreenDecals.MyMaterialIdentity, List<MyScreenDecals.MyScreenDecal>>[])typeof(MyScreenDecals)
                .GetField("m_materialsToDraw", Private).GetValue(null))[0];
            toDraw.Clear();
            // Whole, half way through its fade, faded out, closed, and beyond its render distance of 10 m.
            toDraw[new MyScreenDecals.MyMaterialIdentity { Material = MyStringId.GetOrCompute("TestDecal") }] = new List<MyScreenDecals.MyScreenDecal>
            {
                decal(1, 0, uint.MaxValue), decal(2, 0, now - 3000), decal(3, 0, now - 6000), decal(4, MyDecalFlags.Closed, uint.MaxValue),
                decal(11, 0, uint.MaxValue),
            };
            MyRender11.Environment.Matrices.CameraPosition = Vector3D.Zero;

            DecalMirror.Snapshot();

            Assert.Equal(new[] { 1f, 0.5f }, Recorded<NativeLayer.RtDecal[]>("s_decals").Select(added => added.Fade));
        }

        [Fact]
        public void LampsOfHiddenOrDestroyedOwnersAndLampsWithBothLightsOffAreLeftOut()
        {
            Func<bool, MyActor> lamp = on =>
            {
                var actor = new MyActor { ID = s_nextId++ };
                MyComponentFactory.Add(actor, new MyLightComponent { m_data = new UpdateRenderLightData { PointLightOn = on, SpotLightOn = on } });
                return actor;
            };
            var lit = lamp(true);
            lamp(true).IsVisible = false;
            lamp(true).IsDestroyed = true;
            lamp(false);

            LampMirror.Snapshot(MyComponentFactory.m_pools);

            // The lit lamp's point light (kind 0) and spot light (kind 1), and no other.
            Assert.Equal(new[] { (0u, lit.ID), (1u, lit.ID) }, Recorded<NativeLayer.RtLight[]>("s_lights").Select(light => (light.Flags, light.Id)));
        }
    }
}
