/*
 * Copies the game's frame constants struct into unmanaged memory. Resolve emits one dynamic method
 * that measures the field's type and another that block-copies the field to a given pointer.
 * Capture returns a zero pointer until Resolve has run or when the size differs from the expected
 * one.
 */
using System;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.InteropServices;

namespace SpaceEngineers.RTHWAccel
{
  // A copy of 'VRageRender.MyCommon.FrameConstantsData', taken by an emitted block copy of the field's own size.
  internal static class GameFrame
  {
    /// <summary>
    /// Capture refuses any other size and returns a zero pointer.
    /// </summary>
    public const int ExpectedSize = 1280;

    private static Action<nint> s_copy;
    private static nint s_buffer;

    public static int Size { get; private set; }

    internal static void Resolve(Assembly render11)
    {
      var common = GameReflection.Type(render11, "VRageRender.MyCommon");
      var field = common.GetField("FrameConstantsData", BindingFlags.Static | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
        ?? throw new DetourException("VRageRender.MyCommon::FrameConstantsData not found");
      var sizeOf = new DynamicMethod("SizeOfFrameConstants", typeof(int), Type.EmptyTypes, typeof(GameFrame).Module, true);
      var il = sizeOf.GetILGenerator();
      il.Emit(OpCodes.Sizeof, field.FieldType);
      il.Emit(OpCodes.Ret);
      // The size is emitted with sizeof because the field's type is only known at run time.
      Size = ((Func<int>) sizeOf.CreateDelegate(typeof(Func<int>))).Invoke();

      var copy = new DynamicMethod("CopyFrameConstants", null, new[] { typeof(nint) }, typeof(GameFrame).Module, true);
      il = copy.GetILGenerator();
      il.Emit(OpCodes.Ldarg_0);
      // Pushes the destination argument, then the field's address as source, then the size, as
      // cpblk expects.
      il.Emit(OpCodes.Ldsflda, field);
      il.Emit(OpCodes.Ldc_I4, Size);
      il.Emit(OpCodes.Cpblk);
      il.Emit(OpCodes.Ret);
      s_copy = (Action<nint>) copy.CreateDelegate(typeof(Action<nint>));
    }

    // Copies the frame constants into an unmanaged buffer that is allocated once and reused
    public static nint Capture()
    {
      if (s_copy == null || Size != ExpectedSize) return IntPtr.Zero;
      // Allocated on the first capture and kept; each capture overwrites it, so callers get the
      // same pointer with the latest contents.
      if (s_buffer == IntPtr.Zero) s_buffer = Marshal.AllocHGlobal(Size);
      s_copy(s_buffer);
      return s_buffer;
    }
  }
}
