using System;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using VRageMath;
using Xunit;

namespace SpaceEngineers.RTHWAccel.Tests
{
    // The rules the jobs rest on that need no running game: the compiled member lookup, the detour signature
    // check, the API table's refusals, the walk's worker loop and the photo controls.
    public sealed class PluginRulesTests
    {
        private class Base
        {
            private int m_hidden = 7;
            public int Hidden() => m_hidden;
        }

        private sealed class Derived : Base
        {
        }

        private interface IValue
        {
            int Value { get; }
        }

        private sealed class Explicit : IValue
        {
            int IValue.Value => 42;
        }

        [Fact]
        public void CompiledFindsBasePrivateFieldsAndExplicitInterfaceProperties()
        {
            Assert.Equal(7, Compiled.Getter<int>(typeof(Derived), "m_hidden")(new Derived()));
            Assert.Equal(42, Compiled.Getter<int>(typeof(Explicit), "Value")(new Explicit()));
            var error = Assert.Throws<DetourException>(() => Compiled.Getter<int>(typeof(Derived), "m_missing"));
            Assert.Contains("m_missing not found", error.Message);
        }

        private struct Wrapped
        {
            public int Value;
        }

        private int InstanceTarget(Wrapped id, string text) => id.Value + text.Length;
        private static int GoodDetour(object self, int id, object text) => 0;
        private int NotStatic(object self, int id, object text) => 0;
        private static int TooFew(object self, int id) => 0;
        private static int ValueThis(int self, int id, object text) => 0;
        private static int WrongParameter(object self, long id, object text) => 0;
        private static long WrongResult(object self, int id, object text) => 0;

        private static MethodInfo Method(string name) =>
            typeof(PluginRulesTests).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance);

        [Theory]
        [InlineData("NotStatic", "must be static")]
        [InlineData("TooFew", "parameter count mismatch")]
        [InlineData("ValueThis", "must be a reference")]
        [InlineData("WrongParameter", "parameter 0")]
        [InlineData("WrongResult", "return type mismatch")]
        public void CheckSignaturesRefusesMismatchedDetours(string detour, string reason)
        {
            var error = Assert.Throws<DetourException>(() => Detour.CheckSignatures(Method("InstanceTarget"), Method(detour)));
            Assert.Contains(reason, error.Message);
        }

        [Fact]
        public void CheckSignaturesTakesWrappedIntsAndObjects()
        {
            Detour.CheckSignatures(Method("InstanceTarget"), Method("GoodDetour"));
        }

        [Fact]
        public void BindRefusesMissingOrMismatchedTables()
        {
            Assert.Equal("no native API table", NativeApi.Bind(IntPtr.Zero));
            IntPtr table = Marshal.AllocHGlobal(296);
            try
            {
                // The size is checked before the version, so a table wrong in both reports its size.
                Marshal.WriteInt32(table, 0, 288);
                Marshal.WriteInt32(table, 4, 19);
                Assert.Equal("native API table size 288, expected 296", NativeApi.Bind(table));
                Marshal.WriteInt32(table, 0, 296);
                Assert.Equal("native API version 19, expected 20", NativeApi.Bind(table));
            }
            finally
            {
                Marshal.FreeHGlobal(table);
            }
        }

        [Fact]
        public void WalkWorkersCoverTheRangeOnceAndSurfaceAWorkersFailure()
        {
            WalkWorkers.Start(2);
            // Workers that have not gone to sleep yet are not woken by Begin.
            Thread.Sleep(200);
            WalkWorkers.Begin();
            try
            {
                var visits = new int[128 * 40 + 5];
                WalkWorkers.Run(visits.Length, (first, end) =>
                {
                    for (int i = first; i < end; i++)
                        Interlocked.Increment(ref visits[i]);
                    Thread.Sleep(1);
                }, true);
                Assert.All(visits, count => Assert.Equal(1, count));

                // Each frame the walk runs a shorter call and then a longer one. A worker's claim as the
                // shorter one ends must not run a chunk of the longer one, which the others also run.
                var models = new int[200];
                var renderables = new int[512];
                Action<int, int> readModels = (first, end) => { for (int i = first; i < end; i++) Interlocked.Increment(ref models[i]); };
                Action<int, int> readRenderables = (first, end) => { for (int i = first; i < end; i++) Interlocked.Increment(ref renderables[i]); };
                int frames = 0;
                for (var clock = Stopwatch.StartNew(); clock.ElapsedMilliseconds < 10000; frames++)
                {
                    WalkWorkers.Run(models.Length, readModels, true);
                    WalkWorkers.Run(renderables.Length, readRenderables, true);
                }
                Assert.All(models, count => Assert.Equal(frames, count));
                Assert.All(renderables, count => Assert.Equal(frames, count));

                var failure = new InvalidTimeZoneException("worker");
                var error = Assert.Throws<InvalidOperationException>(() => WalkWorkers.Run(128 * 40, (first, end) =>
                {
                    // Only the workers fail; the caller's chunks take long enough that workers claim some.
                    if (Thread.CurrentThread.Name != null && Thread.CurrentThread.Name.StartsWith("RTHWAccel walk"))
                        throw failure;
                    Thread.Sleep(2);
                }, true));
                Assert.Same(failure, error.InnerException);
            }
            finally
            {
                WalkWorkers.End();
            }
        }

        [Fact]
        public void PhotoControlsScaleMoveRollAndZoomWithinLimits()
        {
            Assert.Equal(new[] { 5f, 0.2f }, new[] { PhotoControls.SpeedFactor(true, false), PhotoControls.SpeedFactor(false, true) });
            // Ctrl moves down: a level move sinks, a downward one stays at -1, both scaled.
            Assert.Equal(new Vector3(0f, -5f, 5f), PhotoControls.Move(new Vector3(0f, 0f, 1f), true, 5f));
            Assert.Equal(-5f, PhotoControls.Move(new Vector3(0f, -1f, 0f), true, 5f).Y);
            // Shift's factor 5 would give 0.05 per step; the cap keeps it at 0.02, so 0.2 at speed 1.
            Assert.Equal(-0.2f, PhotoControls.Roll(-3f, 1f, 5f), 5);
            Assert.Equal(PhotoControls.MaxFov, PhotoControls.Fov(2f, -1200));
        }
    }
}
