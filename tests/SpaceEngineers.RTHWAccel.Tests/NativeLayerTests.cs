using System;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Xunit;

namespace SpaceEngineers.RTHWAccel.Tests
{
    // The native layer's stand-in as the plugin meets it: its start, which reads the settings file's Enabled switch,
    // and MinHook's calls through the plugin's own HookTransaction. The table is bound once for the whole process, as
    // Plugin.Start binds it.
    public sealed unsafe class NativeLayerTests
    {
        [DllImport("libc")]
        private static extern int mprotect(IntPtr address, UIntPtr length, int protection);

        static NativeLayerTests()
        {
            NativeTable.Bind();
        }

        [MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization)]
        private static int CommitTarget(int value) { return value + 1; }

        [MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization)]
        private static int ChangedTarget(int value) { return value + 1; }

        private static int Hundredfold(int value) { return value * 100; }

        private static MethodInfo Own(string name)
        {
            return typeof(NativeLayerTests).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static);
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
            // Neither target is hooked any more: there is nothing left to remove.
            Assert.Equal(4, NativeApi.RemoveHook(first));
            Assert.Equal(4, NativeApi.RemoveHook(changed));
        }

        [Fact]
        public void ASettingsFileThatDisablesThePluginKeepsItUnstarted()
        {
            string folder = Path.Combine(Path.GetTempPath(), "RTHWAccel-disabled-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                string settings = Path.Combine(folder, "SpaceEngineers.RTHWAccel.ini");
                File.WriteAllText(settings, "[General]\nEnabled = false\n");

                NativeLayer.Loader.Start(AppDomain.CurrentDomain.BaseDirectory, settings);

                string[] log = File.ReadAllLines(Path.Combine(folder, "SpaceEngineers.RTHWAccel.log"));
                Assert.Equal(new[] { "INFO The plugin is disabled in its settings file (" + settings + "); not started." }, log);
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }
    }
}
