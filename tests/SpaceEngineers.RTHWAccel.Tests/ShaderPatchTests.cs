using System;
using System.IO;
using Xunit;

namespace SpaceEngineers.RTHWAccel.Tests
{
    // The plugin's shader patch: ApplyEdits' rules, and the patch and compile check over the game's shader
    // tree as the renderer's stand-in ships it (compiled by the SharpDX.D3DCompiler stand-in).
    public sealed class ShaderPatchTests : IDisposable
    {
        private readonly string m_working = Path.Combine(Path.GetTempPath(), "RTHWAccel-shaders-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            if (Directory.Exists(m_working))
                Directory.Delete(m_working, true);
        }

        // The shader tree in the repository, found from the test's build folder inside it.
        private static string ShippedShaders()
        {
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(folder, "RTHWAccel.slnx")))
                folder = Path.GetDirectoryName(folder.TrimEnd(Path.DirectorySeparatorChar));
            return Path.Combine(folder, "stubs", "VRage.Render11", "Content", "Shaders");
        }

        private static ShaderPatch.Edit[] InsertAfter(string anchor)
        {
            return new[] { new ShaderPatch.Edit { Anchor = anchor, Lines = new[] { "inserted" } } };
        }

        [Fact]
        public void PatchedShadersCompileInEveryVariant()
        {
            ShaderPatch.CopyTree(ShippedShaders(), m_working);
            foreach (var patch in ShaderPatch.Files)
            {
                // The patch names its files with Windows separators; the test does not rely on MONO_IOMAP.
                string path = Path.Combine(m_working, patch.File.Replace('\\', Path.DirectorySeparatorChar));
                string patched = ShaderPatch.ApplyEdits(File.ReadAllText(path), patch.Edits, out string error);
                Assert.True(patched != null, patch.File + ": " + error);
                File.WriteAllText(path, patched);
                foreach (var variant in patch.Variants)
                    Assert.Null(ShaderPatch.Compile(path, m_working, variant));
            }
        }

        [Fact]
        public void CompileReportsAMissingEntryPoint()
        {
            string root = ShippedShaders();
            string file = Path.Combine(root, "Lighting", "LightDir.hlsl");

            string error = ShaderPatch.Compile(file, root, new ShaderPatch.Variant { Entry = "__vertex_shader", Profile = "vs_5_0" });

            Assert.Equal(file + "(1,1): error X3501: '__vertex_shader': entrypoint not found", error);
        }

        [Fact]
        public void ApplyEditsRefusesAnAlreadyPatchedSource()
        {
            Assert.Null(ShaderPatch.ApplyEdits("a\n// " + ShaderPatch.Marker + "\n", InsertAfter("a"), out string error));
            Assert.Equal("the source is already patched", error);
        }

        [Fact]
        public void ApplyEditsRefusesAnAnchorNotFoundExactlyOnce()
        {
            Assert.Null(ShaderPatch.ApplyEdits("a\nb\n", InsertAfter("c"), out string error));
            Assert.Equal("anchor \"c\" found 0 times (expected once)", error);
            // A substring of two lines is as ambiguous as a repeated line.
            Assert.Null(ShaderPatch.ApplyEdits("x = a;\ny = a;\n", InsertAfter("a;"), out error));
            Assert.Equal("anchor \"a;\" found 2 times (expected once)", error);
        }

        [Fact]
        public void ApplyEditsInsertsAroundAnchorsAndKeepsCrlf()
        {
            var edits = new[]
            {
                new ShaderPatch.Edit { Anchor = "first", Lines = new[] { "after first" } },
                new ShaderPatch.Edit { Before = true, Anchor = "second", Lines = new[] { "before second" } },
            };

            string patched = ShaderPatch.ApplyEdits("first\r\nsecond\r\n", edits, out string error);

            Assert.Null(error);
            Assert.Equal("first\r\nafter first\r\nbefore second\r\nsecond\r\n", patched);
        }
    }
}
