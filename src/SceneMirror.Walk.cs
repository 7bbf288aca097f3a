using System;
using System.Collections;
using System.Diagnostics;
using System.Reflection;
using VRage.Render.Scene;
using VRage.Render.Scene.Components;
using VRageMath;

namespace SpaceEngineers.RTHWAccel
{
    internal static partial class SceneMirror
    {
        /// <summary>
        /// The game's DrawGameScene as it was before the detour; the detour calls it every frame.
        /// </summary>
        private static unsafe delegate*<object, ref object, void> s_drawGameScene;
        // The proxy of a voxel cell, which holds the offset and scale its mesh's packed positions need.
        private static Func<object, object> s_voxelProxy;

        // The first errors of the walk are logged in full; later ones are only counted.
        private const int LoggedErrors = 10;

        /// <summary>
        /// The worker side of the model walk: reads each listed instance into its candidate. It only reads game
        /// objects and the mesh cache, so it may run on several threads at once.
        /// </summary>
        private static void ReadModels(int first, int end)
        {
            InstanceState state = default;
            for (int i = first; i < end; i++)
            {
                ref var candidate = ref s_modelCandidates[i];
                candidate = default(ModelCandidate);
                var instance = s_modelList[i];
                s_readInstance(instance, ref state);
                // Masks as the game draws the instance: the main view, the shadows, or both.
                uint mask = (state.GBuffer ? MaskPrimary : 0u) | (state.Depth ? MaskShadow : 0u);
                if (mask == 0 || state.Dummy || state.Model == null || !(state.Owner is MyActor actor) || !s_modelValid(state.Model))
                    continue;
                // An explicit LOD state, when the strategy holds one, wins over the current LOD.
                int lodIndex = state.ExplicitState >= 0 ? state.ExplicitState : state.Lod;
                var lods = s_modelLods(state.Model);
                if (lods == null || lodIndex < 0 || lodIndex >= lods.Count || lods[lodIndex] == null)
                    continue;
                candidate.Lod = lods[lodIndex];
                candidate.LodIndex = lodIndex;
                candidate.Own = s_skinnedModelInstance(instance);
                s_modelMeshes.TryGetValue(candidate.Lod, out candidate.Entry);
                var key = state.KeyColor.ToVector4();
                var world = actor.WorldMatrix;
                // Instance flag 1 marks an instance whose metalness takes its key colour.
                FillInstance(ref candidate.Instance, mask, actor.ID, in world, new Vector3(key.X, key.Y, key.Z),
                    state.MetalnessColorable ? 1u : 0u, key.W);
            }
        }

        /// <summary>
        /// The worker side of the renderable walk: the current LOD's proxies, the first one's state, the material
        /// key and the instancing records of each listed renderable.
        /// </summary>
        private static void ReadRenderables(int first, int end)
        {
            RenderableState state = default;
            for (int i = first; i < end; i++)
            {
                ref var candidate = ref s_renderableCandidates[i];
                candidate = default(RenderableCandidate);
                var component = (MyActorComponent)s_renderableList[i];
                var actor = component.Owner;
                if (actor == null || actor.IsDestroyed || !actor.IsVisible)
                    continue;
                s_readRenderable(component, ref state);
                // An unbuilt renderable, or one drawn as part of another, has nothing of its own to mirror.
                if (!state.Built || !state.Standalone || state.Lods == null || state.Lod < 0 || state.Lod >= state.Lods.Length
                    || state.Lods[state.Lod] == null)
                    continue;
                var proxies = s_lodProxies(state.Lods[state.Lod]);
                object lead = null;
                if (proxies != null)
                    foreach (var proxy in proxies)
                        if (proxy != null)
                        {
                            lead = proxy;
                            break;
                        }
                if (lead == null)
                    continue;
                s_readProxy(lead, ref candidate.Proxy);
                // A skinned mesh whose vertex layout carries no bones cannot be posed: it is left out.
                if (candidate.Proxy.Skinned && !s_layoutBones(s_meshLayout(candidate.Proxy.Mesh)))
                {
                    candidate.SkippedSkinned = true;
                    continue;
                }
                candidate.Proxies = proxies;
                candidate.MaterialKey = MaterialKey(candidate.Proxy.Mesh, proxies);
                if (candidate.Proxy.Instancing >= 0 && candidate.Proxy.InstanceCount > 0)
                {
                    candidate.InstancingData = s_instancingData(candidate.Proxy.Instancing);
                    candidate.InstancingCount = s_instancingCount(candidate.Proxy.Instancing);
                    candidate.InstancingStride = s_instancingStride(candidate.Proxy.Instancing);
                }
                var world = actor.WorldMatrix;
                FillInstance(ref candidate.Instance, MaskPrimary | MaskShadow, actor.ID, in world, state.KeyColor, 0u, 0f);
            }
        }

        /// <summary>
        /// A ready voxel cell: its LOD mesh as a voxel mesh, and an instance whose transform unpacks the mesh's
        /// positions with the cell's voxel offset and scale.
        /// </summary>
        private static bool VoxelCell(MyActorComponent component)
        {
            var actor = component.Owner;
            if (actor == null || actor.IsDestroyed || !actor.IsVisible)
                return false;
            VoxelState state = default;
            s_readVoxel(component, ref state);
            if (!state.Ready)
                return false;
            int lodMesh = s_lodMeshOf(state.Mesh);
            if (lodMesh < 0)
                return false;
            uint mesh = LodMesh(lodMesh, null, true);
            var proxy = s_voxelProxy(component);
            if (mesh == 0 || proxy == null)
                return false;
            Vector3 offset = s_proxyVoxelOffset(proxy), scale = s_proxyVoxelScale(proxy);
            // A position p of the mesh lies at p * scale + offset in the cell, so the rows are scaled and the
            // offset moves the translation.
            var world = actor.WorldMatrix;
            var local = world;
            local.M11 *= scale.X; local.M12 *= scale.X; local.M13 *= scale.X;
            local.M21 *= scale.Y; local.M22 *= scale.Y; local.M23 *= scale.Y;
            local.M31 *= scale.Z; local.M32 *= scale.Z; local.M33 *= scale.Z;
            local.M41 += offset.X * world.M11 + offset.Y * world.M21 + offset.Z * world.M31;
            local.M42 += offset.X * world.M12 + offset.Y * world.M22 + offset.Z * world.M32;
            local.M43 += offset.X * world.M13 + offset.Y * world.M23 + offset.Z * world.M33;
            AddInstance(mesh, MaskPrimary | MaskShadow, actor.ID, in local, Vector3.Zero, 0u);
            return true;
        }

        private static readonly IntPtr[] s_noTextures = new IntPtr[4];

        /// <summary>
        /// The game's voxel material table, its tiling constants and its textures (three of each of the six
        /// maps, as materials of their full paths), sent with the random texture only when any of it changed.
        /// </summary>
        private static unsafe void VoxelMaterials()
        {
            int count = s_voxelTableLength();
            var random = s_randomTexture();
            IntPtr randomPointer = random != null && s_generatedTextureType.IsInstanceOfType(random)
                ? s_textureResource(random)?.NativePointer ?? IntPtr.Zero : IntPtr.Zero;
            // The signature is taken from the names as they are, so an unchanged table allocates nothing.
            long signature = count * 31 + randomPointer.ToInt64();
            for (int i = 0; i < count; i++)
                for (int map = 0; map < 6; map++)
                {
                    var names = s_voxelPaths[map](i);
                    for (int slot = 0; slot < 3; slot++)
                        signature = signature * 1099511628211L ^ (names != null && slot < names.Length ? names[slot] ?? "" : "").GetHashCode();
                }
            if (signature == s_voxelSignature && count == s_voxelTable.Length)
                return;
            s_voxelSignature = signature;
            var table = new RtVoxelMaterial[count];
            var paths = new string[count * 18];
            for (int i = 0; i < count; i++)
            {
                fixed (RtVoxelMaterial* material = &table[i])
                {
                    var near = s_voxelDistanceAndScale(i);
                    Vector3 far1 = s_voxelFar1(i), far2 = s_voxelFar2(i), far3 = s_voxelFar3(i), color = s_voxelFar3Color(i);
                    Set(material->DistanceAndScale, near.X, near.Y, near.Z, near.W);
                    Set(material->Far1, far1.X, far1.Y, far1.Z, s_voxelTilingScale(i));
                    Set(material->Far2, far2.X, far2.Y, far2.Z, 0f);
                    Set(material->Far3, far3.X, far3.Y, far3.Z, 0f);
                    Set(material->ColorFar3, color.X, color.Y, color.Z, 0f);
                    long* textures = material->Textures;
                    for (int t = 0; t < 18; t++)
                    {
                        // A texture name the game cannot resolve stays without a material.
                        var names = s_voxelPaths[t / 3](i);
                        var name = names != null && t % 3 < names.Length ? names[t % 3] : null;
                        var full = string.IsNullOrEmpty(name) ? null : s_textureFullPath(name);
                        paths[i * 18 + t] = full;
                        textures[t] = string.IsNullOrEmpty(full) ? 0 : NativeApi.RtMaterialCreate(0u, full, null, null, null, s_noTextures);
                    }
                }
            }
            s_voxelTable = table;
            s_voxelTablePaths = paths;
            s_voxelRandom = randomPointer;
            NativeApi.RtVoxelMaterials(s_voxelTable, count, s_voxelRandom);
            Log.Info($"Scene mirror: {count} voxel materials sent.");
        }

        private static unsafe void Set(float* values, float x, float y, float z, float w)
        {
            values[0] = x;
            values[1] = y;
            values[2] = z;
            values[3] = w;
        }

        // The instance's masks, id, flags, world transform (translation and the 3x3 rows) and key colour.
        private static unsafe void FillInstance(ref RtInstance instance, uint mask, uint id, in MatrixD world, Vector3 keyColor, uint flags, float keyW)
        {
            instance.Mask = mask;
            instance.Id = id;
            instance.Flags = flags;
            fixed (double* translation = instance.Translation)
            {
                translation[0] = world.M41;
                translation[1] = world.M42;
                translation[2] = world.M43;
            }
            fixed (float* rotation = instance.Rotation)
            {
                rotation[0] = (float)world.M11; rotation[1] = (float)world.M12; rotation[2] = (float)world.M13;
                rotation[3] = (float)world.M21; rotation[4] = (float)world.M22; rotation[5] = (float)world.M23;
                rotation[6] = (float)world.M31; rotation[7] = (float)world.M32; rotation[8] = (float)world.M33;
            }
            fixed (float* key = instance.KeyColor)
            {
                key[0] = keyColor.X;
                key[1] = keyColor.Y;
                key[2] = keyColor.Z;
                key[3] = keyW;
            }
        }

        // A block bucket over the instancing records, placed as the renderable's instance.
        private static unsafe void AddBucket(uint mesh, uint instancing, int startInstance, int instanceCount, uint mask, ref RtInstance instance)
        {
            if (s_bucketCount == s_frameBuckets.Length)
                Array.Resize(ref s_frameBuckets, s_frameBuckets.Length * 2);
            ref var bucket = ref s_frameBuckets[s_bucketCount++];
            bucket.Mesh = mesh;
            bucket.Instancing = instancing;
            bucket.Start = unchecked((uint)startInstance);
            bucket.Count = unchecked((uint)instanceCount);
            bucket.Mask = mask;
            fixed (double* from = instance.Translation)
            fixed (double* to = bucket.Translation)
                for (int i = 0; i < 3; i++)
                    to[i] = from[i];
            fixed (float* from = instance.Rotation)
            fixed (float* to = bucket.Rotation)
                for (int i = 0; i < 9; i++)
                    to[i] = from[i];
        }

        /// <summary>
        /// The draw gate: the scene is mirrored while the mirror is on, then the game draws, timed. A failing
        /// walk is counted and logged, and the game's frame goes on.
        /// </summary>
        private static unsafe void DrawGameSceneDetour(object renderTarget, ref object debugAmbientOcclusion)
        {
            if (s_enabled)
            {
                try
                {
                    Snapshot();
                }
                catch (Exception error)
                {
                    if (++s_errors <= LoggedErrors)
                        Log.Error($"Scene mirror: the walk failed (error {s_errors})", error);
                }
            }
            long start = Stopwatch.GetTimestamp();
            s_drawGameScene(renderTarget, ref debugAmbientOcclusion);
            long ticks = Stopwatch.GetTimestamp() - start;
            s_drawTicks += ticks;
            s_drawMaxTicks = Math.Max(s_drawMaxTicks, ticks);
        }

        // The game rebuilt an instancing's cube records: they are uploaded again at their next use.
        private static unsafe void UpdateCubeDetour(int id, object instanceData, object debugName, int capacity)
        {
            s_dirtyInstancings.Add(id);
            s_updateCube(id, instanceData, debugName, capacity);
        }

        private static unsafe void RebuildGenericDetour(int instancing)
        {
            s_dirtyInstancings.Add(instancing);
            s_rebuildGeneric(instancing);
        }

        /// <summary>
        /// The mirror's game methods and their detours, as Rearm installs them.
        /// </summary>
        private sealed class InterceptPatches
        {
            public (MethodInfo Game, MethodInfo Own)[] Hooks;

            public static InterceptPatches Set((MethodInfo Game, MethodInfo Own)[] hooks)
            {
                return new InterceptPatches { Hooks = hooks };
            }
        }

        /// <summary>
        /// Installs the patches in one transaction, so either all of them hook or none, and keeps the originals
        /// the detours call.
        /// </summary>
        private static class Rearm
        {
            public static unsafe int Apply(InterceptPatches patches)
            {
                using (var transaction = new HookTransaction())
                {
                    // Each original is kept before the commit turns its detour on.
                    foreach (var hook in patches.Hooks)
                    {
                        void* original = (void*)transaction.Install(hook.Game, hook.Own);
                        switch (hook.Own.Name)
                        {
                            case nameof(UpdateCubeDetour):
                                s_updateCube = (delegate*<int, object, object, int, void>)original;
                                break;
                            case nameof(DrawGameSceneDetour):
                                s_drawGameScene = (delegate*<object, ref object, void>)original;
                                break;
                            case nameof(RebuildGenericDetour):
                                s_rebuildGeneric = (delegate*<int, void>)original;
                                break;
                        }
                    }
                    transaction.Commit();
                }
                return patches.Hooks.Length;
            }
        }
    }
}
