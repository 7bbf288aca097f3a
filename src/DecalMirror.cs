/*
 * Mirrors the game's screen decals into the native ray-tracing scene once per frame. Resolve
 * builds compiled accessors into the render assembly's decal class and must run before Snapshot,
 * which otherwise calls null delegates. Snapshot walks the materials-to-draw dictionary, maps each
 * group key to a cached material entry, then filters each decal and writes it into a growing
 * static array that is submitted to the native side with its count. Material entries are cached by
 * material id and index and rebuilt when any texture object changes. Report turns the accumulated
 * decal count into a per-frame average.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq.Expressions;
using VRage.Utils;
using VRageMath;

namespace SpaceEngineers.RTHWAccel
{
  // Projected decals on top of the scene.
  internal static partial class DecalMirror
  {
    // a decal material as last seen: its textures and the material handle made from them
    private sealed class MaterialEntry
    {
      /// <summary>
      /// Texture objects are kept only so Material can compare them by reference with the current
      /// ones and notice a change.
      /// </summary>
      public object ColorMetal, NormalGloss, Extensions, Alphamask;
      /// <summary>
      /// Zero here makes Snapshot skip every decal of the group.
      /// </summary>
      public uint Handle;
      /// <summary>
      /// Holds only the low three bits of the decal type.
      /// </summary>
      public uint Maps;
    }

    /// <summary>
    /// Add drops any decal whose flags have the FlagClosed bit set.
    /// </summary>
    private const int FlagWorld = 1, FlagClosed = 4;

    /// <summary>
    /// s_toDraw yields the first element of the game's array as a dictionary, or null; s_materials
    /// maps a material id to a list of texture sets.
    /// </summary>
    private static Func<IDictionary> s_toDraw, s_materials;
    private static Func<object, MyStringId> s_identityMaterial;
    private static Func<object, int> s_identityIndex;

    internal struct DecalState
    {
      public uint FadeTimestamp;
      public VRageRender.Messages.MyDecalTopoData TopoData;
      public uint[] ParentIds;
      public int Flags;
      /// <summary>
      /// Compared with the squared camera distance after scaling by the quality factor squared.
      /// </summary>
      public float RenderSqDistance;
    }

    internal struct TexturesState
    {
      public int Type;
      public object ColorMetal, NormalGloss, Extensions, Alphamask;
    }

    internal delegate void DecalReader(object decal, ref DecalState state);
    internal delegate void TexturesReader(object textures, ref TexturesState state);

    private static DecalReader s_readDecal;
    private static TexturesReader s_readTextures;
    private static Func<uint> s_now;
    private static Func<float> s_quality;
    private static Func<Vector3D> s_camera;
    /// <summary>
    /// The key packs the material id into the high 32 bits and the index into the low 32; an entry
    /// is replaced when its textures change.
    /// </summary>
    private static readonly Dictionary<long, MaterialEntry> s_materialEntries = new Dictionary<long, MaterialEntry>();
    /// <summary>
    /// Same units as s_now and FadeTimestamp; for example, 1500 units after the fade starts the
    /// decal is drawn at 0.75.
    /// </summary>
    private const uint FadeDuration = 6000;
    /// <summary>
    /// Scratch array shared by every call to Material, so its contents are overwritten on each new
    /// material.
    /// </summary>
    private static readonly object[] s_textures = new object[4];

    /// <summary>
    /// Every lookup goes through GameReflection, so a missing type or member throws
    /// DetourException.
    /// </summary>
    internal static void Resolve(System.Reflection.Assembly render11)
    {
      var type = GameReflection.Type(render11, "VRageRender.MyScreenDecals");
      var decalType = GameReflection.Type(render11, "VRageRender.MyScreenDecals+MyScreenDecal");
      var texturesType = GameReflection.Type(render11, "VRageRender.MyScreenDecals+MyDecalTextures");
      var identityType = GameReflection.Type(render11, "VRageRender.MyScreenDecals+MyMaterialIdentity");

      // m_materialsToDraw is an array: its first slot is read, if there is one
      var toDraw = Compiled.StaticMember(type, "m_materialsToDraw");
      // A null or empty array yields null, which Snapshot treats as nothing to draw.
      s_toDraw = Expression.Lambda<Func<IDictionary>>(Expression.Condition(Expression.AndAlso(
        Expression.NotEqual(toDraw, Expression.Constant(null, toDraw.Type)), Expression.GreaterThan(Expression.ArrayLength(toDraw), Expression.Constant(0))),
        Expression.Convert(Expression.ArrayIndex(toDraw, Expression.Constant(0)), typeof(IDictionary)),
        Expression.Constant(null, typeof(IDictionary)))).Compile();
      s_materials = Compiled.StaticGetter<IDictionary>(type, "m_materials");
      s_identityMaterial = Compiled.Getter<MyStringId>(identityType, "Material");
      s_identityIndex = Compiled.Getter<int>(identityType, "Index");

      s_readDecal = SceneMirror.Reader<DecalReader>(decalType, typeof(DecalState),
        (d, set) => new Expression[]
        {
          set("FadeTimestamp", Compiled.Member(d, "FadeTimestamp")), set("TopoData", Compiled.Member(d, "TopoData")),
          set("ParentIds", Compiled.Member(d, "ParentIDs")), set("Flags", Compiled.Member(d, "Flags")),
          set("RenderSqDistance", Compiled.Member(d, "RenderSqDistance")),
        });
      s_readTextures = SceneMirror.Reader<TexturesReader>(texturesType, typeof(TexturesState),
        (t, set) => new Expression[]
        {
          set("Type", Compiled.Member(t, "DecalType")),
          set("ColorMetal", Compiled.Member(t, "ColorMetalTexture")), set("NormalGloss", Compiled.Member(t, "NormalmapTexture")),
          set("Extensions", Compiled.Member(t, "ExtensionsTexture")), set("Alphamask", Compiled.Member(t, "AlphamaskTexture")),
        });

      // The clock that FadeTimestamp is measured against.
      s_now = Expression.Lambda<Func<uint>>(Expression.Call(GameReflection.Method(type, "GetTimeStampSinceStart"))).Compile();
      s_quality = Compiled.StaticGetter<float>(type, "m_qualityFactor");
      s_camera = Compiled.StaticGetter<Vector3D>(GameReflection.Type(render11, "VRageRender.MyRender11"), "Environment.Matrices.CameraPosition");
    }

    /// <summary>
    /// Starts at 256 slots and doubles in Add; only the first s_count entries belong to the current
    /// frame.
    /// </summary>
    private static RtDecal[] s_decals = new RtDecal[256];
    private static int s_count;
    /// <summary>
    /// Summed over frames until Report divides and resets it.
    /// </summary>
    private static long s_decalSum;
    /// <summary>
    /// Counts material creations over the whole run so only the first 32 are logged.
    /// </summary>
    private static int s_loggedMaterials;
    private const int MaxLoggedMaterials = 32;

    public static void Snapshot()
    {
      // Reset first so RtDecalsSubmit still runs, with zero, when nothing can be drawn.
      s_count = 0;
      var toDraw = s_toDraw();
      var materials = s_materials();
      if (toDraw != null && materials != null && toDraw.Count != 0)
      {
        var now = s_now();
        var quality = s_quality();
        var camera = s_camera();
        foreach (DictionaryEntry group in toDraw)
        {
          if (!(group.Value is IList decals) || decals.Count == 0) continue;
          var entry = Material(group.Key, materials);
          // Null when the identity does not resolve to a texture set; a zero handle when the
          // native material could not be made.
          if (entry == null || entry.Handle == 0) continue;
          foreach (var decal in decals) Add(decal, entry, now, quality, in camera);
        }
      }
      // Slots past s_count still hold decals from earlier frames.
      NativeApi.RtDecalsSubmit(s_decals, s_count);
      s_decalSum += s_count;
    }

    // One decal, unless it is closed, faded out or farther from the camera than its render distance at this quality.
    private static unsafe void Add(object decal, MaterialEntry entry, uint now, float quality, in Vector3D camera)
    {
      DecalState state = default;
      s_readDecal(decal, ref state);
      if ((state.Flags & FlagClosed) != 0) return;
      // A fade that started FadeDuration ago or more has ended; one that has not started leaves the decal whole.
      float fade = 1f;
      // Without this check a fade that has not begun would wrap the unsigned subtraction into a
      // huge value.
      if (now >= state.FadeTimestamp)
      {
        uint faded = now - state.FadeTimestamp;
        if (faded >= FadeDuration) return;
        fade = 1f - (float)faded / FadeDuration;
      }
      var world = state.TopoData.WorldMatrix;
      var at = world.Translation;
      double x = at.X - camera.X, y = at.Y - camera.Y, z = at.Z - camera.Z;
      // With RenderSqDistance 10000 and quality 0.5 the limit is 2500, so a decal 60 units away is
      // dropped and one 40 away is kept.
      if (x * x + y * y + z * z > state.RenderSqDistance * quality * quality) return;
      // Grows before the write, so the index below is always in range.
      if (s_count == s_decals.Length) Array.Resize(ref s_decals, s_decals.Length * 2);
      // The slot is written in place through a reference, not copied out and back.
      ref var added = ref s_decals[s_count++];
      added.Translation[0] = at.X; added.Translation[1] = at.Y; added.Translation[2] = at.Z;
      // The upper-left 3x3 of the world matrix, row by row, narrowed to float.
      added.Rotation[0] = (float)world.M11; added.Rotation[1] = (float)world.M12; added.Rotation[2] = (float)world.M13;
      added.Rotation[3] = (float)world.M21; added.Rotation[4] = (float)world.M22; added.Rotation[5] = (float)world.M23;
      added.Rotation[6] = (float)world.M31; added.Rotation[7] = (float)world.M32; added.Rotation[8] = (float)world.M33;
      added.Material = entry.Handle;
      added.Maps = entry.Maps;
      added.Fade = fade;
    }

    /// <summary>
    /// Resolves a group key to its texture set and returns a cached entry if its four textures are
    /// the same objects, otherwise a new one.
    /// </summary>
    private static MaterialEntry Material(object identity, IDictionary materials)
    {
      var material = s_identityMaterial(identity);
      var index = s_identityIndex(identity);
      // A missing material key gives null from the non-generic indexer, so it returns null like a
      // bad index.
      if (!(materials[material] is IList list) || index < 0 || index >= list.Count || list[index] == null) return null;
      TexturesState textures = default;
      s_readTextures(list[index], ref textures);
      // Material id 3 with index 2 gives the key 0x0000000300000002.
      long key = (long)material.Id << 32 | (uint)index;
      if (s_materialEntries.TryGetValue(key, out var entry) && entry.ColorMetal == textures.ColorMetal
        && entry.NormalGloss == textures.NormalGloss && entry.Extensions == textures.Extensions && entry.Alphamask == textures.Alphamask)
      {
        return entry;
      }
      s_textures[0] = textures.ColorMetal;
      s_textures[1] = textures.NormalGloss;
      s_textures[2] = textures.Extensions;
      s_textures[3] = textures.Alphamask;
      entry = new MaterialEntry
      {
        ColorMetal = textures.ColorMetal, NormalGloss = textures.NormalGloss, Extensions = textures.Extensions, Alphamask = textures.Alphamask,
        Handle = SceneMirror.Material(s_textures, 0), Maps = (uint)(textures.Type & 7),
      };
      // Overwrites the stale entry for this key.
      s_materialEntries[key] = entry;
      // Postfix increment: creations 0 through 31 are logged, later ones are not.
      if (s_loggedMaterials++ < MaxLoggedMaterials)
        Log.Info($"Decal mirror: {material}#{index} -> material {entry.Handle} (maps {entry.Maps}; textures "
          + TypeName(textures.ColorMetal) + ", " + TypeName(textures.NormalGloss) + ", " + TypeName(textures.Extensions) + ", " + TypeName(textures.Alphamask) + ").");
      return entry;
    }

    /// <summary>
    /// A null texture is logged as "none".
    /// </summary>
    private static string TypeName(object texture) => texture?.GetType().Name ?? "none";

    public static void Report(double frames)
    {
      Log.Info($"Decal mirror: {s_decalSum / frames:F1} projected decals per frame; {s_materialEntries.Count} "
        + "decal materials known.");
      // Only the decal sum is reset; the material count keeps growing.
      s_decalSum = 0;
    }
  }
}
