using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Xunit;

namespace SpaceEngineers.RTHWAccel.Tests
{
    // MinHook's three calls in the native layer's stand-in, through the plugin's own Detour and
    // HookTransaction. The table is bound once for the whole process, as Plugin.Start binds it.
    public sealed unsafe class NativeLayerTests
    {
        [DllImport("libc")]
        private static extern int mprotect(IntPtr address, UIntPtr length, int protection);

        static NativeLayerTests()
        {
            NativeTable.Bind();
        }

        // Each test hooks targets of its own, so the tests do not depend on their order.
        [MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization)]
        private static int InstallTarget(int value) { return value + 1; }

        [MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization)]
        private static int CommitTarget(int value) { return value + 1; }

        [MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization)]
        private static int ChangedTarget(int value) { return value + 1; }

        [MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization)]
        private static int RemoveTarget(int value) { return value + 1; }

        private static int Hundredfold(int value) { return value * 100; }

        private static MethodInfo Method(Type type, string name)
        {
            return type.GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static);
        }

        private static MethodInfo Own(string name)
        {
            return Method(typeof(NativeLayerTests), name);
        }

        [Fact]
        public void SelfTestRunsDetourAndOriginal()
        {
            // Taken before the hook: afterwards the entry leads on to the detour.
            nint target = Detour.NativeCode(Method(typeof(Detour), "SelfTestTarget"));

            Assert.Null(Detour.SelfTest());

            // Taken off again, so a later self-test in this process finds the target free.
            Assert.Equal(0, NativeApi.RemoveHook(target));
        }

        [Fact]
        public void InstallThatThrowsLeavesNoHook()
        {
            nint target = Detour.NativeCode(Own("InstallTarget"));

            using (var transaction = new HookTransaction())
            {
                transaction.Install(Own("InstallTarget"), Own("Hundredfold"));
                // The native layer refuses a target that is already queued, so the second Install throws.
                var error = Assert.Throws<DetourException>(() => transaction.Install(Own("InstallTarget"), Own("Hundredfold")));
                Assert.Contains("MinHook status 3", error.Message);
            }

            Assert.Equal(4, InstallTarget(3));
            // Not hooked at all any more: there is nothing left to remove.
            Assert.Equal(4, NativeApi.RemoveHook(target));
        }

        [Fact]
        public void CommitFailureLeavesNoHook()
        {
            nint first = Detour.NativeCode(Own("CommitTarget"));
            nint changed = Detour.NativeCode(Own("ChangedTarget"));
            byte* code = (byte*)changed;
            byte saved = code[0];
            try
            {
                using (var transaction = new HookTransaction())
                {
                    transaction.Install(Own("CommitTarget"), Own("Hundredfold"));
                    transaction.Install(Own("ChangedTarget"), Own("Hundredfold"));
                    // Code that changes after its hook was created no longer matches the trampoline's copy,
                    // so enabling the set fails.
                    long page = (long)changed & ~4095L;
                    Assert.Equal(0, mprotect((IntPtr)page, (UIntPtr)8192, 7));
                    code[0] = 0xcc;
                    Assert.Throws<DetourException>(() => transaction.Commit());
                }
            }
            finally
            {
                code[0] = saved;
            }

            Assert.Equal(4, CommitTarget(3));
            Assert.Equal(4, ChangedTarget(3));
            Assert.Equal(4, NativeApi.RemoveHook(first));
            Assert.Equal(4, NativeApi.RemoveHook(changed));
        }

        [Fact]
        public void RemovedHookRunsOriginal()
        {
            nint target = Detour.NativeCode(Own("RemoveTarget"));
            Detour.Install(Own("RemoveTarget"), Own("Hundredfold"));
            Assert.Equal(300, RemoveTarget(3));

            Assert.Equal(0, NativeApi.RemoveHook(target));

            Assert.Equal(4, RemoveTarget(3));
        }
    }
}
