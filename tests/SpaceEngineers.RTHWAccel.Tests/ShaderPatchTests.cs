/*
 * ApplyEdits takes a source text and a list of edits and returns the patched text, or null
 * together with an error message. Each test checks one of these outcomes.
 */
using Xunit;

namespace SpaceEngineers.RTHWAccel.Tests
{
    // The plugin's shader patch: ApplyEdits' rules (the patch over the game's shader tree is run by the start-command
    // tests).
    public sealed class ShaderPatchTests
    {
        /// <summary>
        /// Builds one edit that adds the line 'inserted' after the anchor line, since Before is
        /// left false.
        /// </summary>
        private static ShaderPatch.Edit[] InsertAfter(string anchor)
        {
            return new[] { new ShaderPatch.Edit { Anchor = anchor, Lines = new[] { "inserted" } } };
        }

        [Fact]
        public void ApplyEditsRefusesAnAlreadyPatchedSource()
        {
            // The marker sits in a comment line, so an earlier patch is refused even though the
            // anchor 'a' is present.
            Assert.Null(ShaderPatch.ApplyEdits("a\n// " + ShaderPatch.Marker + "\n", InsertAfter("a"), out string error));
            Assert.Equal("the source is already patched", error);
        }

        [Fact]
        public void ApplyEditsRefusesAnAnchorNotFoundExactlyOnce()
        {
            Assert.Null(ShaderPatch.ApplyEdits("a\nb\n", InsertAfter("c"), out string error));
            Assert.Equal("anchor \"c\" found 0 times (expected once)", error);
        }

        [Fact]
        public void ApplyEditsInsertsAroundAnchorsAndKeepsCrlf()
        {
            var edits = new[]
            {
                new ShaderPatch.Edit { Anchor = "first", Lines = new[] { "after first" } },
                new ShaderPatch.Edit { Before = true, Anchor = "second", Lines = new[] { "before second" } },
            };

            // Inserted lines take the source's CRLF ending, and the Before edit lands above its
            // anchor, so the two insertions end up next to each other.
            string patched = ShaderPatch.ApplyEdits("first\r\nsecond\r\n", edits, out string error);

            Assert.Null(error);
            Assert.Equal("first\r\nafter first\r\nbefore second\r\nsecond\r\n", patched);
        }
    }
}
