using System;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace SpaceEngineers.RTHWAccel
{
  internal sealed class DetourException : Exception
  {
    public DetourException(string message) : base(message) { }
  }

  // A set of detours that are enabled together, and removed as a whole if the set could not be completed
  internal sealed class HookTransaction : IDisposable
  {
    /// <summary>
    /// These are target code addresses, the same ones passed to RemoveHook, not the returned hook
    /// pointers.
    /// </summary>
    private readonly System.Collections.Generic.List<nint> m_targets = new System.Collections.Generic.List<nint>();
    private bool m_committed;

    /// <summary>
    /// The hook is only queued; nothing is enabled until Commit.
    /// </summary>
    public nint Install(MethodBase target, MethodBase detour)
    {
      var hook = Detour.Create(target, detour, out nint code);
      // Recorded only after Create succeeded, so Dispose removes nothing that was never created.
      m_targets.Add(code);
      return hook;
    }

    public void Commit()
    {
      // If the status is nonzero, m_committed stays false and Dispose removes every hook of the
      // set.
      var status = NativeApi.ApplyQueued();
      if (status != 0) throw new DetourException("enabling the hooks failed (MinHook status " + status + ")");
      m_committed = true;
    }

    public void Dispose()
    {
      // After a successful Commit the hooks stay; otherwise, as when an Install threw inside a
      // using block, all are removed.
      if (m_committed) return;
      foreach (var target in m_targets) NativeApi.RemoveHook(target);
      m_targets.Clear();
    }
  }

  internal static unsafe class Detour
  {
    private static delegate* <int, int> s_selfTestOriginal;

    // Where the machine code of a managed method really is: the method is prepared by the JIT and its entry is followed thru any jumps.
    public static nint NativeCode(MethodBase method)
    {
      // Forces the JIT, so the entry leads to compiled code that can be hooked.
      RuntimeHelpers.PrepareMethod(method.MethodHandle);
      byte* code = (byte*) method.MethodHandle.GetFunctionPointer();
      // At most 8 jumps are followed, and a null pointer ends the walk.
      for (int hop = 0; hop < 8 && code != (byte*) 0; hop++)
      {
        // Relative to the end of the 5-byte jump: E9 at 0x1000 with displacement 0x20 lands at
        // 0x1025.
        if (code[0] == 0xe9) code += 5 + *(int*) (code + 1); // jmp rel32
        else if (code[0] == 0xff && code[1] == 0x25) code = (byte*) *(nint*) (code + 6 + *(int*) (code + 2)); // jmp [rip+disp32]
        else if (code[0] == 0x49 && code[1] == 0xba && code[10] == 0xe9) code += 15 + *(int*) (code + 11); // mov r10, imm64; jmp rel32
        else if (code[0] == 0x48 && code[1] == 0xb8 && code[10] == 0xff && code[11] == 0xe0) code = (byte*) *(nint*) (code + 2); // mov rax, imm64; jmp rax
        else break;
      }
      return (nint) code;
    }

    // Creates and enables a single detour; the hook is removed again if it could not be enabled.
    public static nint Install(MethodBase target, MethodBase detour)
    {
      var hook = Create(target, detour, out nint code);
      var status = NativeApi.ApplyQueued();
      if (status != 0)
      {
        NativeApi.RemoveHook(code);
        throw new DetourException("enabling the hook failed (MinHook status " + status + ")");
      }
      return hook;
    }

    // Creates a detour without enabling it: the caller commits the whole set of detours at once.
    public static nint Create(MethodBase target, MethodBase detour, out nint targetCode)
    {
      if (target == null) throw new DetourException("target method not found");
      if (detour == null) throw new DetourException("detour method not found");
      CheckSignatures(target, detour);
      // The followed address is hooked, so calls that arrive thru any of the stubs are caught too.
      targetCode = NativeCode(target);
      var detourCode = NativeCode(detour);
      Log.Debug("Hooking " + Describe(target) + ": entry " + Bytes(target.MethodHandle.GetFunctionPointer()) + ", "
        + string.Format("code 0x{0:X} {1}", (long) targetCode, Bytes(targetCode)));
      var status = NativeApi.CreateHook(targetCode, detourCode, out nint hook);
      // A zero hook pointer counts as failure even with status 0.
      if (status != 0 || hook == IntPtr.Zero)
        throw new DetourException("MinHook status " + status + " for " + Describe(target) + " at 0x" + ((long) targetCode).ToString("X"));
      return hook;
    }

    /// <summary>
    /// Reads the first 16 bytes at the address as hex, for the debug log only.
    /// </summary>
    private static string Bytes(nint address)
    {
      var text = new System.Text.StringBuilder(64);
      byte* code = (byte*) address;
      for (int index = 0; index < 16; index++) text.Append(code[index].ToString("X2"));
      return text.ToString();
    }

    public static string Describe(MethodBase method)
      => method == null ? "<null>" : method.DeclaringType?.FullName + "::" + method.Name;

    // A detour whose signature does not match its target's is rejected right away.
    internal static void CheckSignatures(MethodBase target, MethodBase detour)
    {
      if (!detour.IsStatic) throw new DetourException("detour " + Describe(detour) + " must be static");
      var parameters = target.GetParameters();
      var detourParameters = detour.GetParameters();
      int offset = target.IsStatic ? 0 : 1; // instance methods are detoured thru a static method that has the instance as its 1st parameter
      if (detourParameters.Length != parameters.Length + offset)
        throw new DetourException("parameter count mismatch for " + Describe(target));
      if (!target.IsStatic && detourParameters[0].ParameterType.IsValueType) // 'this' must be taken as a reference
        throw new DetourException("'this' of " + Describe(target) + " must be a reference");
      for (int index = 0; index < parameters.Length; index++)
      {
        var expected = parameters[index].ParameterType;
        var actual = detourParameters[index + offset].ParameterType;
        if (!Compatible(expected, actual))
          throw new DetourException("parameter " + index + " of " + Describe(target) + ": " + expected + " vs " + actual);
      }
      // Constructors are not MethodInfo and count as returning void.
      var resultType = (target as MethodInfo)?.ReturnType ?? typeof(void);
      var detourResult = (detour as MethodInfo)?.ReturnType ?? typeof(void);
      if (resultType != detourResult) throw new DetourException("return type mismatch for " + Describe(target));
    }

    private static bool Compatible(Type expected, Type actual)
    {
      if (expected == actual) return true;
      // a reference type may be taken as 'object' (also by reference), and a struct that wraps a single primitive field as that primitive
      if (actual == typeof(object) && !expected.IsValueType && !expected.IsByRef) return true;
      if (expected.IsByRef && actual.IsByRef && actual.GetElementType() == typeof(object) && !expected.GetElementType().IsValueType) return true;
      // All instance fields count, private ones too, so a struct with a second hidden field does
      // not match.
      if (expected.IsValueType && !expected.IsPrimitive && !expected.IsEnum && actual.IsPrimitive)
      {
        var fields = expected.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        return fields.Length == 1 && fields[0].FieldType == actual;
      }
      return false;
    }

    /// <summary>
    /// Returns null on success and a message otherwise; it never throws.
    /// </summary>
    public static string SelfTest()
    {
      try
      {
        var original = typeof(Detour).GetMethod("SelfTestTarget", BindingFlags.NonPublic | BindingFlags.Static);
        var replacement = typeof(Detour).GetMethod("SelfTestDetour", BindingFlags.NonPublic | BindingFlags.Static);
        s_selfTestOriginal = (delegate* <int, int>) Install(original, replacement);
        int result = SelfTestTarget(4);
        // A result of 5 would mean the undetoured target ran.
        return result == 50 ? null : "self-test returned " + result + ", expected 50";
      }
      catch (Exception ex) { return "self-test failed: " + ex.Message; }
    }

    // Runs the original (4 -> 5) and multiplies its result by 10, so a working detour gives 50.
    [MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization)]
    private static int SelfTestDetour(int value) { return s_selfTestOriginal(value) * 10; }

    // NoInlining: otherwise the detour would break with a JIT compiling this method inline at its call sites
    [MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization)]
    private static int SelfTestTarget(int value) { return value + 1; }
  }
}
