// Stand-in for SharpDX.D3DCompiler (the HLSL compiler): a compile's result and its flags. Its base class, and
// SharpDX.CompilationException, come from SharpDX itself.

namespace SharpDX.D3DCompiler
{
    [System.Flags]
    public enum ShaderFlags
    {
        None = 0,
    }

    [System.Flags]
    public enum EffectFlags
    {
        None = 0,
    }

    /// <summary>The bytecode of a compile, or its error text in Message with a failed ResultCode
    /// (HasErrors).</summary>
    public class CompilationResult : CompilationResultBase<ShaderBytecode>
    {
        public CompilationResult(ShaderBytecode bytecode, Result resultCode, string message = null)
            : base(bytecode, resultCode, message)
        {
        }
    }
}
