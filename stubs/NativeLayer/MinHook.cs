// Stand-in for MinHook inside the native layer (MH_CreateHook, MH_ApplyQueued, MH_RemoveHook with its
// status numbers), patching x86-64 code for real: a 14-byte absolute jump over the target's first
// instructions, and a trampoline that runs those instructions, relocated by Iced, and jumps back.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Iced.Intel;

namespace NativeLayer
{
    internal static unsafe class MinHook
    {
        // MinHook's status numbers for the cases this layer reports.
        const int Ok = 0, AlreadyCreated = 3, NotCreated = 4, NotExecutable = 7, UnsupportedFunction = 8,
            MemoryAlloc = 9, MemoryProtect = 10;
        // jmp qword ptr [rip+0] followed by the 8-byte address it jumps to.
        const int JumpSize = 14;
        const int PageSize = 4096;

        sealed class Hook
        {
            public IntPtr Target;
            public IntPtr Detour;
            // The target's own bytes that the jump covers, written back on removal.
            public byte[] Saved;
            public bool Applied;
        }

        static readonly Dictionary<long, Hook> s_hooks = new Dictionary<long, Hook>();

        [DllImport("libc", SetLastError = true)]
        static extern int mprotect(IntPtr address, UIntPtr length, int protection);

        [DllImport("libc", SetLastError = true)]
        static extern IntPtr mmap(IntPtr address, UIntPtr length, int protection, int flags, int fd, IntPtr offset);

        [DllImport("libc")]
        static extern int munmap(IntPtr address, UIntPtr length);

        const int ProtReadWriteExec = 7, MapPrivateAnonymous = 0x22;

        // Builds the trampoline for the target and queues the patch; nothing is written to the target yet.
        public static int CreateHook(IntPtr target, IntPtr detour, IntPtr* original)
        {
            lock (s_hooks)
            {
                if (target == IntPtr.Zero || detour == IntPtr.Zero)
                    return Fail(NotExecutable, target, "a null target or detour address");
                if (s_hooks.ContainsKey((long)target))
                    return Fail(AlreadyCreated, target, "the target is already hooked or queued");
                // The decoder reads at most 32 bytes: the jump's 14 plus one instruction of up to 15.
                if (!Executable(target, 32) || !Executable(detour, 1))
                    return Fail(NotExecutable, target, "the target or the detour is not readable executable code");

                var code = new byte[32];
                Marshal.Copy(target, code, 0, code.Length);
                var decoder = Decoder.Create(64, code, (ulong)target);
                var instructions = new List<Instruction>();
                int length = 0;
                while (length < JumpSize)
                {
                    decoder.Decode(out Instruction instruction);
                    if (instruction.IsInvalid)
                        return Fail(UnsupportedFunction, target, "undecodable instruction at +" + length);
                    instructions.Add(instruction);
                    length += instruction.Length;
                    // The code ends here, so the jump would overwrite what follows the function.
                    var flow = instruction.FlowControl;
                    if (length < JumpSize && (flow == FlowControl.Return || flow == FlowControl.UnconditionalBranch ||
                        flow == FlowControl.IndirectBranch))
                        return Fail(UnsupportedFunction, target, "the function ends after " + length + " bytes, " +
                            "too short for the " + JumpSize + "-byte jump");
                }

                IntPtr page = AllocateNear(target);
                if (page == IntPtr.Zero)
                    return Fail(MemoryAlloc, target, "no memory for the trampoline");
                var writer = new BytesWriter();
                string error;
                try
                {
                    if (!BlockEncoder.TryEncode(64, new InstructionBlock(writer, instructions, (ulong)page), out error, out _))
                        error = error ?? "the encoder gave no reason";
                }
                catch (Exception exception) { error = exception.Message; }
                if (error != null)
                {
                    munmap(page, (UIntPtr)PageSize);
                    return Fail(UnsupportedFunction, target, "its first instructions cannot be moved: " + error);
                }
                // After the moved instructions the trampoline jumps back to the rest of the target.
                byte* trampoline = (byte*)page;
                for (int i = 0; i < writer.Bytes.Count; i++)
                    trampoline[i] = writer.Bytes[i];
                WriteJump(trampoline + writer.Bytes.Count, (IntPtr)((byte*)target + length));

                var saved = new byte[JumpSize];
                Array.Copy(code, saved, JumpSize);
                s_hooks[(long)target] = new Hook { Target = target, Detour = detour, Saved = saved };
                if (original != null)
                    *original = page;
                return Ok;
            }
        }

        // Writes the jump of every queued hook; the first failure stops and is returned.
        public static int ApplyQueued()
        {
            lock (s_hooks)
            {
                foreach (var hook in s_hooks.Values)
                {
                    if (hook.Applied)
                        continue;
                    // The trampoline holds copies of the bytes seen at CreateHook; if they changed since,
                    // it would run other code than the target's.
                    for (int i = 0; i < JumpSize; i++)
                        if (((byte*)hook.Target)[i] != hook.Saved[i])
                            return Fail(UnsupportedFunction, hook.Target, "its code changed since the hook was created");
                    if (!Writable(hook.Target))
                        return Fail(MemoryProtect, hook.Target, "its code cannot be made writable (errno " +
                            Marshal.GetLastWin32Error() + ")");
                    WriteJump((byte*)hook.Target, hook.Detour);
                    hook.Applied = true;
                }
                return Ok;
            }
        }

        // Writes the target's own bytes back, or drops a hook that was only queued.
        public static int RemoveHook(IntPtr target)
        {
            lock (s_hooks)
            {
                Hook hook;
                if (!s_hooks.TryGetValue((long)target, out hook))
                    return Fail(NotCreated, target, "the target is not hooked");
                if (hook.Applied)
                {
                    if (!Writable(target))
                        return Fail(MemoryProtect, target, "its code cannot be made writable (errno " +
                            Marshal.GetLastWin32Error() + ")");
                    Marshal.Copy(hook.Saved, 0, target, JumpSize);
                }
                // The trampoline page stays mapped: a thread may still be running in it, or in a detour
                // that calls it.
                s_hooks.Remove((long)target);
                return Ok;
            }
        }

        static int Fail(int status, IntPtr target, string reason)
        {
            Loader.Log(3, "MinHook: status " + status + " for 0x" + ((long)target).ToString("X") + ": " + reason + ".");
            return status;
        }

        static void WriteJump(byte* at, IntPtr destination)
        {
            at[0] = 0xff;
            at[1] = 0x25;
            *(int*)(at + 2) = 0;
            *(IntPtr*)(at + 6) = destination;
        }

        static bool Writable(IntPtr target)
        {
            long start = (long)target & ~(long)(PageSize - 1);
            long end = ((long)target + JumpSize + PageSize - 1) & ~(long)(PageSize - 1);
            return mprotect((IntPtr)start, (UIntPtr)(ulong)(end - start), ProtReadWriteExec) == 0;
        }

        // A page for a trampoline, asked for near the target so that RIP-relative operands still reach
        // (within 2 GB); the kernel takes the hint only where the range is free, so a far page is tried
        // again elsewhere and the last one is kept for the encoder to judge.
        static IntPtr AllocateNear(IntPtr target)
        {
            long[] offsets = { -(1L << 28), 1L << 28, -(1L << 30), 1L << 30, 0 };
            IntPtr page = IntPtr.Zero;
            foreach (long offset in offsets)
            {
                long hint = ((long)target + offset) & ~(long)(PageSize - 1);
                page = mmap((IntPtr)hint, (UIntPtr)PageSize, ProtReadWriteExec, MapPrivateAnonymous, -1, IntPtr.Zero);
                if ((long)page == -1)
                    page = IntPtr.Zero;
                else if (Math.Abs((long)page - (long)target) < (1L << 31) - PageSize || offset == 0)
                    return page;
                else
                    munmap(page, (UIntPtr)PageSize);
            }
            return page;
        }

        // Whether [address, address + length) lies in mappings that are readable and executable, as the
        // process's memory map lists them.
        static bool Executable(IntPtr address, int length)
        {
            long first = (long)address, last = first + length - 1;
            bool firstFound = false, lastFound = false;
            foreach (string line in File.ReadAllLines("/proc/self/maps"))
            {
                // "start-end perms offset dev inode path", addresses in hex.
                string[] fields = line.Split(' ');
                string[] range = fields[0].Split('-');
                long start = Convert.ToInt64(range[0], 16), end = Convert.ToInt64(range[1], 16);
                if (fields[1][0] != 'r' || fields[1][2] != 'x')
                    continue;
                firstFound |= first >= start && first < end;
                lastFound |= last >= start && last < end;
            }
            return firstFound && lastFound;
        }

        // Collects the encoder's output before it is copied to the trampoline page.
        sealed class BytesWriter : CodeWriter
        {
            public readonly List<byte> Bytes = new List<byte>();

            public override void WriteByte(byte value)
            {
                Bytes.Add(value);
            }
        }
    }
}
