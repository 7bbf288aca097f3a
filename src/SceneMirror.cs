/*
 * Mirrors the game's Direct3D 11 scene into a native scene through NativeApi. Install compiles
 * getters into the game's non-public renderer types with expression trees, then hooks the scene
 * draw and two instancing updates. Snapshot walks model instances, renderable components and voxel
 * cells each frame. It registers each distinct mesh, material and material variant once, and fills
 * per-frame arrays of instances, buckets, overrides and skins that it submits in one call each.
 * Registrations are cached by game object or index, registered anew when their vertex buffer
 * changes, and released after EvictAfterFrames frames unseen.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using VRage.Generics;
using VRage.Render.Scene.Components;
using VRageMath;
using VRageMath.PackedVector;

namespace SpaceEngineers.RTHWAccel
{
    internal static partial class SceneMirror
    {
        /// <summary>
        /// Instance visibility bits: MaskPrimary | MaskShadow puts an instance in both views, while
        /// MaskShadow alone keeps it to shadows only (see Renderable).
        /// </summary>
        private const uint MaskPrimary = 1;
        private const uint MaskShadow = 2;
        // Proxy flag: hidden in the main view, kept in shadows.
        private const int SkipInMainView = 4;
        /// <summary>
        /// Set in RtInstance.Flags when a renderable has some parts shown and some hidden in the
        /// main view.
        /// </summary>
        private const uint InstanceHiddenParts = 2;
        /// <summary>
        /// Tested against a proxy's Flags in PartMaterialFlags, where it becomes material flag 2.
        /// </summary>
        private const int MetalnessColorableFlag = 2048; // MyRenderableProxyFlags.MetalnessColorable

        // How long an entry survives without its object being seen.
        private const int EvictAfterFrames = 600;

        // One report every this many frames.
        private const int ReportFrames = 600;

        // MyTechnique values (VRage.Render11.Resources), by name.
        private const int TechniqueAlphaMasked = 3;
        /// <summary>
        /// Together with TechniqueAlphaMasked and TechniqueDecalCutout, these are the techniques
        /// Masked treats as alpha-tested.
        /// </summary>
        private const int TechniqueAlphaMaskedSingleSided = 4;
        /// <summary>
        /// The three decal techniques each add their own bits to a part's flags through DecalFlags.
        /// </summary>
        private const int TechniqueDecal = 6;
        private const int TechniqueDecalNoPremult = 7;
        private const int TechniqueDecalCutout = 8;
        private const int TechniqueHolo = 9;
        /// <summary>
        /// Glass, Holo and the inclusive range from TechniqueAtmosphere to TechniqueShieldLit are
        /// the techniques Unmirrored leaves out, unless transparent mirroring was asked for at
        /// Install.
        /// </summary>
        private const int TechniqueGlass = 15;
        private const int TechniqueAtmosphere = 18;
        private const int TechniqueShieldLit = 21;

        /// <summary>
        /// Every member declared on the type itself, of any visibility, instance or static. Used
        /// where a method is picked by name with Single.
        /// </summary>
        private const BindingFlags DeclaredMembers = BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Static
            | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>
        /// The game's UpdateCube and RebuildGeneric as they were before the detours, kept by Rearm;
        /// the detours call them.
        /// </summary>
        private static unsafe delegate*<int, object, object, int, void> s_updateCube;
        private static unsafe delegate*<int, void> s_rebuildGeneric;

        /// <summary>
        /// Set last in Install, only after the hooks have been applied.
        /// </summary>
        private static volatile bool s_enabled;

        private static int s_errors;
        private static PartReader s_readPart;

        /// <summary>
        /// The getters below are filled once by Resolve. Each is a compiled expression tree into
        /// game members, so the per-frame walk reads them without reflection.
        /// </summary>
        private static Func<object> s_instances;
        private static InstanceReader s_readInstance;
        private static Func<object, bool> s_modelValid;
        private static Func<object, IList> s_modelLods;
        private static Func<object, object> s_lodVb0;
        private static Func<object, object> s_lodVb1;
        private static Func<object, object> s_lodIb;
        private static Func<object, IList> s_lodGbufferParts;
        private static Func<object, int> s_partIndexStart;
        private static Func<object, int> s_partIndexCount;
        private static Func<object, int> s_partTechnique;
        private static Func<object, bool> s_partDoubleSided;
        private static Func<object, object[]> s_partTextures;
        private static Func<object, IList> s_lodMaterialOffsets;
        private static Func<object, int, Vector4> s_instanceMaterial;
        private static Func<object, object> s_skinnedModelInstance;
        private static Func<object, object[]> s_modelInstanceLods;
        private static Func<object, int, object[]> s_lodInstanceSrvs;
        private static Func<object, int, object> s_lodInstanceAlphamask;

        private static Func<int, object[]> s_proxyTextures;
        private static Type s_fileTextureType;
        private static Func<object, string> s_texturePath;
        private static Type s_generatedTextureType;
        private static Func<object, SharpDX.Direct3D11.Resource> s_textureResource;
        private static Func<object, SharpDX.Direct3D11.Buffer> s_bufferNative;
        private static Func<object, int> s_bufferElements;
        private static Func<object, int> s_bufferStride;
        private static Func<object, int> s_indexFormat;
        private static Func<Dictionary<Type, MyRuntimeObjectsPool<MyActorComponent>>> s_pools;
        private static Type s_renderableType;
        private static Type s_voxelCellType;
        private static RenderableReader s_readRenderable;
        private static Func<object, object[]> s_lodProxies;
        private static ProxyReader s_readProxy;
        private static VoxelReader s_readVoxel;
        private static Func<int, int> s_lodMeshOf;
        private static Func<int, object> s_meshVb0;
        private static Func<int, object> s_meshVb1;
        private static Func<int, object> s_meshIb;
        private static Func<int, int> s_meshVertices;
        private static Func<int, int> s_meshIndices;
        private static Func<int, int> s_meshLayout;
        private static Func<int, bool> s_layoutBones;
        private static Func<object, Matrix[]> s_proxySkinning;
        private static Func<object, int[]> s_proxyBonesMapping;
        private static PartKeyReader s_readPartKey;
        private static Func<int> s_voxelTableLength;
        /// <summary>
        /// Six getters, one per voxel material file-path array, in the order of the names listed in
        /// Resolve.
        /// </summary>
        private static Func<int, string[]>[] s_voxelPaths;
        private static Func<int, Vector4> s_voxelDistanceAndScale;
        private static Func<int, Vector3> s_voxelFar1;
        private static Func<int, float> s_voxelTilingScale;
        private static Func<int, Vector3> s_voxelFar2;
        private static Func<int, Vector3> s_voxelFar3;
        private static Func<int, Vector3> s_voxelFar3Color;
        private static Func<string, string> s_textureFullPath;
        private static Func<object> s_randomTexture;
        private static Func<object, Vector3> s_proxyVoxelOffset;
        private static Func<object, Vector3> s_proxyVoxelScale;
        private static Func<object> s_environmentProbe;
        private static Func<object, object> s_probeFar;
        private static Func<object, object> s_probeClose;
        private static Func<object, SharpDX.Direct3D11.Resource> s_resourceOf;
        /// <summary>
        /// The native pointers last sent by SendEnvironment. A new call is made only when either
        /// pointer differs.
        /// </summary>
        private static IntPtr s_environmentFar;
        private static IntPtr s_environmentClose;
        private static Func<int, byte[]> s_instancingData;
        private static Func<int, int> s_instancingCount;
        private static Func<int, int> s_instancingStride;

        // The skinned model instance whose mesh the walk resolved last.
        private static object s_lastSkinned;
        /// <summary>
        /// With s_lastSkinned, a one-entry memo of SkinnedModelMesh's last result. Snapshot clears
        /// s_lastSkinned every frame.
        /// </summary>
        private static int s_lastSkinnedLod;
        private static uint s_lastSkinnedMesh;
        private static uint s_lastSkinnedHandle;

        /// <summary>
        /// Fill counts of s_overrides (in four-float values), s_frameSkins, s_bones (in bones) and
        /// s_palettes. They are reset to zero at the start of each Snapshot.
        /// </summary>
        private static int s_overrideCount;
        private static int s_skinCount;
        private static int s_boneCount;
        private static int s_paletteCount;

        /// <summary>
        /// Fill counts of s_frameInstances and s_frameBuckets for the current frame.
        /// </summary>
        private static int s_instanceCount;
        private static int s_bucketCount;
        /// <summary>
        /// Frame number, incremented first in Snapshot. LastSeen, Validated, eviction and the
        /// report cadence are all measured against it.
        /// </summary>
        private static int s_frame;
        private static long s_ticks;
        private static long s_maxTicks;

        // Per-frame totals, summed over a window and divided by its frames when reported.
        private static long s_instanceSum;
        private static long s_bucketSum;
        private static long s_blockSum;
        /// <summary>
        /// Window counters, reset to zero in Report after they are logged.
        /// </summary>
        private static int s_registered;
        private static int s_refused;
        private static int s_released;
        private static int s_recordUploads;
        private static int s_skippedSkinned;
        private static long s_skinSum;
        private static long s_skinBoneSum;
        private static int s_materialsCreated;
        private static int s_variantsCreated;
        private static long s_overriddenInstances;
        private static long s_hiddenPartInstances;
        private static long s_skinnedInstances;
        private static int s_skinnedRebinds;
        private static long s_reregistered;
        private static long s_drawTicks;
        private static long s_drawMaxTicks;
        private static long s_modelVisits;
        private static long s_renderableVisits;
        /// <summary>
        /// Whether this frame's read step runs on worker threads. Snapshot decides this anew each
        /// frame.
        /// </summary>
        private static bool s_parallel;

        private static FrameClock s_frameClock;
        private static long s_voxelSignature;
        private static IntPtr s_voxelRandom;
        private static bool s_mirrorTransparent;

        /// <summary>
        /// Registered model LODs, keyed by the identity of the game's LOD object.
        /// </summary>
        private static readonly Dictionary<object, MeshEntry> s_modelMeshes = new Dictionary<object, MeshEntry>(new ReferenceComparer());
        /// <summary>
        /// Registered LOD meshes, keyed by the game's mesh index.
        /// </summary>
        private static readonly Dictionary<int, MeshEntry> s_lodMeshes = new Dictionary<int, MeshEntry>();
        /// <summary>
        /// The material variant last resolved for each renderable component, keyed by component
        /// identity.
        /// </summary>
        private static readonly Dictionary<object, RenderableEntry> s_renderables = new Dictionary<object, RenderableEntry>(new ReferenceComparer());
        /// <summary>
        /// Scratch list of per-part material handles. ResolveVariant and ResolveSkinnedMesh fill
        /// it, VariantOf reads it, and it grows by doubling.
        /// </summary>
        private static uint[] s_variantMaterials = new uint[64];
        /// <summary>
        /// One SkinnedLodEntry slot per LOD index for each skinned model instance. A slot is null
        /// until that LOD is used.
        /// </summary>
        private static readonly Dictionary<object, SkinnedLodEntry[]> s_skinnedModels = new Dictionary<object, SkinnedLodEntry[]>(new ReferenceComparer());
        /// <summary>
        /// Uploaded instancing records, by the game's instancing index. An index in
        /// s_dirtyInstancings forces one re-upload on its next use.
        /// </summary>
        private static readonly Dictionary<int, InstancingEntry> s_instancings = new Dictionary<int, InstancingEntry>();
        private static readonly HashSet<int> s_dirtyInstancings = new HashSet<int>();
        /// <summary>
        /// Native materials keyed by flags and slot contents. Evict never removes them.
        /// </summary>
        private static readonly Dictionary<string, uint> s_materials = new Dictionary<string, uint>(StringComparer.Ordinal);
        /// <summary>
        /// Per-slot scratch for Material: a file path or a native pointer for each of the four
        /// texture slots, cleared on every call.
        /// </summary>
        private static readonly string[] s_paths = new string[4];
        private static readonly IntPtr[] s_rendered = new IntPtr[4];
        /// <summary>
        /// Frame arrays that only grow, by doubling. Their fill counts, not their lengths, say how
        /// much is valid.
        /// </summary>
        private static RtInstance[] s_frameInstances = new RtInstance[4096];
        private static RtBucket[] s_frameBuckets = new RtBucket[1024];
        private static RtMeshPart[] s_parts = new RtMeshPart[64];
        /// <summary>
        /// Four floats per override value, so 4096 floats hold 1024 values before the first
        /// doubling.
        /// </summary>
        private static float[] s_overrides = new float[4096];
        private static RtSkin[] s_frameSkins = new RtSkin[16];
        /// <summary>
        /// Twelve floats per bone, so 11520 floats hold 960 bones before growing.
        /// </summary>
        private static float[] s_bones = new float[11520];
        private static uint[] s_palettes = new uint[64];
        /// <summary>
        /// AddSkin scratch: the distinct matrix and mapping arrays met for one renderable, and
        /// where each starts in its bone block. It is cleared after every call.
        /// </summary>
        private static Matrix[][] s_paletteMatrices = new Matrix[8][];
        private static int[][] s_paletteMappings = new int[8][];
        private static int[] s_paletteStarts = new int[8];
        // Parts once walked hidden in the main view, by LOD mesh.
        private static readonly Dictionary<int, HashSet<int>> s_hideableParts = new Dictionary<int, HashSet<int>>();
        /// <summary>
        /// One accumulator per walk phase, matching the seven phase names in Report.
        /// </summary>
        private static readonly long[] s_phaseTicks = new long[7];
        private static readonly string[] Steps =
        {
            "model instances: listing", "reading", "resolving and adding", "renderables: listing", "reading", "resolving and adding"
        };
        /// <summary>
        /// One accumulator per read step, matching the six names in Steps.
        /// </summary>
        private static readonly long[] s_stepTicks = new long[6];
        /// <summary>
        /// GC collection counts for generations 0 to 2 at the last report, so Report can log the
        /// difference.
        /// </summary>
        private static int[] s_collections = new int[3];
        /// <summary>
        /// This frame's model instances and renderable components, each with a candidate slot
        /// filled by the read step. The list and its candidate array are resized together, so index
        /// i refers to the same object in both.
        /// </summary>
        private static object[] s_modelList = new object[4096];
        private static ModelCandidate[] s_modelCandidates = new ModelCandidate[4096];
        private static object[] s_renderableList = new object[4096];
        private static RenderableCandidate[] s_renderableCandidates = new RenderableCandidate[4096];
        /// <summary>
        /// Cached delegates passed to WalkWorkers.Run, so the same delegate instance is used every
        /// frame.
        /// </summary>
        private static readonly Action<int, int> s_readModels = ReadModels;
        private static readonly Action<int, int> s_readRenderables = ReadRenderables;
        private static RtVoxelMaterial[] s_voxelTable = new RtVoxelMaterial[0];
        private static string[] s_voxelTablePaths = new string[0];

        public static void Install(Assembly render11, bool mirrorTransparent = false)
        {
            // The flag is stored before Resolve and the hooks, so Unmirrored already sees it when
            // the first mesh is registered. The hooks are applied on the render thread, and only
            // then is the mirror enabled.
            s_mirrorTransparent = mirrorTransparent;
            Resolve(render11);
            var hooks = Hooks(render11);
            RenderThread.Run(() => Rearm.Apply(InterceptPatches.Set(hooks)));
            s_enabled = true;
            Log.Info("Scene mirror hooks installed (MyRender11.DrawGameScene, MyInstancing.UpdateCube, MyInstancing.RebuildGeneric).");
        }

        // What the mirror walks and when: the draw gate, then the two points where instance data is final.
        internal static (MethodInfo Game, MethodInfo Own)[] Hooks(Assembly render11)
        {
            // Each pair is a game method and the static detour of this class that replaces it.
            // Single throws unless exactly one declared method has the name, so an overload added
            // or removed makes Install fail instead of hooking the wrong method. DrawGameScene is
            // matched by its exact parameter list, with the second parameter passed by reference.
            var render11Type = GameReflection.Type(render11, "VRageRender.MyRender11");
            var rtv = GameReflection.Type(render11, "VRage.Render11.Resources.IRtvBindable");
            var borrowedRtv = GameReflection.Type(render11, "VRage.Render11.Resources.IBorrowedRtvTexture");
            var instancingType = GameReflection.Type(render11, "VRageRender.MyInstancing");

            return new[]
            {
                (instancingType.GetMethods(DeclaredMembers).Single(m => m.Name == "UpdateCube"), Own(nameof(UpdateCubeDetour))),
                (GameReflection.Method(render11Type, "DrawGameScene", new[] { rtv, borrowedRtv.MakeByRefType() }), Own(nameof(DrawGameSceneDetour))),
                (instancingType.GetMethods(DeclaredMembers).Single(m => m.Name == "RebuildGeneric"), Own(nameof(RebuildGenericDetour)))
            };
        }

        private static MethodInfo Own(string name)
        {
            // The detours are private and static, so only non-public static methods are searched.
            // A wrong name gives null.
            return typeof(SceneMirror).GetMethod(name, BindingFlags.Static | BindingFlags.NonPublic);
        }

        internal static void Resolve(Assembly render11)
        {
            // Every game type is looked up by its full name. All getters are compiled once here
            // and reused every frame.
            var managersType = GameReflection.Type(render11, "VRage.Render11.Common.MyManagers");
            var instanceType = GameReflection.Type(render11, "VRage.Render11.GeometryStage2.Instancing.MyInstance");
            var modelType = GameReflection.Type(render11, "VRage.Render11.GeometryStage2.Model.MyModel");
            var lodType = GameReflection.Type(render11, "VRage.Render11.GeometryStage2.Model.MyLod");
            var partType = GameReflection.Type(render11, "VRage.Render11.GeometryStage2.Model.Preprocess.MyPreprocessedPart");
            var bufferType = GameReflection.Type(render11, "VRage.Render11.Resources.IBuffer");
            var indexBufferType = GameReflection.Type(render11, "VRage.Render11.Resources.IIndexBuffer");
            var componentFactoryType = GameReflection.Type(render11, "VRage.Render11.Scene.MyComponentFactory");
            s_renderableType = GameReflection.Type(render11, "VRage.Render11.Scene.Components.MyRenderableComponent");
            s_voxelCellType = GameReflection.Type(render11, "VRageRender.MyVoxelCellComponent");
            var renderLodType = GameReflection.Type(render11, "VRageRender.MyRenderLod");
            var cullProxyType = GameReflection.Type(render11, "VRageRender.MyRenderableProxy");
            var meshesType = GameReflection.Type(render11, "VRageRender.MyMeshes");
            var meshIdType = GameReflection.Type(render11, "VRageRender.MeshId");
            var instancingType = GameReflection.Type(render11, "VRageRender.MyInstancing");
            // The game's no-cull rasterizer state object. A part or proxy counts as double-sided
            // only when its rasterizer state is this same instance.
            var noCull = Compiled.StaticMember(GameReflection.Type(render11, "VRage.Render11.Resources.MyRasterizerStateManager"), "NocullRasterizerState");

            // The active instance collection. Snapshot walks it only when it is an IEnumerable.
            s_instances = Compiled.StaticGetter<object>(managersType, "Instances.m_instances.m_active");
            // One delegate call fills a whole InstanceState for a MyInstance, including the
            // results of the two visibility methods. Lod and ExplicitState come from the
            // instance's LOD strategy.
            s_readInstance = Reader<InstanceReader>(instanceType, typeof(InstanceState), (instance, set) => new[]
            {
                set("Owner", Compiled.Member(instance, "Owner")),
                set("Model", Compiled.Member(instance, "Model")),
                set("Lod", Compiled.Path(instance, "LodStrategy.m_currentLod")),
                set("ExplicitState", Compiled.Path(instance, "LodStrategy.m_explicitState")),
                set("Dummy", Compiled.Member(instance, "IsDummyModel")),
                set("GBuffer", Expression.Call(instance, GameReflection.Method(instanceType, "IsGBufferVisible"))),
                set("Depth", Expression.Call(instance, GameReflection.Method(instanceType, "IsDepthVisible"))),
                set("KeyColor", Compiled.Member(instance, "KeyColor")),
                set("MetalnessColorable", Compiled.Member(instance, "MetalnessColorable"))
            });

            // MyModelInstance.LodInstances[i].GBufferParts[part], bound per part (MyLodInstance).
            var modelInstanceType = GameReflection.Type(render11, "VRage.Render11.GeometryStage2.Model.MyModelInstance");
            var lodInstanceType = GameReflection.Type(render11, "VRage.Render11.GeometryStage2.Model.MyLodInstance");

            // The instance's ModelInstance while it carries changes (a skin), otherwise null.
            {
                // Example: a null ModelInstance gives null. A ModelInstance whose Changes is null
                // or empty also gives null. One with at least one change returns the ModelInstance
                // itself, which ModelInstances takes as a skinned instance.
                var obj = Expression.Parameter(typeof(object), "o");
                var ownSlot = Compiled.Member(Expression.Convert(obj, instanceType), "ModelInstance");
                var own = Expression.Variable(ownSlot.Type, "own");
                var changes = Compiled.Member(own, "Changes");
                var changesVar = Expression.Variable(changes.Type, "changes");
                s_skinnedModelInstance = Expression.Lambda<Func<object, object>>(
                    Expression.Block(new[] { own, changesVar },
                        Expression.Assign(own, ownSlot),
                        Expression.Condition(Expression.NotEqual(own, Expression.Constant(null, own.Type)),
                            Expression.Block(
                                Expression.Assign(changesVar, changes),
                                Expression.Condition(
                                    Expression.AndAlso(
                                        Expression.NotEqual(changesVar, Expression.Constant(null, changesVar.Type)),
                                        Expression.GreaterThan(Expression.Property(changesVar, "Count"), Expression.Constant(0))),
                                    Expression.Convert(own, typeof(object)),
                                    Expression.Constant(null, typeof(object)))),
                            Expression.Constant(null, typeof(object)))),
                    obj).Compile();
            }

            // These getters reach a model instance's LOD instances and, per part, the textures
            // bound on that instance. BoundTextures reads through them.
            s_modelInstanceLods = Compiled.Getter<object[]>(modelInstanceType, "LodInstances");
            s_lodInstanceSrvs = LodInstanceBinding<object[]>(lodInstanceType, "Srvs");
            s_lodInstanceAlphamask = LodInstanceBinding<object>(lodInstanceType, "SrvAlphamask");
            s_modelValid = Compiled.Getter<bool>(modelType, "IsValid");
            s_modelLods = Compiled.Getter<IList>(modelType, "m_lods");
            s_lodVb0 = Compiled.Getter<object>(lodType, "VB0");
            s_lodVb1 = Compiled.Getter<object>(lodType, "VB1");
            s_lodIb = Compiled.Getter<object>(lodType, "IB");
            s_lodGbufferParts = Compiled.Getter<IList>(lodType, "m_preprocessedParts.GBufferParts");
            s_partIndexStart = Compiled.Getter<int>(partType, "IndexStart");
            s_partIndexCount = Compiled.Getter<int>(partType, "IndicesCount");
            // The path through the part's material to its technique, converted to int.
            s_partTechnique = Compiled.Getter<int>(partType, "Material.Technique");
            {
                var o = Expression.Parameter(typeof(object), "o");
                // A part is double-sided only when its rasterizer state is the no-cull instance
                // found above.
                s_partDoubleSided = Expression.Lambda<Func<object, bool>>(
                    Expression.ReferenceEqual(Compiled.Member(Expression.Convert(o, partType), "RasterizerState"), noCull), o).Compile();
            }

            s_partTextures = Compiled.Getter<object[]>(partType, "Material.Binding.Srvs");
            // One preprocessed part of a LOD's part list, read into a PartState.
            {
                // Casts parts to List of the game's part type and indexes it, so the IList passed
                // in must really be that list type. Each field is converted to int.
                // RefreshPartSlots uses it to read one part at a time into a reused PartState.
                var parts = Expression.Parameter(typeof(object), "parts");
                var i = Expression.Parameter(typeof(int), "i");
                var state = Expression.Parameter(typeof(PartState).MakeByRefType(), "state");
                Expression Set(string field, Expression value) =>
                    Expression.Assign(Expression.Field(state, field), Compiled.To<int>(value));
                var part = Expression.Variable(partType, "p");
                s_readPart = Expression.Lambda<PartReader>(
                    Expression.Block(new[] { part },
                        Expression.Assign(part, Expression.Property(
                            Expression.Convert(parts, typeof(List<>).MakeGenericType(partType)), "Item", i)),
                        Set("Technique", Compiled.Path(part, "Material.Technique")),
                        Set("IndexCount", Compiled.Member(part, "IndicesCount")),
                        Set("IndexStart", Compiled.Member(part, "IndexStart")),
                        Set("MaterialOffset", Compiled.Member(part, "InstanceMaterialOffsetWithinLod"))),
                    parts, i, state).Compile();
            }

            var getOffsets = GameReflection.Method(lodType, "GetInstanceMaterialOffsets");
            {
                var o = Expression.Parameter(typeof(object), "o");
                // The LOD's instance material offsets. RefreshPartSlots indexes them by a part's
                // MaterialOffset to find its instance material slot.
                s_lodMaterialOffsets = Expression.Lambda<Func<object, IList>>(
                    Expression.Convert(Expression.Call(Expression.Convert(o, lodType), getOffsets), typeof(IList)), o).Compile();
            }
            {
                // Returns the instance's unpacked color and emissivity for material slot i. It
                // returns Vector4.One when the cache is null or i is out of range, which
                // ModelOverrides treats as the authored value.
                var o = Expression.Parameter(typeof(object), "o");
                var i = Expression.Parameter(typeof(int), "i");
                var cache = Compiled.Path(Expression.Convert(o, instanceType), "m_instanceMaterials.m_instanceMaterialsCache");
                var materials = Expression.Variable(cache.Type, "cache");
                var color = Compiled.Member(Expression.ArrayIndex(materials, i), "PackedColorMultEmissivity");
                s_instanceMaterial = Expression.Lambda<Func<object, int, Vector4>>(
                    Expression.Block(new[] { materials },
                        Expression.Assign(materials, cache),
                        Expression.Condition(
                            Expression.AndAlso(Expression.NotEqual(materials, Expression.Constant(null, materials.Type)),
                                Expression.AndAlso(Expression.GreaterThanOrEqual(i, Expression.Constant(0)),
                                    Expression.LessThan(i, Expression.ArrayLength(materials)))),
                            Expression.Call(color, typeof(HalfVector4).GetMethod("ToVector4", Type.EmptyTypes)),
                            Expression.Constant(Vector4.One))), o, i).Compile();
            }

            // Material uses these two types to tell a texture backed by a file path from a
            // generated texture backed by a native resource.
            s_fileTextureType = GameReflection.Type(render11, "VRage.Render11.Resources.Internal.MyFileTexture");
            s_texturePath = Compiled.Getter<string>(s_fileTextureType, "m_path");
            s_generatedTextureType = GameReflection.Type(render11, "VRage.Render11.Resources.IGeneratedTexture");
            s_textureResource = Compiled.Getter<SharpDX.Direct3D11.Resource>(s_generatedTextureType, "Resource");
            var morphedProxyArray = Compiled.Path(
                Compiled.StaticMember(GameReflection.Type(render11, "VRageRender.MyMaterials1"), "ProxyPool"), "Data");
            // Material slot textures of a material proxy, by proxy index. ResolveVariant and
            // LodMesh read them through walked.MaterialProxy.
            s_proxyTextures = Indexed<object[]>(morphedProxyArray, "MaterialSrvs.Srvs");

            // Buffer getters shared by model and LOD mesh registration: native buffer, element
            // count, stride and index format.
            s_bufferNative = Compiled.Getter<SharpDX.Direct3D11.Buffer>(bufferType, "Buffer");
            s_bufferElements = Compiled.Getter<int>(bufferType, "ElementCount");
            s_bufferStride = Compiled.Getter<int>(bufferType, "Description.StructureByteStride");
            s_indexFormat = Compiled.Getter<int>(indexBufferType, "Format");

            // The component factory's pools by component type. Snapshot takes the renderable and
            // voxel cell pools from it.
            s_pools = Compiled.StaticGetter<Dictionary<Type, MyRuntimeObjectsPool<MyActorComponent>>>(componentFactoryType, "m_pools");

            // The lamp and decal mirrors resolve their own getters against the same assembly.
            // Snapshot later calls their Snapshot and Report.
            LampMirror.Resolve(render11);
            DecalMirror.Resolve(render11);
            // Built is true only when the component has a CullProxy and that proxy has a non-null
            // Parent.
            s_readRenderable = Reader<RenderableReader>(s_renderableType, typeof(RenderableState), (component, set) =>
            {
                var proxy = Compiled.Member(component, "CullProxy");
                var parentSlot = Compiled.Member(proxy, "Parent");
                return new[]
                {
                    set("Standalone", Compiled.Member(component, "m_isRenderedStandalone")),
                    set("Built", Expression.AndAlso(Expression.NotEqual(proxy, Expression.Constant(null, proxy.Type)),
                                                   Expression.NotEqual(parentSlot, Expression.Constant(null, parentSlot.Type)))),
                    set("Lod", Compiled.Member(component, "CurrentLod")),
                    set("Lods", Compiled.Member(component, "m_lods")),
                    set("KeyColor", Compiled.Member(component, "m_keyColor"))
                };
            });

            s_lodProxies = Compiled.Getter<object[]>(renderLodType, "RenderableProxies");
            // One call reads everything Renderable needs from a cull proxy. Skinned is true when
            // SkinningMatrices is non-null, and DoubleSided when the G-buffer rasterizer state is
            // the no-cull instance.
            s_readProxy = Reader<ProxyReader>(cullProxyType, typeof(ProxyState), (proxy, set) => new[]
            {
                set("Mesh", Compiled.Path(proxy, "Mesh.Index")),
                set("Instancing", Compiled.Path(proxy, "Instancing.Index")),
                set("InstanceCount", Compiled.Member(proxy, "InstanceCount")),
                set("StartInstance", Compiled.Member(proxy, "StartInstance")),
                set("Flags", Compiled.Member(proxy, "Flags")),
                set("Skinned", Expression.NotEqual(Compiled.Member(proxy, "SkinningMatrices"), Expression.Constant(null, typeof(Matrix[])))),
                set("Technique", Compiled.Member(proxy, "Technique")),
                set("IndexCount", Compiled.Path(proxy, "DrawSubmesh.IndexCount")),
                set("StartIndex", Compiled.Path(proxy, "DrawSubmesh.StartIndex")),
                set("BaseVertex", Compiled.Path(proxy, "DrawSubmesh.BaseVertex")),
                set("DoubleSided", Expression.ReferenceEqual(Compiled.Member(proxy, "GbufferRasterizerState"), noCull)),
                set("MaterialProxy", Compiled.Path(proxy, "DrawSubmesh.MaterialId.Index")),
                set("ColorMul", Compiled.Path(proxy, "CommonObjectData.ColorMul")),
                set("Emissive", Compiled.Path(proxy, "CommonObjectData.Emissive"))
            });
            s_proxySkinning = Compiled.Getter<Matrix[]>(cullProxyType, "SkinningMatrices");
            s_proxyBonesMapping = Compiled.Getter<int[]>(cullProxyType, "DrawSubmesh.BonesMapping");

            // A voxel cell's mesh readiness and mesh index.
            s_readVoxel = Reader<VoxelReader>(s_voxelCellType, typeof(VoxelState), (voxel, set) => new[]
            {
                set("Ready", Compiled.Path(voxel, "m_voxelMesh.Ready")),
                set("Mesh", Compiled.Path(voxel, "m_voxelMesh.m_mesh.Index"))
            });

            // Calls TryGetLodMesh with a MeshId built from the index and a constant 0, and returns
            // the Index of the LOD mesh it outputs. If the call returns false, the result is -1.
            var lodMeshById = meshesType.GetMethods(DeclaredMembers).Single(m => m.Name == "TryGetLodMesh");
            {
                var i = Expression.Parameter(typeof(int), "i");
                var lodMesh = Expression.Variable(lodMeshById.GetParameters()[2].ParameterType.GetElementType(), "lodMesh");
                var meshId = Expression.MemberInit(Expression.New(meshIdType),
                    Expression.Bind(GameReflection.Field(meshIdType, "Index"), i));
                s_lodMeshOf = Expression.Lambda<Func<int, int>>(
                    Expression.Block(new[] { lodMesh },
                        Expression.Condition(Expression.Call(lodMeshById, meshId, Expression.Constant(0), lodMesh), Compiled.Member(lodMesh, "Index"), Expression.Constant(-1))), i).Compile();
            }

            // Per LOD mesh index, its three buffers. An index out of range gives null.
            s_meshVb0 = Indexed<object>(Compiled.StaticMember(meshesType, "LodMeshBuffers"), "VB0");
            s_meshVb1 = Indexed<object>(Compiled.StaticMember(meshesType, "LodMeshBuffers"), "VB1");
            s_meshIb = Indexed<object>(Compiled.StaticMember(meshesType, "LodMeshBuffers"), "IB");
            var lodMeshInfo = Compiled.Path(Compiled.StaticMember(meshesType, "LodMeshInfos"), "Data");
            // The -1 fallback makes LodMesh refuse the mesh, because it requires positive vertex
            // and index counts.
            s_meshVertices = Indexed<int>(lodMeshInfo, "VerticesNum", -1);
            s_meshIndices = Indexed<int>(lodMeshInfo, "IndicesNum", -1);
            s_meshLayout = Indexed<int>(lodMeshInfo, "Data.VertexLayout.Index", -1);
            // An unknown layout index gives false, so such a mesh is registered without the bones
            // flag.
            s_layoutBones = Indexed<bool>(
                Compiled.Path(Compiled.StaticMember(GameReflection.Type(render11, "VRageRender.MyVertexLayouts"), "Layouts"), "Data"),
                "HasBonesInfo", false);

            var voxelTable = Compiled.StaticMember(GameReflection.Type(render11, "VRageRender.MyVoxelMaterials"), "Table");
            // Gives 0 while the game's voxel material table is null, instead of throwing.
            s_voxelTableLength = Expression.Lambda<Func<int>>(
                Expression.Condition(Expression.Equal(voxelTable, Expression.Constant(null, voxelTable.Type)),
                    Expression.Constant(0), Expression.ArrayLength(voxelTable))).Compile();
            s_voxelPaths = new[] { "ColorMetalXZnY", "ColorMetalY", "NormalGlossXZnY", "NormalGlossY", "ExtXZnY", "ExtY" }
                .Select(name => Indexed<string[]>(voxelTable, "Resource." + name + "_Filepaths"))
                .ToArray();

            // Per-voxel-material tiling constants. Each getter reads one field of an entry by
            // material index.
            var constants = Compiled.Path(
                Compiled.StaticMember(GameReflection.Type(render11, "VRageRender.MyCommon"), "VoxelMaterialsConstants"), "m_entries");
            s_voxelDistanceAndScale = Indexed<Vector4>(constants, "StandardTilingSetup.DistanceAndScale");
            s_voxelFar1 = Indexed<Vector3>(constants, "StandardTilingSetup.DistanceAndScaleFar");
            s_voxelTilingScale = Indexed<float>(constants, "StandardTilingSetup.TilingScale");
            s_voxelFar2 = Indexed<Vector3>(constants, "StandardTilingSetup.DistanceAndScaleFar2");
            s_voxelFar3 = Indexed<Vector3>(constants, "StandardTilingSetup.DistanceAndScaleFar3");
            s_voxelFar3Color = Indexed<Vector3>(constants, "Far3Color");

            // The game's full path of a texture name.
            var getPath = GameReflection.Type(render11, "VRage.Render11.Resources.MyResourceUtils").GetMethods(DeclaredMembers)
                .Single(m => m.Name == "GetTextureFullPath");
            {
                var name = Expression.Parameter(typeof(string), "name");
                // GetTextureFullPath is called with null as its second argument.
                s_textureFullPath = Expression.Lambda<Func<string, string>>(
                    Expression.Call(getPath, name, Expression.Constant(null, typeof(string))), name).Compile();
            }

            s_randomTexture = Compiled.StaticGetter<object>(GameReflection.Type(render11, "VRage.Render11.Resources.MyGeneratedTextureManager"), "RandomTex");

            var probeType = GameReflection.Type(render11, "VRage.Render11.LightingStage.EnvironmentProbe.MyEnvironmentProbe");
            s_environmentProbe = Compiled.StaticGetter<object>(managersType, "EnvironmentProbe");
            s_probeFar = Compiled.Getter<object>(probeType, "FarCubemapFinal");
            s_probeClose = Compiled.Getter<object>(probeType, "CloseCubemapFinal");
            s_resourceOf = Compiled.Getter<SharpDX.Direct3D11.Resource>(GameReflection.Type(render11, "VRage.Render11.Resources.IResource"), "Resource");

            s_voxelProxy = Compiled.Getter<object>(s_voxelCellType, "m_proxy");
            s_proxyVoxelOffset = Compiled.Getter<Vector3>(cullProxyType, "VoxelCommonObjectData.VoxelOffset");
            s_proxyVoxelScale = Compiled.Getter<Vector3>(cullProxyType, "VoxelCommonObjectData.VoxelScale");
            // A lighter reader that reads only the three fields MaterialKey hashes.
            s_readPartKey = Reader<PartKeyReader>(cullProxyType, typeof(PartKeyState), (proxy, set) => new[]
            {
                set("Mesh", Compiled.Path(proxy, "Mesh.Index")),
                set("Technique", Compiled.Member(proxy, "Technique")),
                set("MaterialProxy", Compiled.Path(proxy, "DrawSubmesh.MaterialId.Index"))
            });

            {
                // The game's instancing records, by index. The count and stride fall back to 0,
                // and Instancing refuses a 0 stride.
                var data = Compiled.Path(Compiled.StaticMember(instancingType, "Instancings"), "Data");
                s_instancingData = Indexed<byte[]>(data, "Data");
                s_instancingCount = Indexed<int>(data, "VisibleCapacity", 0);
                s_instancingStride = Indexed<int>(data, "Stride", 0);
            }
        }

        private static Func<object, int, T> LodInstanceBinding<T>(Type lodInstance, string member) where T : class
        {
            // Reads one member of GBufferParts[i] on a LOD instance. A null array or an
            // out-of-range i gives null. Example: with GBufferParts of length 2, i = 2 gives null
            // rather than throwing.
            var o = Expression.Parameter(typeof(object), "o");
            var part = Expression.Parameter(typeof(int), "i");
            var parts = Compiled.Member(Expression.Convert(o, lodInstance), "GBufferParts");
            var p = Expression.Variable(parts.Type, "parts");
            return Expression.Lambda<Func<object, int, T>>(
                Expression.Block(new[] { p },
                    Expression.Assign(p, parts),
                    Expression.Condition(
                        Expression.AndAlso(Expression.NotEqual(p, Expression.Constant(null, p.Type)),
                            Expression.AndAlso(Expression.GreaterThanOrEqual(part, Expression.Constant(0)),
                                Expression.LessThan(part, Expression.ArrayLength(p)))),
                        Compiled.To<T>(Compiled.Member(Expression.ArrayIndex(p, part), member)),
                        Expression.Constant(null, typeof(T)))), o, part).Compile();
        }

        internal static TDelegate Reader<TDelegate>(Type type, Type stateType, Func<Expression, Func<string, Expression, Expression>, Expression[]> assignments)
        {
            // Builds a delegate that casts the object once to the game type and then runs each
            // assignment into the state struct, which is passed by ref. set inserts a conversion
            // when the game member's type differs from the state field's, for example an enum read
            // into an int field.
            var o = Expression.Parameter(typeof(object), "o");
            var state = Expression.Parameter(stateType.MakeByRefType(), "state");
            var x = Expression.Variable(type, "x");
            Func<string, Expression, Expression> set = (field, value) =>
            {
                var target = Expression.Field(state, field);
                return Expression.Assign(target, value.Type == target.Type ? value : Expression.Convert(value, target.Type));
            };
            var body = new List<Expression> { Expression.Assign(x, Expression.Convert(o, type)) };
            body.AddRange(assignments(x, set));
            return Expression.Lambda<TDelegate>(Expression.Block(new[] { x }, body), o, state).Compile();
        }

        // A member of an element of a game array; a null array or an index out of range gives the fallback.
        private static Func<int, T> Indexed<T>(Expression array, string member, T fallback = default(T))
        {
            // The array expression is evaluated into a local on every call, so a static array the
            // game replaces is read fresh each time. Example: Indexed<int>(infos, "VerticesNum",
            // -1) with index 5 on a 4-element array returns -1.
            var index = Expression.Parameter(typeof(int), "i");
            var items = Expression.Variable(array.Type, "a");
            var rangeOk = Expression.AndAlso(Expression.GreaterThanOrEqual(index, Expression.Constant(0)),
                                            Expression.LessThan(index, Expression.ArrayLength(items)));
            var value = Compiled.To<T>(Compiled.Path(Expression.ArrayIndex(items, index), member));
            return Expression.Lambda<Func<int, T>>(Expression.Block(new[] { items },
                   Expression.Assign(items, array),
                   Expression.Condition(Expression.AndAlso(Expression.NotEqual(items, Expression.Constant(null, array.Type)), rangeOk),
                        value, Expression.Constant(fallback, typeof(T)))), index).Compile();
        }

        // When set, the walk alternates between parallel and serial by report window.
        internal static bool AlternateWalk { get; set; }

        /// <summary>
        /// Walks one frame. It handles model instances and renderables first, reading them on
        /// workers when s_parallel is set, then voxel cells. It then submits the instance, bucket,
        /// override and skin arrays, lets the lamp and decal mirrors run, and sends the environment
        /// cubemaps. Time is accumulated per phase for Report.
        /// </summary>
        private static void Snapshot()
        {
            long start = Stopwatch.GetTimestamp();
            s_frame++;
            s_frameClock.Tick();
            // The frame arrays are rebuilt from scratch, so every fill count restarts at zero. The
            // skinned memo is dropped because it is only valid within one frame.
            s_lastSkinned = null;
            s_instanceCount = 0;
            s_bucketCount = 0;
            s_overrideCount = 0;
            s_skinCount = 0;
            s_boneCount = 0;
            s_paletteCount = 0;
            long blocks = 0;
            // Example with AlternateWalk on: frames 1 to 600 give (s_frame - 1) / 600 = 0, an even
            // window, so the walk runs in parallel. Frames 601 to 1200 give 1, so it runs
            // serially. Without workers it is always serial.
            s_parallel = WalkWorkers.Count > 0 && (!AlternateWalk || ((s_frame - 1) / ReportFrames) % 2 == 0);
            if (s_parallel)
                WalkWorkers.Begin();
            long mark;
            Dictionary<Type, MyRuntimeObjectsPool<MyActorComponent>> pools;
            // WalkWorkers.End runs in finally, so it is called even if a read throws, and it is
            // called whether or not Begin ran.
            try
            {
                if (s_instances() is IEnumerable instances)
                    ModelInstances(instances);
                mark = Stopwatch.GetTimestamp();
                s_phaseTicks[0] += mark - start;

                pools = s_pools();
                if (pools != null && pools.TryGetValue(s_renderableType, out var renderablePool))
                    blocks += Renderables(renderablePool);
            }
            finally
            {
                WalkWorkers.End();
            }
            // Phase 1 covers the renderable walk and WalkWorkers.End.
            mark = PhaseLap(1, mark);

            // Voxel cells are walked on this thread. VoxelMaterials runs only when at least one
            // cell returns true.
            if (pools != null && pools.TryGetValue(s_voxelCellType, out var voxelPool))
            {
                bool any = false;
                foreach (var component in voxelPool.Active)
                    any |= VoxelCell(component);
                if (any)
                    VoxelMaterials();
            }
            mark = PhaseLap(2, mark);
            // The arrays are passed with their fill counts; they may be longer than the counts
            // because they only grow.
            NativeApi.RtSceneSubmit(s_frameInstances, s_instanceCount, s_frameBuckets, s_bucketCount, s_overrides, s_overrideCount);
            NativeApi.RtSkinsSubmit(s_frameSkins, s_skinCount, s_bones, s_boneCount, s_palettes, s_paletteCount);
            mark = PhaseLap(3, mark);
            // The pools may be null here. LampMirror.Snapshot receives them as they are.
            LampMirror.Snapshot(pools);
            mark = PhaseLap(4, mark);
            DecalMirror.Snapshot();
            mark = PhaseLap(5, mark);
            SendEnvironment();

            // Eviction runs every ReportFrames frames, at frames 600, 1200 and so on.
            if (s_frame % ReportFrames == 0)
                Evict();
            PhaseLap(6, mark);
            // Walk time includes every phase, the submits and the other mirrors.
            long walk = Stopwatch.GetTimestamp() - start;
            s_ticks += walk;
            s_maxTicks = Math.Max(s_maxTicks, walk);
            s_instanceSum += s_instanceCount;
            s_bucketSum += s_bucketCount;
            s_skinSum += s_skinCount;
            s_skinBoneSum += s_boneCount;
            s_blockSum += blocks;

            // Reported only with native diagnostics on.
            if (s_frame % ReportFrames == 0 && NativeApi.DiagnosticsEnabled)
                Report();
        }

        // Charges the time since mark to a walk phase and returns the new mark.
        private static long PhaseLap(int phase, long mark)
        {
            // Ends the current lap and starts the next at the same timestamp, so consecutive
            // phases neither overlap nor leave gaps.
            long now = Stopwatch.GetTimestamp();
            s_phaseTicks[phase] += now - mark;
            return now;
        }

        /// <summary>
        /// Same as PhaseLap, but for the six finer steps named in Steps.
        /// </summary>
        private static long StepLap(int step, long mark)
        {
            long now = Stopwatch.GetTimestamp();
            s_stepTicks[step] += now - mark;
            return now;
        }

        private static void ModelInstances(IEnumerable instances)
        {
            // Three steps. First the enumerable is copied into s_modelList. Then WalkWorkers fills
            // s_modelCandidates from it, in parallel or not. Finally meshes are resolved and
            // instances appended on this thread, in list order.
            long clock = Stopwatch.GetTimestamp();
            int count = 0;
            foreach (var instance in instances)
            {
                // Both arrays double together, so the candidate at index i always belongs to the
                // instance at index i.
                if (count == s_modelList.Length)
                {
                    Array.Resize(ref s_modelList, count * 2);
                    Array.Resize(ref s_modelCandidates, count * 2);
                }
                s_modelList[count++] = instance;
            }
            s_modelVisits += count;
            clock = StepLap(0, clock);

            WalkWorkers.Run(count, s_readModels, s_parallel);
            clock = StepLap(1, clock);

            for (int i = 0; i < count; i++)
            {
                ref var candidate = ref s_modelCandidates[i];
                // The read step leaves Lod null for an instance that is not to be mirrored.
                if (candidate.Lod == null)
                    continue;
                var entry = candidate.Entry;
                // An entry the read step found, already validated this frame and not released, is
                // used as it is. Otherwise ModelMesh checks or registers the LOD. An entry
                // released since it was read, for example because its buffers changed, always goes
                // through ModelMesh.
                uint mesh = entry != null && entry.Validated == s_frame && !entry.Released
                    ? entry.Handle
                    : ModelMesh(candidate.Lod, out entry);
                // Handle 0 means missing buffers or a mesh with no mirrored parts.
                if (mesh == 0)
                    continue;
                // Own is set only for a model instance carrying changes. Its mesh is replaced by a
                // variant with its own bound textures.
                if (candidate.Own != null)
                {
                    mesh = SkinnedModelMesh(candidate.Own, candidate.LodIndex, candidate.Lod, mesh);
                    s_skinnedInstances++;
                }
                // Overrides are pushed before the instance is appended. They are read from the
                // original game instance.
                uint overrides = ModelOverrides(s_modelList[i], entry);
                if (s_instanceCount == s_frameInstances.Length)
                    Array.Resize(ref s_frameInstances, s_frameInstances.Length * 2);
                // The candidate holds a struct copy of the instance. Only its mesh and overrides
                // are set here.
                var instance = candidate.Instance;
                instance.Mesh = mesh;
                instance.Overrides = overrides;
                s_frameInstances[s_instanceCount++] = instance;
            }
            // Cleared so that the arrays keep no references to game objects between frames.
            Array.Clear(s_modelList, 0, count);
            Array.Clear(s_modelCandidates, 0, count);
            StepLap(2, clock);
        }

        // One value per registered part; 0 when none differs from the authored one.
        private static uint ModelOverrides(object instance, MeshEntry entry)
        {
            // Example: three registered parts with slots [-1, 4, 7] push three values. Part 0 is
            // always Vector4.One. If slots 4 and 7 also read as One, EndOverrides drops all three
            // values and returns 0.
            if (entry == null || !entry.AnyPartSlots)
                return 0;
            var slots = entry.PartSlots;
            int start = s_overrideCount;
            bool any = false;
            for (int i = 0; i < entry.PartCount; i++)
            {
                var value = slots[i] >= 0 ? s_instanceMaterial(instance, slots[i]) : Vector4.One;
                any |= value != Vector4.One;
                AddOverride(value);
            }
            return EndOverrides(start, any);
        }

        // The instance material slot of each registered part, -1 where it has none.
        private static void RefreshPartSlots(MeshEntry entry, object lod)
        {
            // Applies the same filter as ModelPart and AddPart, so the k-th slot belongs to the
            // k-th part registered with the mesh. PartSlots is kept when it is long enough and
            // otherwise replaced by a larger array.
            var gbufferParts = s_lodGbufferParts(lod);
            int source = gbufferParts != null ? gbufferParts.Count : 0;
            if (entry.PartSlots == null || entry.PartSlots.Length < source)
                entry.PartSlots = new int[source];
            IList materialOffsets = null;
            int registered = 0;
            bool any = false;
            PartState part = default;
            for (int i = 0; i < source; i++)
            {
                s_readPart(gbufferParts, i, ref part);
                if (Unmirrored(part.Technique) || part.IndexCount <= 0 || part.IndexStart < 0)
                    continue;
                int slot = -1;
                if (part.MaterialOffset >= 0)
                {
                    // The material offsets are fetched lazily, at most once per call and only if
                    // some part has an offset. An offset past the list's end leaves the slot at
                    // -1.
                    materialOffsets = materialOffsets ?? s_lodMaterialOffsets(lod);
                    if (materialOffsets != null && part.MaterialOffset < materialOffsets.Count)
                        slot = (int)materialOffsets[part.MaterialOffset];
                }
                entry.PartSlots[registered++] = slot;
                any |= slot >= 0;
            }
            entry.PartCount = registered;
            entry.AnyPartSlots = any;
        }

        // Color and emissivity per registered part; a part hidden in the main view gets emissivity -1.
        private static uint RenderableOverrides(int meshIndex, object[] proxies, out bool visible, out bool hidden)
        {
            // Uses the same RegisteredPart filter and walk order as LodMesh. So part counts
            // registered parts, in step with entry.Hideable and with the mesh's part list.
            int start = s_overrideCount;
            bool any = false;
            visible = false;
            hidden = false;
            s_lodMeshes.TryGetValue(meshIndex, out var entry);
            int part = 0;
            ProxyState proxy = default;
            foreach (var walked in proxies)
            {
                if (walked == null)
                    continue;
                s_readProxy(walked, ref proxy);
                if (!RegisteredPart(in proxy, meshIndex))
                    continue;
                bool partHidden = (proxy.Flags & SkipInMainView) != 0;
                visible |= !partHidden;
                hidden |= partHidden;
                // A part that is hidden now but was registered as not hideable is recorded in
                // s_hideableParts, and the entry is marked Stale. LodMesh then registers the mesh
                // anew on its next call for this index.
                if (partHidden && entry != null
                    && (entry.Hideable == null || part >= entry.Hideable.Length || !entry.Hideable[part]))
                {
                    // The mesh was registered without this part hideable: register it anew.
                    if (!s_hideableParts.TryGetValue(meshIndex, out var parts))
                        s_hideableParts[meshIndex] = parts = new HashSet<int>();
                    parts.Add(part);
                    entry.Stale = true;
                }
                part++;
                // Emissivity -1 marks a part as hidden in the main view. A visible part keeps its
                // color multiplier and emissive. Example: ColorMul (1,1,1) with Emissive 1 gives
                // Vector4.One, which alone leaves any false.
                var value = new Vector4(proxy.ColorMul, partHidden ? -1f : proxy.Emissive);
                any |= value != Vector4.One;
                AddOverride(value);
            }
            // Counted only for instances with both shown and hidden parts, the same case that sets
            // InstanceHiddenParts.
            if (visible & hidden)
                s_hiddenPartInstances++;
            return EndOverrides(start, any);
        }

        private static void AddOverride(Vector4 value)
        {
            // Values are stored as four consecutive floats, so value k starts at float 4k.
            // Example: with s_overrideCount 1023 and 4096 floats, (1023 + 1) * 4 = 4096 still
            // fits. The next value doubles the array to 8192 floats.
            if ((s_overrideCount + 1) * 4 > s_overrides.Length)
                Array.Resize(ref s_overrides, s_overrides.Length * 2);
            int o = s_overrideCount++ * 4;
            s_overrides[o] = value.X;
            s_overrides[o + 1] = value.Y;
            s_overrides[o + 2] = value.Z;
            s_overrides[o + 3] = value.W;
        }

        // Drops the values when none differs; otherwise the first value's index plus one.
        private static uint EndOverrides(int start, bool any)
        {
            // The returned index is biased by one so that 0 can mean no overrides. Example: values
            // written from index 5 return 6. When nothing differs, the count rolls back so the
            // values are overwritten.
            if (!any)
            {
                s_overrideCount = start;
                return 0;
            }
            s_overriddenInstances++;
            return (uint)(start + 1);
        }

        // Returns the number of instanced blocks added.
        private static long Renderables(MyRuntimeObjectsPool<MyActorComponent> pool)
        {
            // Only components whose exact type is the renderable component are taken. Derived
            // types in the pool are skipped.
            long clock = Stopwatch.GetTimestamp();
            int count = 0;
            foreach (var component in pool.Active)
            {
                if (component.GetType() != s_renderableType)
                    continue;
                if (count == s_renderableList.Length)
                {
                    Array.Resize(ref s_renderableList, count * 2);
                    Array.Resize(ref s_renderableCandidates, count * 2);
                }
                s_renderableList[count++] = component;
            }
            s_renderableVisits += count;
            clock = StepLap(3, clock);

            // The read step fills s_renderableCandidates. Renderable then consumes each candidate
            // on this thread, in list order.
            WalkWorkers.Run(count, s_readRenderables, s_parallel);
            clock = StepLap(4, clock);

            long blocks = 0;
            for (int i = 0; i < count; i++)
                blocks += Renderable(s_renderableList[i], ref s_renderableCandidates[i]);
            Array.Clear(s_renderableList, 0, count);
            Array.Clear(s_renderableCandidates, 0, count);
            StepLap(5, clock);
            return blocks;
        }

        // Runs on the render thread with what the workers read.
        private static int Renderable(object component, ref RenderableCandidate candidate)
        {
            // Resolves the mesh and its material variant, then adds either a bucket of instanced
            // blocks or one instance, with a skin when the proxy is skinned. It returns the number
            // of blocks added, which is 0 for a plain instance or when nothing is added.
            if (candidate.SkippedSkinned)
                s_skippedSkinned++;
            var proxies = candidate.Proxies;
            if (proxies == null)
                return 0;
            ref var proxy = ref candidate.Proxy;
            // LodMesh registers or revalidates the mesh. Handle 0 drops the renderable for this
            // frame.
            uint mesh = LodMesh(proxy.Mesh, proxies, false);
            if (mesh == 0)
                return 0;
            // The result is the base mesh when the component's current materials match the
            // registered ones.
            mesh = MaterialVariant(component, mesh, proxy.Mesh, proxies, candidate.MaterialKey);
            // Before the parts are seen, the proxy's own flag decides the mask: hidden in the main
            // view means shadows only.
            uint mask = (proxy.Flags & SkipInMainView) != 0 ? MaskShadow : MaskPrimary | MaskShadow;
            if (proxy.Instancing >= 0 && proxy.InstanceCount > 0)
            {
                // The bucket covers InstanceCount records starting at StartInstance of the
                // uploaded instancing record. A failed upload drops the renderable.
                uint instancing = Instancing(proxy.Instancing, candidate.InstancingData,
                                             candidate.InstancingCount, candidate.InstancingStride);
                if (instancing == 0)
                    return 0;
                AddBucket(mesh, instancing, proxy.StartInstance, proxy.InstanceCount, mask, ref candidate.Instance);
                return proxy.InstanceCount;
            }
            uint overrides = RenderableOverrides(proxy.Mesh, proxies, out bool visible, out bool hidden);
            // With at least one registered part, the mask follows the parts. Any visible part puts
            // the instance in both views, and only hidden parts keep it to shadows. With no
            // registered part, the proxy's flag stays in force.
            if (visible | hidden)
                mask = visible ? MaskPrimary | MaskShadow : MaskShadow;

            if (s_instanceCount == s_frameInstances.Length)
                Array.Resize(ref s_frameInstances, s_frameInstances.Length * 2);
            var instance = candidate.Instance;
            instance.Mesh = mesh;
            instance.Mask = mask;
            instance.Flags = visible & hidden ? InstanceHiddenParts : 0;
            instance.Overrides = overrides;
            s_frameInstances[s_instanceCount++] = instance;

            // AddSkin refers to the instance just added as s_instanceCount - 1, so it must run
            // after the append.
            if (proxy.Skinned && !AddSkin(proxy.Mesh, proxies))
            {
                s_instanceCount--;    // No posed part: the instance is left out.
                s_skippedSkinned++;
            }
            return 0;
        }

        // Parts with the same matrices and bone mapping share one palette.
        private static bool AddSkin(int meshIndex, object[] proxies)
        {
            // Builds one bone block for the renderable and one palette entry per registered part,
            // each entry being the offset of that part's bones within the block. Example: parts A
            // and B share matrix and mapping arrays, and part C has its own. This gives bones A at
            // 0 to n and C from n, with palettes [0, 0, n].
            int boneStart = s_boneCount;
            int paletteStart = s_paletteCount;
            int distinct = 0;
            ProxyState part = default;
            foreach (var proxy in proxies)
            {
                if (proxy == null)
                    continue;
                s_readProxy(proxy, ref part);
                if (!RegisteredPart(in part, meshIndex))
                    continue;
                var matrices = s_proxySkinning(proxy);
                var mapping = s_proxyBonesMapping(proxy);
                int start = -1;
                // Arrays are compared by reference, so equal contents in two different arrays
                // still produce a second palette.
                for (int i = 0; i < distinct && start < 0; i++)
                    if (s_paletteMatrices[i] == matrices && s_paletteMappings[i] == mapping)
                        start = s_paletteStarts[i];
                if (start < 0)
                {
                    // The start is relative to this renderable's block, not to the whole s_bones
                    // array.
                    start = s_boneCount - boneStart;
                    AppendBones(matrices, mapping);
                    if (distinct == s_paletteStarts.Length)
                    {
                        Array.Resize(ref s_paletteMatrices, distinct * 2);
                        Array.Resize(ref s_paletteMappings, distinct * 2);
                        Array.Resize(ref s_paletteStarts, distinct * 2);
                    }
                    s_paletteMatrices[distinct] = matrices;
                    s_paletteMappings[distinct] = mapping;
                    s_paletteStarts[distinct++] = start;
                }
                if (s_paletteCount == s_palettes.Length)
                    Array.Resize(ref s_palettes, s_palettes.Length * 2);
                s_palettes[s_paletteCount++] = (uint)start;
            }
            // Cleared so that the scratch holds no references to game arrays after the call.
            Array.Clear(s_paletteMatrices, 0, distinct);
            Array.Clear(s_paletteMappings, 0, distinct);
            int bones = s_boneCount - boneStart;
            // No bones means every part had null matrices. The counts roll back and the caller
            // drops the instance.
            if (bones == 0)
            {
                s_boneCount = boneStart;
                s_paletteCount = paletteStart;
                return false;
            }
            if (s_skinCount == s_frameSkins.Length)
                Array.Resize(ref s_frameSkins, s_frameSkins.Length * 2);
            // The skin points at the instance appended just before, plus its own ranges of bones
            // and palettes.
            s_frameSkins[s_skinCount++] = new RtSkin
            {
                Instance = unchecked((uint)(s_instanceCount - 1)),
                FirstBone = unchecked((uint)boneStart), BoneCount = unchecked((uint)bones),
                FirstPalette = unchecked((uint)paletteStart), PaletteCount = unchecked((uint)(s_paletteCount - paletteStart))
            };
            return true;
        }

        // The game's own palette: the weight table's index remaps through the setup's mapping.
        private static void AppendBones(Matrix[] matrices, int[] mapping)
        {
            // A null matrix array appends nothing. Without a mapping, up to 60 matrices are taken
            // in order. With a mapping, entry i selects matrices[mapping[i]], and an index out of
            // range gives the identity. Each bone is stored as its first three rows, 12 floats.
            if (matrices == null)
                return;
            int count = mapping != null ? mapping.Length : Math.Min(60, matrices.Length);
            // The array grows to the larger of double its size and what this call needs, so one
            // large mapping never overflows it.
            if ((s_boneCount + count) * 12 > s_bones.Length)
                Array.Resize(ref s_bones, Math.Max(s_bones.Length * 2, (s_boneCount + count) * 12));
            for (int i = 0; i < count; i++)
            {
                int bone = mapping != null ? mapping[i] : i;
                var m = bone >= 0 && bone < matrices.Length ? matrices[bone] : Matrix.Identity;
                int o = s_boneCount++ * 12;
                s_bones[o] = m.M11; s_bones[o + 1] = m.M12; s_bones[o + 2] = m.M13; s_bones[o + 3] = m.M14;
                s_bones[o + 4] = m.M21; s_bones[o + 5] = m.M22; s_bones[o + 6] = m.M23; s_bones[o + 7] = m.M24;
                s_bones[o + 8] = m.M31; s_bones[o + 9] = m.M32; s_bones[o + 10] = m.M33; s_bones[o + 11] = m.M34;
            }
        }

        // Sent only when either cubemap changes.
        private static void SendEnvironment()
        {
            // A missing probe or cubemap counts as a zero pointer, so a change to or from zero is
            // sent as well.
            var probe = s_environmentProbe();
            IntPtr far = IntPtr.Zero;
            IntPtr close = IntPtr.Zero;
            if (probe != null)
            {
                var farTexture = s_probeFar(probe);
                var closeTexture = s_probeClose(probe);
                far = farTexture != null ? s_resourceOf(farTexture)?.NativePointer ?? IntPtr.Zero : IntPtr.Zero;
                close = closeTexture != null ? s_resourceOf(closeTexture)?.NativePointer ?? IntPtr.Zero : IntPtr.Zero;
            }
            if (far == s_environmentFar && close == s_environmentClose)
                return;
            s_environmentFar = far;
            s_environmentClose = close;
            NativeApi.RtSetEnvironment(far, close);
        }

        // Registers a model LOD once, and again when its vertex buffer changes.
        private static unsafe uint ModelMesh(object lod, out MeshEntry found)
        {
            // Validated limits the buffer check to once per LOD per frame, and later instances of
            // the same LOD that frame get the cached handle. When VB0 is a different object, the
            // old registration and its variants are released and the LOD is registered anew.
            found = null;
            object vb0 = null;
            if (s_modelMeshes.TryGetValue(lod, out var cached))
            {
                cached.LastSeen = s_frame;
                if (cached.Validated == s_frame)
                {
                    found = cached;
                    return cached.Handle;
                }
                cached.Validated = s_frame;
                vb0 = s_lodVb0(lod);
                if (vb0 == cached.Vb0)
                {
                    // Same buffers: only the part slots are read again.
                    RefreshPartSlots(cached, lod);
                    found = cached;
                    return cached.Handle;
                }
                Release(cached);
                s_modelMeshes.Remove(lod);
            }

            // Reuses the VB0 already read by the check above, when there was one.
            vb0 = vb0 ?? s_lodVb0(lod);
            var vb1 = s_lodVb1(lod);
            var ib = s_lodIb(lod);
            var v0 = vb0 != null ? s_bufferNative(vb0) : null;
            var i0 = ib != null ? s_bufferNative(ib) : null;
            // Both native buffers are required. Nothing is cached on failure, so the LOD is tried
            // again on every call.
            if (v0 == null || i0 == null)
                return 0;
            var v1 = vb1 != null ? s_bufferNative(vb1) : null;

            // materials gets one handle per kept part in part order. Register stores it as the
            // entry's authored materials, which VariantOf compares against.
            int partCount = 0;
            var materials = new List<uint>();
            var parts = s_lodGbufferParts(lod);
            if (parts != null)
                foreach (var part in parts)
                {
                    int technique = s_partTechnique(part);
                    if (!ModelPart(part, technique))
                        continue;
                    // Material flag 1 marks an alpha-tested technique.
                    uint material = Material(s_partTextures(part), Masked(technique) ? 1u : 0u);
                    AddPart(ref partCount, s_partIndexStart(part), s_partIndexCount(part), 0, technique,
                        s_partDoubleSided(part), material);
                    materials.Add(material);
                }
            // Kind 0 marks a model LOD. Its vertex and index counts come from the element counts
            // of the buffers themselves.
            var desc = new RtMeshDesc
            {
                Size = unchecked((uint)sizeof(RtMeshDesc)), PositionFormat = 0,
                VertexStride = unchecked((uint)s_bufferStride(vb0)), VertexCount = unchecked((uint)s_bufferElements(vb0)),
                VertexBuffer = v0.NativePointer,
                AttributeBuffer = v1?.NativePointer ?? IntPtr.Zero, AttributeStride = unchecked((uint)(v1 != null ? s_bufferStride(vb1) : 0)),
                IndexFormat = unchecked((uint)s_indexFormat(ib)), IndexBuffer = i0.NativePointer, IndexCount = unchecked((uint)s_bufferElements(ib)),
                Kind = 0
            };
            var entry = Register(ref desc, partCount, vb0);
            entry.Materials = materials.ToArray();
            // Slots are read after registration so the entry is complete before it is cached.
            RefreshPartSlots(entry, lod);
            s_modelMeshes[lod] = entry;
            found = entry;
            return entry.Handle;
        }

        private static bool ModelPart(object part, int technique)
        {
            // The filter shared by ModelMesh and ResolveSkinnedMesh. RefreshPartSlots applies the
            // same test to values read through PartReader.
            return !Unmirrored(technique) && s_partIndexCount(part) > 0 && s_partIndexStart(part) >= 0;
        }

        // The mesh variant with a skinned model instance's own textures, cached per LOD.
        private static uint SkinnedModelMesh(object modelInstance, int lodIndex, object lod, uint mesh)
        {
            // Consecutive calls for the same instance, LOD and mesh within one frame skip every
            // lookup.
            if (modelInstance == s_lastSkinned && lodIndex == s_lastSkinnedLod && mesh == s_lastSkinnedMesh)
                return s_lastSkinnedHandle;
            // Array.Resize on a null array creates one. Example: with no entry yet and lodIndex 2,
            // a three-slot array is created and stored.
            if (!s_skinnedModels.TryGetValue(modelInstance, out var lodEntries) || lodIndex >= lodEntries.Length)
            {
                Array.Resize(ref lodEntries, Math.Max(lodIndex + 1, lodEntries != null ? lodEntries.Length : 0));
                s_skinnedModels[modelInstance] = lodEntries;
            }
            var cached = lodEntries[lodIndex];
            // A cached variant is resolved again when it is missing or the base mesh changed. At
            // most once per frame, it is also resolved again when its bound textures no longer
            // match.
            if (cached == null || cached.Mesh != mesh || (cached.LastSeen != s_frame && !StillBound(modelInstance, lodIndex, cached)))
            {
                // Counted only when the mesh is the same, meaning the textures bound on the
                // instance changed.
                if (cached != null && cached.Mesh == mesh)
                    s_skinnedRebinds++;
                cached = ResolveSkinnedMesh(modelInstance, lodIndex, lod, mesh);
                lodEntries[lodIndex] = cached;
            }
            cached.LastSeen = s_frame;
            s_lastSkinned = modelInstance;
            s_lastSkinnedLod = lodIndex;
            s_lastSkinnedMesh = mesh;
            s_lastSkinnedHandle = cached.Handle;
            return cached.Handle;
        }

        private static SkinnedLodEntry ResolveSkinnedMesh(object modelInstance, int lodIndex, object lod, uint mesh)
        {
            // Starts as the base mesh and is returned that way when the LOD instance, the part
            // list or a current registration with materials is missing. Parts then stays null, and
            // StillBound treats the entry as unchanged.
            var skin = new SkinnedLodEntry { Mesh = mesh, Handle = mesh };
            var own = LodInstance(modelInstance, lodIndex);
            var parts = s_lodGbufferParts(lod);
            if (own == null || parts == null || !s_modelMeshes.TryGetValue(lod, out var entry)
                || entry.Handle != mesh || entry.Materials == null)
            {
                return skin;
            }
            var slots = new List<int>();
            var bound = new List<object>();
            int variant = 0;
            // Parts keep their index in the LOD's part list for BoundTextures. variant counts only
            // registered parts, so s_variantMaterials lines up with entry.Materials.
            for (int part = 0; part < parts.Count; part++)
            {
                var instance = parts[part];
                int technique = s_partTechnique(instance);
                if (!ModelPart(instance, technique))
                    continue;
                var textures = BoundTextures(own, part);
                slots.Add(part);
                // AddRange copies the four references out of the shared buffer before it is
                // reused, so Bound holds four entries per part.
                bound.AddRange(textures);
                if (variant == s_variantMaterials.Length)
                    Array.Resize(ref s_variantMaterials, variant * 2);
                s_variantMaterials[variant++] = Material(textures, Masked(technique) ? 1u : 0u);
            }
            skin.Handle = VariantOf(entry, mesh, variant);
            skin.Parts = slots.ToArray();
            skin.Bound = bound.ToArray();
            return skin;
        }

        private static object LodInstance(object modelInstance, int lodIndex)
        {
            // Null when the model instance has no LOD instances or fewer than lodIndex + 1.
            var own = s_modelInstanceLods(modelInstance);
            return own != null && lodIndex < own.Length ? own[lodIndex] : null;
        }

        // One reused buffer: four slots aligned with setup order, the last resolving to the alphamask.
        private static readonly object[] s_boundTextures = new object[4];
        private static object[] BoundTextures(object lodInstance, int part)
        {
            // The same array is returned on every call, so a caller must use or copy it before
            // calling again. Example: Srvs of length 3 with no alphamask gives slots 0 to 2 from
            // Srvs and null in slot 3.
            var srvs = s_lodInstanceSrvs(lodInstance, part);
            for (int slot = 0; slot < 3; slot++)
                s_boundTextures[slot] = srvs != null && slot < srvs.Length ? srvs[slot] : null;
            s_boundTextures[3] = s_lodInstanceAlphamask(lodInstance, part)
                ?? (srvs != null && srvs.Length > 3 ? srvs[3] : null);
            return s_boundTextures;
        }

        private static bool StillBound(object modelInstance, int lodIndex, SkinnedLodEntry cached)
        {
            if (cached.Parts == null)
                return true;    // Nothing was bound to detect a change in.
            var own = LodInstance(modelInstance, lodIndex);
            if (own == null)
                return true;
            // Each slot is compared by reference with what was captured when the variant was
            // resolved. A different object in any slot returns false.
            for (int part = 0; part < cached.Parts.Length; part++)
            {
                var textures = BoundTextures(own, cached.Parts[part]);
                for (int slot = 0; slot < 4; slot++)
                    if (textures[slot] != cached.Bound[part * 4 + slot])
                        return false;
            }
            return true;
        }

        // Registers a LOD mesh once, and again when its vertex buffer changes or a part became hideable.
        private static unsafe uint LodMesh(int index, object[] proxies, bool voxel)
        {
            // Stale skips the buffer check and forces a new registration, counted in
            // s_reregistered. Otherwise the same once-per-frame VB0 check as in ModelMesh applies.
            object vb0 = null;
            if (s_lodMeshes.TryGetValue(index, out var cached))
            {
                cached.LastSeen = s_frame;
                if (!cached.Stale)
                {
                    if (cached.Validated == s_frame)
                        return cached.Handle;
                    cached.Validated = s_frame;
                    vb0 = s_meshVb0(index);
                    if (vb0 == cached.Vb0)
                        return cached.Handle;
                }
                else
                {
                    s_reregistered++;
                }
                Release(cached);
                s_lodMeshes.Remove(index);
            }

            vb0 = vb0 ?? s_meshVb0(index);
            var vb1 = s_meshVb1(index);
            var ib = s_meshIb(index);
            var v0 = vb0 != null ? s_bufferNative(vb0) : null;
            var i0 = ib != null ? s_bufferNative(ib) : null;
            int vertices = s_meshVertices(index);
            int indices = s_meshIndices(index);
            // The -1 fallbacks of the count getters also fail this test.
            if (v0 == null || i0 == null || vertices <= 0 || indices <= 0)
                return 0;
            var v1 = vb1 != null ? s_bufferNative(vb1) : null;

            int partCount = 0;
            uint[] materials = null;
            bool[] hideableFlags = null;
            // A voxel mesh is one part covering all its indices, with technique 0, single-sided
            // and material 0.
            if (voxel)
            {
                AddPart(ref partCount, 0, indices, 0, 0, false, 0);
            }
            else
            {
                var walked = new ProxyState();
                var materialsWalked = new List<uint>();
                var hideableWalked = new List<bool>();
                // Hideable parts are numbered by registered part. That number is
                // materialsWalked.Count at the moment the part is added.
                s_hideableParts.TryGetValue(index, out var hideableParts);
                foreach (var proxy in proxies)
                {
                    if (proxy == null)
                        continue;
                    s_readProxy(proxy, ref walked);
                    if (!RegisteredPart(in walked, index))
                        continue;
                    uint material = Material(s_proxyTextures(walked.MaterialProxy), PartMaterialFlags(in walked));
                    // A part once walked hidden stays hideable.
                    bool hidden = (walked.Flags & SkipInMainView) != 0 ||
                                  (hideableParts != null && hideableParts.Contains(materialsWalked.Count));
                    AddPart(ref partCount, walked.StartIndex, walked.IndexCount, walked.BaseVertex, walked.Technique,
                        walked.DoubleSided, material, hideable: hidden);
                    materialsWalked.Add(material);
                    hideableWalked.Add(hidden);
                }
                materials = materialsWalked.ToArray();
                hideableFlags = hideableWalked.ToArray();
            }
            // The bones flag comes from the mesh's vertex layout and is never set for voxels.
            bool bones = !voxel && s_layoutBones(s_meshLayout(index));
            // Kind is 1 for a LOD mesh and 2 for a voxel mesh. Voxels also use PositionFormat 1,
            // and the vertex and index counts come from the mesh info, not from the buffers.
            var desc = new RtMeshDesc
            {
                Size = unchecked((uint)sizeof(RtMeshDesc)),
                PositionFormat = voxel ? 1u : 0u,
                VertexStride = unchecked((uint)s_bufferStride(vb0)), VertexCount = unchecked((uint)vertices),
                VertexBuffer = v0.NativePointer,
                AttributeBuffer = v1?.NativePointer ?? IntPtr.Zero, AttributeStride = unchecked((uint)(v1 != null ? s_bufferStride(vb1) : 0)),
                IndexFormat = unchecked((uint)s_indexFormat(ib)), IndexBuffer = i0.NativePointer, IndexCount = unchecked((uint)indices),
                Kind = voxel ? 2u : 1u, Flags = bones ? 1u : 0u
            };
            var entry = Register(ref desc, partCount, vb0);
            entry.Materials = materials;
            // Hideable records, per registered part, whether the part was registered hideable.
            // RenderableOverrides compares against it to detect a part that became hidden later.
            entry.Hideable = hideableFlags;
            s_lodMeshes[index] = entry;
            return entry.Handle;
        }

        private static bool Unmirrored(int technique)
        {
            // Example: TechniqueGlass gives true while mirrorTransparent is off. Every technique
            // gives false when it is on.
            if (!s_mirrorTransparent)
                return technique == TechniqueGlass || technique == TechniqueHolo
                    || (technique >= TechniqueAtmosphere && technique <= TechniqueShieldLit);
            return false;
        }

        private static bool Masked(int technique)
        {
            return technique == TechniqueAlphaMasked || technique == TechniqueAlphaMaskedSingleSided || technique == TechniqueDecalCutout;
        }

        // Extra part flags for the decal techniques.
        private static uint DecalFlags(int technique)
        {
            // Bits combined into a part's flags by AddPart, alongside the masked, double-sided and
            // hideable bits. Every other technique adds none.
            if (technique == TechniqueDecalCutout)
                return 32;
            if (technique == TechniqueDecalNoPremult)
                return 8;
            if (technique == TechniqueDecal)
                return 24;
            return 0;
        }

        private static bool RegisteredPart(in ProxyState proxy, int meshIndex)
        {
            // The part filter for renderable proxies: the proxy must belong to this mesh index and
            // pass the same technique and index test as model parts. LodMesh, RenderableOverrides,
            // AddSkin and ResolveVariant all use it, which keeps their part orders aligned.
            return proxy.Mesh == meshIndex && !Unmirrored(proxy.Technique) && proxy.IndexCount > 0 && proxy.StartIndex >= 0;
        }

        private static uint PartMaterialFlags(in ProxyState proxy)
        {
            // Flag 1 for alpha-tested techniques and flag 2 for metalness-colorable proxies. The
            // same bits go into the material cache key.
            return (Masked(proxy.Technique) ? 1u : 0u) | ((proxy.Flags & MetalnessColorableFlag) != 0 ? 2u : 0u);
        }

        // The variant of the mesh with a renderable's current materials, cached per component.
        private static uint MaterialVariant(object component, uint mesh, int meshIndex, object[] proxies, ulong key)
        {
            // Entries are keyed by component identity. The variant is resolved again only when the
            // LOD mesh handle or the material key changes, so an unchanged renderable costs one
            // lookup per frame.
            if (!s_renderables.TryGetValue(component, out var entry))
            {
                entry = new RenderableEntry();
                s_renderables[component] = entry;
            }
            entry.LastSeen = s_frame;
            if (entry.Handle != 0 && entry.Mesh == mesh && entry.Key == key)
                return entry.Handle;
            entry.Mesh = mesh;
            entry.Key = key;
            entry.Handle = ResolveVariant(mesh, meshIndex, proxies);
            return entry.Handle;
        }

        // An FNV-1a hash of the material proxies of the mesh's mirrored parts.
        private static ulong MaterialKey(int meshIndex, object[] proxies)
        {
            // Parts are filtered by mesh index and technique only. Each material index is folded
            // in walk order, so the same materials in another order give another key.
            const ulong prime = 1099511628211ul;
            ulong fold = 14695981039346656037ul;
            PartKeyState part = default;
            foreach (var proxy in proxies)
            {
                if (proxy == null)
                    continue;
                s_readPartKey(proxy, ref part);
                if (part.Mesh != meshIndex || Unmirrored(part.Technique))
                    continue;
                fold = (fold ^ (uint)part.MaterialProxy) * prime;
            }
            return fold;
        }

        // Handles per registered part, in walk order - a value: identical materials share one variant.
        private static uint ResolveVariant(uint mesh, int meshIndex, object[] proxies)
        {
            // Returns the base mesh when the LOD mesh is not registered under this handle or has
            // no materials.
            if (!s_lodMeshes.TryGetValue(meshIndex, out var entry) || entry.Handle != mesh || entry.Materials == null)
                return mesh;
            int count = 0;
            ProxyState proxy = default;
            foreach (var walked in proxies)
            {
                if (walked == null)
                    continue;
                s_readProxy(walked, ref proxy);
                if (!RegisteredPart(in proxy, meshIndex))
                    continue;
                if (count == s_variantMaterials.Length)
                    Array.Resize(ref s_variantMaterials, count * 2);
                s_variantMaterials[count++] = Material(s_proxyTextures(proxy.MaterialProxy), PartMaterialFlags(in proxy));
            }
            return VariantOf(entry, mesh, count);
        }

        // The base mesh when the materials are the authored ones or no variant could be created.
        private static uint VariantOf(MeshEntry entry, uint mesh, int count)
        {
            // Example: entry.Materials [7, 9] and walked materials [7, 12] differ at part 1, so
            // the key "7,12" is looked up in entry.Variants and created natively if missing. A
            // count mismatch returns the base mesh. A native failure of 0 is cached as well, so it
            // is not retried until the entry is released.
            if (count != entry.Materials.Length)
                return mesh;
            bool same = true;
            for (int i = 0; i < count && same; i++)
                same = s_variantMaterials[i] == entry.Materials[i];
            if (same)
                return mesh;
            string key = string.Join(",", s_variantMaterials.Take(count));
            if (entry.Variants == null)
                entry.Variants = new Dictionary<string, uint>(StringComparer.Ordinal);
            if (!entry.Variants.TryGetValue(key, out uint handle))
            {
                handle = NativeApi.RtMeshVariant(mesh, s_variantMaterials, count);
                entry.Variants[key] = handle;
                s_variantsCreated++;
            }
            return handle == 0 ? mesh : handle;
        }

        // One native material per set of slot textures and flags.
        internal static uint Material(object[] textures, uint flags)
        {
            // Each of the four slots becomes a file path for a file texture, a native pointer for
            // a generated texture, or nothing; any other texture type counts as empty. Example:
            // flags 1 with a file texture only in slot 0 gives "1|", then the path, then "|||".
            // Handles are cached by this key.
            for (int i = 0; i < 4; i++)
            {
                var texture = textures != null && i < textures.Length ? textures[i] : null;
                s_paths[i] = null;
                s_rendered[i] = IntPtr.Zero;
                if (texture == null)
                    continue;
                if (s_fileTextureType.IsInstanceOfType(texture))
                    s_paths[i] = s_texturePath(texture);
                else if (s_generatedTextureType.IsInstanceOfType(texture))
                    s_rendered[i] = s_textureResource(texture)?.NativePointer ?? IntPtr.Zero;
            }
            // Path or native pointer by slot.
            string key = flags + "|" + SlotKey(0) + "|" + SlotKey(1) + "|" + SlotKey(2) + "|" + SlotKey(3);
            if (!s_materials.TryGetValue(key, out uint handle))
            {
                handle = NativeApi.RtMaterialCreate(flags, s_paths[0], s_paths[1], s_paths[2], s_paths[3], s_rendered);
                s_materials[key] = handle;
                s_materialsCreated++;
            }
            return handle;
        }

        private static string SlotKey(int slot)
        {
            // The "#" prefix and hexadecimal pointer keep a pointer key apart from a path key.
            return s_rendered[slot] != IntPtr.Zero ? "#" + s_rendered[slot].ToInt64().ToString("X") : s_paths[slot];
        }

        private static void AddPart(ref int count, int indexStart, int indexCount, int baseVertex, int technique, bool doubleSided,
            uint material, bool hideable = false)
        {
            // Parts with no indices or a negative start are dropped, so count covers only the kept
            // parts. Flags: 1 for masked, 2 for double-sided, 4 for hideable, plus DecalFlags.
            if (indexCount <= 0 || indexStart < 0)
                return;
            if (count == s_parts.Length)
                Array.Resize(ref s_parts, s_parts.Length * 2);
            s_parts[count++] = new RtMeshPart
            {
                IndexStart = unchecked((uint)indexStart), IndexCount = unchecked((uint)indexCount), BaseVertex = baseVertex,
                Flags = (Masked(technique) ? 1u : 0u) | (doubleSided ? 2u : 0u) | (hideable ? 4u : 0u) | DecalFlags(technique),
                Material = material
            };
        }

        // A mesh with no parts is not created; its entry then holds handle 0.
        private static MeshEntry Register(ref RtMeshDesc desc, int partCount, object vb0)
        {
            // Register sets the entry's LastSeen and Validated to the current frame, so the
            // caller's next check in the same frame finds it current.
            uint handle = partCount > 0 ? NativeApi.RtMeshCreate(ref desc, s_parts, partCount) : 0u;
            if (handle != 0)
                s_registered++;
            else
                s_refused++;
            return new MeshEntry { Handle = handle, Vb0 = vb0, LastSeen = s_frame, Validated = s_frame };
        }

        private static void Release(MeshEntry entry)
        {
            // Released lets a candidate still holding this entry see that it is out of date.
            // Variants are released before the base handle, and s_released counts only base
            // handles.
            entry.Released = true;
            if (entry.Variants != null)
            {
                foreach (uint variant in entry.Variants.Values)
                    if (variant != 0)
                        NativeApi.RtMeshRelease(variant);
                entry.Variants = null;
            }
            if (entry.Handle != 0)
            {
                NativeApi.RtMeshRelease(entry.Handle);
                s_released++;
            }
        }

        private static uint Instancing(int index, byte[] data, int count, int stride)
        {
            // Only 64- and 32-byte records are accepted. count is clamped to the whole records the
            // data holds: 6400 bytes at stride 64 allow at most 100.
            if (data == null || (stride != 64 && stride != 32))
                return 0;
            count = Math.Min(count, data.Length / stride);
            // A dirty mark is consumed here and forces an upload even when the array and count are
            // unchanged.
            bool cellSwap = s_dirtyInstancings.Remove(index);
            if (!s_instancings.TryGetValue(index, out var entry))
            {
                entry = new InstancingEntry();
                s_instancings[index] = entry;
                cellSwap = true;
            }
            entry.LastSeen = s_frame;
            // An upload also happens for a new entry, an earlier failure (handle 0), another data
            // array, or another count.
            if (cellSwap || entry.Handle == 0 || entry.Data != data || entry.Count != count)
            {
                // The previous handle is passed so the native side can update it in place. The
                // returned handle replaces it.
                entry.Handle = NativeApi.RtInstancingUpdate(entry.Handle, data, count, stride);
                entry.Data = data;
                entry.Count = count;
                s_recordUploads++;
            }
            return entry.Handle;
        }

        private static void AddInstance(uint mesh, uint mask, uint id, in MatrixD world, Vector3 keyColor, uint flags, float keyW = 0, uint overrides = 0)
        {
            // Appends one instance filled by FillInstance from a world matrix and key color, then
            // sets its mesh and overrides, doubling the array when it is full.
            if (s_instanceCount == s_frameInstances.Length)
                Array.Resize(ref s_frameInstances, s_frameInstances.Length * 2);
            ref var instance = ref s_frameInstances[s_instanceCount++];
            FillInstance(ref instance, mask, id, in world, keyColor, flags, keyW);
            instance.Mesh = mesh;
            instance.Overrides = overrides;
        }

        private static void Evict()
        {
            // Example: at frame 1200 the threshold is 600, so entries last seen before frame 600
            // go. Keys are copied with ToList before any removal.
            int threshold = s_frame - EvictAfterFrames;
            foreach (var key in s_modelMeshes.Where(pair => pair.Value.LastSeen < threshold).Select(pair => pair.Key).ToList())
            {
                Release(s_modelMeshes[key]);
                s_modelMeshes.Remove(key);
            }
            foreach (var key in s_lodMeshes.Where(pair => pair.Value.LastSeen < threshold).Select(pair => pair.Key).ToList())
            {
                Release(s_lodMeshes[key]);
                s_lodMeshes.Remove(key);
            }
            foreach (var key in s_renderables.Where(pair => pair.Value.LastSeen < threshold).Select(pair => pair.Key).ToList())
            {
                // Renderable entries own no native handle. Their handle is the base mesh or a
                // variant held in a MeshEntry and released with it.
                s_renderables.Remove(key);
            }
            foreach (var key in s_instancings.Where(pair => pair.Value.LastSeen < threshold).Select(pair => pair.Key).ToList())
            {
                if (s_instancings[key].Handle != 0)
                    NativeApi.RtInstancingRelease(s_instancings[key].Handle);
                s_instancings.Remove(key);
            }
            // Skinned LOD entries likewise hold only handles owned by model mesh entries. Old
            // slots are set to null, and a model instance with no slot left is dropped.
            foreach (var key in s_skinnedModels.Keys.ToList())
            {
                var lods = s_skinnedModels[key];
                bool any = false;
                for (int slot = 0; slot < lods.Length; slot++)
                {
                    if (lods[slot] != null && lods[slot].LastSeen < threshold)
                        lods[slot] = null;
                    any |= lods[slot] != null;
                }
                if (!any)
                    s_skinnedModels.Remove(key);
            }
        }

        private static void Report()
        {
            // Window averages divide by ReportFrames. Draw times divide by the frame clock's
            // count, at least 1. Afterwards every window counter is reset, and the lamp and decal
            // mirrors report over the same frames.
            const double frames = ReportFrames;
            double toMs = 1000.0 / Stopwatch.Frequency;
            Log.Info($"Scene mirror: walk {s_ticks * toMs / frames:F3} ms avg / {s_maxTicks * toMs:F3} max; per frame "
                + $"{s_instanceSum / frames:F0} instances, {s_bucketSum / frames:F0} block buckets with {s_blockSum / frames:F0} blocks; "
                + $"meshes known: {s_modelMeshes.Count} models, {s_lodMeshes.Count} LOD meshes; this window {s_registered} registered ({s_materials.Count} materials, {s_materialsCreated} new; "
                + $"{s_variantsCreated} new material variants), "
                + $"{s_refused} refused, {s_released} released, {s_recordUploads} block-record uploads, "
                + $"{s_skinSum / frames:F1} skinned renderables posed per frame ({s_skinBoneSum / frames:F0} bones; "
                + $"{s_skippedSkinned} left out this window), "
                + $"{s_overriddenInstances / frames:F0} instances with their own part colors or emissivity per frame "
                + $"({s_hiddenPartInstances / frames:F0} with parts hidden in the main view; {s_reregistered} meshes "
                + $"registered anew for them), {s_skinnedInstances / frames:F0} model instances with a skin's textures "
                + $"per frame ({s_skinnedModels.Count} skinned model instances known, {s_skinnedRebinds} LODs bound anew as textures "
                + $"streamed).");
            string phases = string.Join(", ",
                new[] { "model instances", "renderables", "voxel cells", "native submits", "lamps", "decals", "the rest" }
                    .Select((name, i) => $"{name} {s_phaseTicks[i] * toMs / frames:F3}"));
            string steps = string.Join(", ", Steps.Select((name, i) => $"{name} {s_stepTicks[i] * toMs / frames:F3}"));
            // Collection counts are cumulative, so the window's figure is the difference from the
            // counts saved at the last report.
            var collections = new[] { GC.CollectionCount(0), GC.CollectionCount(1), GC.CollectionCount(2) };
            string garbage = $"{collections[0] - s_collections[0]} gen0, {collections[1] - s_collections[1]} gen1, "
                + $"{collections[2] - s_collections[2]} gen2";
            s_collections = collections;
            string threads = s_parallel ? $"{WalkWorkers.Count} worker threads and the render thread" : "the render thread";
            Log.Info($"Scene mirror: walk by phase per frame (ms): {phases}; {s_modelVisits / frames:F0} model instances and "
                + $"{s_renderableVisits / frames:F0} renderables walked, read on {threads}; by step: {steps}. Frames "
                + $"{s_frameClock.AverageMs:F2} ms apart on average; the game's DrawGameScene (the gate inside it) "
                + $"{s_drawTicks * toMs / Math.Max(1, s_frameClock.Count):F2} ms avg / {s_drawMaxTicks * toMs:F1} max. "
                + $"Garbage collections over the window: {garbage}.");
            s_frameClock.Restart();
            s_drawTicks = s_drawMaxTicks = 0;
            Array.Clear(s_phaseTicks, 0, s_phaseTicks.Length);
            Array.Clear(s_stepTicks, 0, s_stepTicks.Length);
            s_modelVisits = s_renderableVisits = 0;

            s_overriddenInstances = s_blockSum = s_bucketSum = s_instanceSum = s_maxTicks = s_ticks = 0;
            s_skinnedInstances = s_skinBoneSum = s_skinSum = s_reregistered = s_hiddenPartInstances = 0;
            s_skinnedRebinds = s_materialsCreated = s_skippedSkinned = s_recordUploads = s_released = s_refused = s_registered = 0;
            s_variantsCreated = 0;
            LampMirror.Report(frames);
            DecalMirror.Report(frames);
        }

        /// <summary>
        /// One native mesh registration. Vb0 is compared by reference to detect a rebuild,
        /// Validated is the frame of the last check, and LastSeen the frame of last use for Evict.
        /// Materials, PartSlots and Hideable hold one element per registered part, in part order.
        /// Variants maps a comma-joined list of material handles to a native variant.
        /// </summary>
        private sealed class MeshEntry
        {
            public uint Handle;
            public object Vb0;
            public int LastSeen;
            public int Validated;
            public bool Released;
            public uint[] Materials;
            public int[] PartSlots;
            public int PartCount;
            public bool AnyPartSlots;
            public bool[] Hideable;
            public bool Stale;
            public Dictionary<string, uint> Variants;
        }

        /// <summary>
        /// Mesh and Key are the inputs the Handle was resolved from. A change to either makes
        /// MaterialVariant resolve it again.
        /// </summary>
        private sealed class RenderableEntry
        {
            public uint Mesh;
            public ulong Key;
            public uint Handle;
            public int LastSeen;
        }

        /// <summary>
        /// Data is compared by reference, so new contents written into the same array with the same
        /// count are uploaded only when the index is marked dirty.
        /// </summary>
        private sealed class InstancingEntry
        {
            public uint Handle;
            public byte[] Data;
            public int Count;
            public int LastSeen;
        }

        /// <summary>
        /// Mesh is the base handle the variant was made from. Bound holds four texture references
        /// per element of Parts, in slot order.
        /// </summary>
        private sealed class SkinnedLodEntry
        {
            public uint Mesh;
            public uint Handle;
            public int LastSeen;
            public int[] Parts;
            public object[] Bound;
        }

        /// <summary>
        /// Compares by reference identity, so game objects that override Equals or GetHashCode are
        /// still kept apart as separate keys.
        /// </summary>
        private sealed class ReferenceComparer : IEqualityComparer<object>
        {
            public new bool Equals(object x, object y)
            {
                return x == y;
            }

            public int GetHashCode(object obj)
            {
                return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(obj);
            }
        }

        internal delegate void InstanceReader(object instance, ref InstanceState state);

        internal struct InstanceState
        {
            public object Owner;
            public object Model;
            public int Lod;
            public int ExplicitState;
            public bool Dummy;
            public bool GBuffer;
            public bool Depth;
            public HalfVector4 KeyColor;
            public bool MetalnessColorable;
        }

        /// <summary>
        /// Filled in the read step. A null Lod skips the instance, and Own is the skinned model
        /// instance or null. Entry is a MeshEntry found while reading. Instance is copied and given
        /// its mesh and overrides in ModelInstances.
        /// </summary>
        private struct ModelCandidate
        {
            public object Lod;
            public object Own;
            public MeshEntry Entry;
            public int LodIndex;
            public RtInstance Instance;
        }

        internal delegate void PartKeyReader(object proxy, ref PartKeyState state);

        /// <summary>
        /// Only the fields MaterialKey hashes, read through s_readPartKey.
        /// </summary>
        internal struct PartKeyState
        {
            public int Mesh;
            public int Technique;
            public int MaterialProxy;
        }

        internal delegate void PartReader(object parts, int index, ref PartState state);

        internal struct PartState
        {
            public int Technique;
            public int IndexCount;
            public int IndexStart;
            public int MaterialOffset;
        }

        internal delegate void ProxyReader(object proxy, ref ProxyState state);

        /// <summary>
        /// Filled through s_readProxy. Mesh and Instancing are game indices, and MaterialProxy
        /// indexes the material proxy pool. ColorMul and Emissive become one override value per
        /// registered part.
        /// </summary>
        internal struct ProxyState
        {
            public int Mesh;
            public int Instancing;
            public int InstanceCount;
            public int StartInstance;
            public int Flags;
            public bool Skinned;
            public int Technique;
            public int IndexCount;
            public int StartIndex;
            public int BaseVertex;
            public bool DoubleSided;
            public int MaterialProxy;
            public Vector3 ColorMul;
            public float Emissive;
        }

        /// <summary>
        /// Filled in the read step and consumed by Renderable. Null Proxies drops the renderable.
        /// The instancing data, count and stride feed Instancing, and MaterialKey feeds
        /// MaterialVariant.
        /// </summary>
        private struct RenderableCandidate
        {
            public object[] Proxies;
            public ProxyState Proxy;
            public ulong MaterialKey;
            public bool SkippedSkinned;
            public byte[] InstancingData;
            public int InstancingCount;
            public int InstancingStride;
            public RtInstance Instance;
        }

        internal delegate void RenderableReader(object component, ref RenderableState state);

        /// <summary>
        /// Filled through s_readRenderable. Lods is the component's LOD array, and Lod its current
        /// index into it.
        /// </summary>
        internal struct RenderableState
        {
            public bool Standalone;
            public bool Built;
            public int Lod;
            public object[] Lods;
            public Vector3 KeyColor;
        }

        internal delegate void VoxelReader(object cell, ref VoxelState state);

        /// <summary>
        /// Filled through s_readVoxel: whether the cell's mesh is ready, and its mesh index.
        /// </summary>
        internal struct VoxelState
        {
            public bool Ready;
            public int Mesh;
        }
    }
}
