using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using SharpDX;
using SharpDX.D3DCompiler;
using SharpDX.Direct3D;

namespace SpaceEngineers.RTHWAccel
{
    /// <summary>
    /// The plugin's changes to the game's lighting shaders. The directional pass blends in the
    /// ray-traced overlay, and the point and spot lamp passes scale their light by the share the
    /// traced light leaves them.
    /// </summary>
    internal static class ShaderPatch
    {
        /// <summary>The marker the plugin adds to patched sources, so a file is never patched twice.</summary>
        public const string Marker = "SpaceEngineers.RTHWAccel";

        /// <summary>Each shader's file, anchors and variants, so the patch and the check cannot drift apart.</summary>
        public static readonly FilePatch LightDir;
        public static readonly FilePatch LightPoint;
        public static readonly FilePatch LightSpot;
        public static readonly FilePatch[] Files;

        /// <summary>The declarations the lamp shaders get: the overlay, the lamp scale and the share function.</summary>
        static readonly string[] LampShare =
        {
            "// " + Marker + ": ray-traced lighting, bound by the plugin (an unbound slot reads zero).",
            "Texture2D<float4> RtOverlay : register(t22);",
            "// " + Marker + ": x the LampIntensity setting, y 1 (light grid) or 2 (light tree); bound with the",
            "// overlay while the traced light is on.",
            "Texture2D<float2> RtLampScale : register(t23);",
            "// " + Marker + ": the share of the lamp's light this pass adds: none where the traced light covers",
            "// the pixel and traces the lamps (everywhere with the light tree, else inside the light grid,",
            "// camera-relative), the rest scaled as the traced lamps are; all of it, as the game sets it, while the",
            "// traced light is off.",
            "float RtLampShare(float2 pixel, float3 position)",
            "{",
            "    float2 scale = RtLampScale[uint2(0, 0)];",
            "    if (scale.y == 0)",
            "        return 1;",
            "    float3 cell = floor(position / 2.0) + 16;",
            "    bool inGrid = scale.y > 1.5 || (all(cell >= 0) && all(cell < 32));",
            "    return (inGrid ? 1 - RtOverlay[uint2(pixel)].a : 1) * scale.x;",
            "}",
        };

        /// <summary>
        /// Static field initializers run before this body, so LampShare is already filled in when
        /// the lamp patches below take it.
        /// </summary>
        static ShaderPatch()
        {
            // The directional pass only gets the overlay: its colour replaces the shaded result by
            // its alpha, before fog is applied.
            LightDir = new FilePatch
            {
                File = @"Lighting\LightDir.hlsl",
                Edits = new[]
                {
                    new Edit
                    {
                        // Inserted after this line, so the overlay is declared at file scope ahead
                        // of the code that reads it.
                        Anchor = "Texture2D<float> ShadowsMainView",
                        Lines = new[]
                        {
                            "// " + Marker + ": ray-traced lighting, bound by the plugin (an unbound slot reads zero).",
                            "Texture2D<float4> RtOverlay : register(t22);",
                        },
                    },
                    new Edit
                    {
                        Before = true,
                        Anchor = "output = Fog(shaded, input.depth);",
                        Lines = new[] { "        shaded = lerp(shaded, RtOverlay[vertex.position.xy].rgb, RtOverlay[vertex.position.xy].a); // " + Marker },
                    },
                },
                Variants = new[]
                {
                    new Variant(),
                    new Variant { Defines = new[] { "SAMPLE_FREQ_PASS" } },
                    new Variant { Defines = new[] { "NO_SHADOWS" } },
                },
            };

            LightPoint = new FilePatch
            {
                File = @"Lighting\LightPoint.hlsl",
                Edits = new[]
                {
                    new Edit
                    {
                        // The lamp share treats the grid as cells 0..31 of two units, which covers
                        // -32 up to 32 on each camera-relative axis. For example, (10, -3, 40)
                        // gives cell (21, 14, 36); z is past 31, so with the light grid that pixel
                        // keeps the full scale.x share.
                        Anchor = "StructuredBuffer<uint> TileIndices : register(t14);",
                        Lines = LampShare,
                    },
                    new Edit
                    {
                        Before = true,
                        Anchor = "output = acc;",
                        Lines = new[] { "\tacc *= RtLampShare(vertex.position.xy, input.position); // " + Marker },
                    },
                },
                Variants = new[]
                {
                    new Variant(),
                    new Variant { Defines = new[] { "SAMPLE_FREQ_PASS" } },
                },
            };

            LightSpot = new FilePatch
            {
                File = @"Lighting\LightSpot.hlsl",
                Edits = new[]
                {
                    new Edit
                    {
                        // The same LampShare array as the point lamps; ApplyEdits copies its lines
                        // into the list and never changes the array.
                        Anchor = "Texture2D<float> SpotlightShadowmap : register(t14);",
                        Lines = LampShare,
                    },
                    new Edit
                    {
                        Anchor = "output = light_factor * CalculateLight(",
                        Lines = new[] { "    output *= RtLampShare(svPos.xy, surface.position); // " + Marker },
                    },
                },
                Variants = new[]
                {
                    new Variant { Entry = "__vertex_shader", Profile = "vs_5_0" },
                    new Variant(),
                    new Variant { Defines = new[] { "SHADOWS" } },
                },
            };

            // The patch, the compile check and the log all follow this order.
            Files = new[] { LightDir, LightPoint, LightSpot };
        }

        /// <summary>What one change to a source file does: text right before or after an anchor,
        /// which a patch proves to occur exactly once so a future game build cannot shift it.</summary>
        public sealed class Edit
        {
            /// <summary>
            /// Matched as a substring of a single line, so an anchor that spans lines never
            /// matches.
            /// </summary>
            public string Anchor;
            /// <summary>
            /// False inserts after the anchor line, true inserts before it.
            /// </summary>
            public bool Before;
            public string[] Lines;
        }

        /// <summary>One compile of a patched file.</summary>
        public sealed class Variant
        {
            public string Entry = "__pixel_shader";
            public string Profile = "ps_5_0";
            /// <summary>
            /// Each define is passed as NAME=1.
            /// </summary>
            public string[] Defines = new string[0];

            public override string ToString()
            {
                // For example "__pixel_shader ps_5_0 [SAMPLE_FREQ_PASS]", which is what the
                // compile errors name.
                return Entry + " " + Profile + " [" + string.Join(" ", Defines) + "]";
            }
        }

        /// <summary>A file the game keeps compiling: its source with the plugin's changes, and the
        /// compiles every one of them must survive.</summary>
        public sealed class FilePatch
        {
            public string File;
            public Edit[] Edits;
            public Variant[] Variants;
        }

        /// <summary>Copies a folder tree into <paramref name="target"/>; returns the number of files copied.</summary>
        public static int CopyTree(string source, string target)
        {
            int copied = 0;
            Directory.CreateDirectory(target);
            foreach (var file in Directory.GetFiles(source))
            {
                // File.Copy without overwrite throws when the target exists, which is why Apply
                // deletes the working tree first.
                File.Copy(file, Path.Combine(target, Path.GetFileName(file)));
                copied++;
            }
            foreach (var folder in Directory.GetDirectories(source))
                copied += CopyTree(folder, Path.Combine(target, Path.GetFileName(folder)));
            return copied;
        }

        class IncludeHandler : CallbackBase, Include
        {
            readonly string m_root;
            readonly string m_mainDirectory;

            public IncludeHandler(string root, string mainDirectory)
            {
                m_root = root;
                m_mainDirectory = mainDirectory;
            }

            public Stream Open(IncludeType type, string fileName, Stream parentStream)
            {
                // Local includes look beside the including file first, system includes in the root;
                // either falls back to the root.
                var parentFile = (parentStream as FileStream)?.Name;
                // A local include with no parent file stream resolves against the main file's
                // folder.
                var directory = type != IncludeType.Local
                    ? m_root
                    : parentFile != null
                        ? Path.GetDirectoryName(parentFile)
                        : m_mainDirectory;
                var file = Path.Combine(directory, fileName);
                if (!File.Exists(file))
                    file = Path.Combine(m_root, fileName);
                return new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read);
            }

            public void Close(Stream stream)
            {
                // Disposes the stream Open created, so the compiler holds no file handle after a
                // compile.
                stream.Dispose();
            }
        }

        /// <summary>Every edit must apply exactly once, before anything is written, so a patch that
        /// does not match the game cannot leave a half-changed tree behind.</summary>
        public static string ApplyEdits(string source, IReadOnlyList<Edit> edits, out string error)
        {
            // A marker anywhere in the file rejects the whole file, so a source that is already
            // patched is never patched again.
            if (source.Contains(Marker))
            {
                error = "the source is already patched";
                return null;
            }
            // A single CRLF makes every joined line CRLF, so mixed endings come out uniform.
            var newline = source.Contains("\r\n") ? "\r\n" : "\n";
            // "\r\n" is listed first so a CRLF splits once instead of leaving a stray "\r". A
            // trailing newline yields an empty last element, and the join restores it.
            var lines = new List<string>(source.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None));
            foreach (var edit in edits)
            {
                // Lines inserted by earlier edits are searched too, so a later anchor must not
                // appear in them.
                var hits = lines.Select((line, index) => line.Contains(edit.Anchor) ? index : -1)
                    .Where(index => index >= 0).ToArray();
                if (hits.Length != 1)
                {
                    error = $"anchor \"{edit.Anchor}\" found {hits.Length} times (expected once)";
                    return null;
                }
                // Before inserts at the anchor's index and pushes the anchor down.
                lines.InsertRange(edit.Before ? hits[0] : hits[0] + 1, edit.Lines);
            }
            error = null;
            return string.Join(newline, lines);
        }

        /// <summary>One patched shader compiled against the working tree; null on success,
        /// otherwise the compiler's complaints.</summary>
        public static string Compile(string file, string root, Variant variant)
        {
            // The compile takes the working root for includes, so patched files include the copy's
            // headers, not the install's.
            var macros = variant.Defines.Select(name => new ShaderMacro(name, "1")).ToArray();
            try
            {
                using (var includes = new IncludeHandler(root, Path.GetDirectoryName(file)))
                using (var result = ShaderBytecode.CompileFromFile(file, variant.Entry, variant.Profile, ShaderFlags.None, EffectFlags.None, macros, includes))
                    return result.HasErrors || result.Bytecode == null ? result.Message ?? "no bytecode" : null;
            }
            catch (CompilationException ex)
            {
                return ex.Message;
            }
        }
    }

    internal static class ShaderPatcher
    {
        /// <summary>Serves the game the patched shaders instead of the ones it loads: a copy of
        /// the game's shader tree under the local application data gets them,
        /// <c>MyShaderCompiler</c> is pointed at that copy, and
        /// <c>MyRenderProxy.ReloadEffects</c> rebuilds every effect from it. The real install
        /// folder is never written; on any failure the game's shaders are what they are.</summary>
        public static bool Apply(Assembly render11)
        {
            var type = GameReflection.Type(render11, "VRageRender.MyShaderCompiler");
            var shadersPath = GameReflection.Field(type, "m_shadersPath");
            var includesField = GameReflection.Field(type, "m_includes");
            var actual = shadersPath.GetValue(null) as string;
            if (string.IsNullOrEmpty(actual))
                actual = Path.Combine(VRage.FileSystem.MyFileSystem.ShadersBasePath, "Shaders");
            // Every file is checked before the working folder is touched.
            foreach (var patch in ShaderPatch.Files)
                if (!File.Exists(Path.Combine(actual, patch.File)))
                {
                    Log.Error("Shader patch: " + patch.File + " not found under " + actual + "; the game's shaders stay as they are.");
                    return false;
                }
            var working = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SpaceEngineers.RTHWAccel", "Shaders");
            var started = DateTime.UtcNow;
            // The copy is rebuilt on every launch, so it can never go stale against a game
            // update; only the files being patched differ from the install.
            if (Directory.Exists(working))
                Directory.Delete(working, true);
            var copied = ShaderPatch.CopyTree(actual, working);
            foreach (var patch in ShaderPatch.Files)
            {
                var path = Path.Combine(working, patch.File);
                string patched = ShaderPatch.ApplyEdits(File.ReadAllText(path), patch.Edits, out var editError);
                // The game is pointed at the copy only after every file patches and compiles, so
                // returning here leaves it reading the install.
                if (patched == null)
                {
                    Log.Error($"Shader patch: {patch.File}: {editError}; the game's shaders stay as they are.");
                    return false;
                }
                // ReadAllText drops any byte-order mark, and this writes none back.
                File.WriteAllText(path, patched, new System.Text.UTF8Encoding(false));
            }
            int compiled = 0;
            foreach (var patch in ShaderPatch.Files)
                foreach (var variant in patch.Variants)
                {
                    var compileError = ShaderPatch.Compile(Path.Combine(working, patch.File), working, variant);
                    if (compileError != null)
                    {
                        Log.Error($"Shader patch: the patched {patch.File} does not compile ({variant}): {compileError.Trim()}; the game's shaders stay as they are.");
                        return false;
                    }
                    compiled++;
                }
            // Pointed at the copy before the reload below reads it.
            includesField.SetValue(null, new List<string> { working });
            // Set after the includes list, and both before the reload below.
            shadersPath.SetValue(null, working);
            Log.Info($"Shader patch: {copied} files mirrored from {actual} to {working}; " +
                $"{string.Join(", ", ShaderPatch.Files.Select(patch => patch.File))} patched and compiled in " +
                $"{compiled} variants ({(DateTime.UtcNow - started).TotalMilliseconds:F0} ms). The game's shader " +
                "root now points at the copy; reloading every shader.");
            // The reload is handed to the game's Invoke, tagged with the plugin's name, rather
            // than called directly here.
            Sandbox.MySandboxGame.Static.Invoke(() => VRageRender.MyRenderProxy.ReloadEffects(),
                "SpaceEngineers.RTHWAccel");
            return true;
        }
    }
}
