using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using VRage.Generics;
using VRage.Render;
using VRage.Render.Scene.Components;
using VRageMath;
using VRageRender.Messages;

namespace SpaceEngineers.RTHWAccel
{
    // The game's lamps as the native layer's light list: per light component of a visible owner a
    // point light and a spot light as the game has them on; a spot with a reflector texture carries
    // that texture as a material.
    internal static partial class LampMirror
    {
        const uint LightSpot = 1u; // the native layer's light kind for a spot; 0 is a point light

        static readonly nint[] s_noRendered = new nint[4];

        // Reflector mask material per texture name, or 0 for a texture that was not found.
        static readonly Dictionary<string, uint> s_masks = new Dictionary<string, uint>();

        static Type s_lightType;
        static Func<object, UpdateRenderLightData> s_data;
        static Func<string, string> s_textureFullPath;

        static RtLight[] s_lamps = new RtLight[256];
        static int s_count;
        static long s_pointSum, s_spotSum, s_maskedSum;

        internal static void Resolve(Assembly render11)
        {
            s_lightType = GameReflection.Type(render11, "VRage.Render11.Scene.Components.MyLightComponent");
            s_data = Compiled.Getter<UpdateRenderLightData>(s_lightType, "m_data");
            var resourceUtils = GameReflection.Type(render11, "VRage.Render11.Resources.MyResourceUtils");
            // Single throws unless exactly one method has this name.
            MethodInfo resolve = resourceUtils.GetMethods(BindingFlags.DeclaredOnly | BindingFlags.Instance |
                BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).Single(m => m.Name == "GetTextureFullPath");
            ParameterExpression name = Expression.Parameter(typeof(string), "name");
            // The compiled delegate calls it with null as the second argument.
            s_textureFullPath = Expression.Lambda<Func<string, string>>(
                Expression.Call(resolve, name, Expression.Constant(null, typeof(string))), name).Compile();
        }

        // The active light components of the render pool, submitted as this frame's lights.
        public static void Snapshot(Dictionary<Type, MyRuntimeObjectsPool<MyActorComponent>> pools)
        {
            // The count restarts each frame, so only this frame's lamps are sent; with no pool or
            // no light type, zero lights are submitted.
            s_count = 0;
            if (pools != null && pools.TryGetValue(s_lightType, out MyRuntimeObjectsPool<MyActorComponent> pool))
            {
                foreach (MyActorComponent component in pool.Active) Lamp(component);
            }
            // Called even when the count is zero.
            NativeApi.RtLightsSubmit(s_lamps, s_count);
        }

        static void Lamp(MyActorComponent component)
        {
            var actor = component.Owner;
            // Lamps of destroyed or hidden owners are left out.
            if (actor == null || actor.IsDestroyed || !actor.IsVisible) return;
            var light = s_data(component);
            if (!light.PointLightOn && !light.SpotLightOn) return;
            var world = actor.WorldMatrix;
            var at = world.Translation;

            if (light.PointLightOn)
            {
                // The point light sits PointOffset along the owner's forward axis; an offset of
                // 0.5 puts it half a unit ahead of the owner's origin. Its direction and up are
                // fixed and its aperture is 0.
                Add(0u, actor.ID, 0u, at + (double)light.PointOffset * world.Forward, Vector3.Forward, 0f,
                    Vector3.Up, in light.PointLight);
                s_pointSum++;
            }
            if (light.SpotLightOn)
            {
                // Only spot lights look up a reflector mask.
                uint mask = Mask(light.ReflectorTexture);
                Add(LightSpot, actor.ID, mask, world.Translation, (Vector3)world.Forward, light.SpotLight.ApertureCos,
                    (Vector3)world.Up, in light.SpotLight.Light);
                s_spotSum++;
                if (mask != 0u) s_maskedSum++;
            }
        }

        // Appends one light, its colour scaled by its intensity; the list doubles when full.
        static unsafe void Add(uint kind, uint id, uint mask, Vector3D position, Vector3 direction, float apertureCos,
            Vector3 up, in MyLightLayout light)
        {
            if (s_count == s_lamps.Length) Array.Resize(ref s_lamps, s_lamps.Length * 2);
            ref RtLight lamp = ref s_lamps[s_count++];
            lamp = default(RtLight);
            lamp.Flags = kind;
            lamp.Id = id;
            lamp.MaskMaterial = mask;
            lamp.Position[0] = position.X; lamp.Position[1] = position.Y; lamp.Position[2] = position.Z;
            lamp.Direction[0] = direction.X; lamp.Direction[1] = direction.Y; lamp.Direction[2] = direction.Z;
            lamp.ApertureCos = apertureCos;
            lamp.Up[0] = up.X; lamp.Up[1] = up.Y; lamp.Up[2] = up.Z;
            lamp.Range = light.Range;
            lamp.Color[0] = light.Color.X * light.Intensity;
            lamp.Color[1] = light.Color.Y * light.Intensity;
            lamp.Color[2] = light.Color.Z * light.Intensity;
            lamp.Falloff = light.Falloff;
            lamp.GlossFactor = light.GlossFactor;
            lamp.DiffuseFactor = light.DiffuseFactor;
        }

        // A reflector texture's material, created once per texture name; 0 when there is no texture or
        // its file is not found.
        static uint Mask(string texture)
        {
            if (string.IsNullOrEmpty(texture)) return 0u;
            // Misses are cached as 0 too, so a missing texture is resolved and logged only once.
            if (!s_masks.TryGetValue(texture, out uint material))
            {
                string full = s_textureFullPath(texture);
                material = string.IsNullOrEmpty(full)
                    ? 0u : NativeApi.RtMaterialCreate(0u, null, null, null, full, s_noRendered);
                s_masks[texture] = material;
                Log.Info("Lamp mirror: reflector mask " + texture + " -> " + (full ?? "(not found)") + " " +
                    "(material " + material + ").");
            }
            return material;
        }

        public static void Report(double frames)
        {
            // Sums are averaged over the given frame count: 600 point lights over 60 frames logs
            // 10.
            Log.Info("Lamp mirror: per frame " + (s_pointSum / frames).ToString("F0") + " point lights and " +
                (s_spotSum / frames).ToString("F0") + " spot lights " +
                "(" + (s_maskedSum / frames).ToString("F0") + " with a reflector mask); " + s_masks.Count +
                " masks known.");
            // Resetting makes each report cover only the frames since the previous one.
            s_pointSum = s_spotSum = s_maskedSum = 0;
        }

    }
}
