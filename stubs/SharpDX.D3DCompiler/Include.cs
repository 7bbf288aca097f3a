// Stand-in for SharpDX.D3DCompiler (the HLSL compiler): the include callback (ID3DInclude) through which
// a compile opens every file a shader includes.
using System.IO;

namespace SharpDX.D3DCompiler
{
    /// <summary>How an #include names its file: "file" is Local, &lt;file&gt; is System.</summary>
    public enum IncludeType
    {
        Local = 0,
        System = 1,
    }

    /// <summary>Opens the files a shader includes. The parent stream is the including file's stream, or null
    /// for the file being compiled; Close is called once the compiler is done with a stream.</summary>
    public interface Include : ICallbackable
    {
        Stream Open(IncludeType type, string fileName, Stream parentStream);
        void Close(Stream stream);
    }
}
