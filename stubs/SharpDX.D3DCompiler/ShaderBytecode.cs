// Stand-in for SharpDX.D3DCompiler (the HLSL compiler): ShaderBytecode.CompileFromFile. A compile reads the
// file and every #include through the given Include, applies the macros to #define/#ifdef/#ifndef/#else/
// #endif, checks the profile and that the entry point is defined, and returns the preprocessed text as a
// stand-in for the bytecode; otherwise it fails with the compiler's style of error text.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using SharpDX.Direct3D;

namespace SharpDX.D3DCompiler
{
    public class ShaderBytecode : DisposeBase
    {
        static readonly string[] s_profiles = { "vs_5_0", "ps_5_0", "cs_5_0" };

        public ShaderBytecode(byte[] data)
        {
            Data = data;
        }

        /// <summary>The compiled shader; here the preprocessed source in UTF-8.</summary>
        public byte[] Data { get; private set; }

        protected override void Dispose(bool disposing)
        {
            // The real bytecode is an unmanaged blob; this one is only let go.
            Data = null;
        }

        public static CompilationResult CompileFromFile(string fileName, string entryPoint, string profile,
            ShaderFlags shaderFlags = ShaderFlags.None, EffectFlags effectFlags = EffectFlags.None,
            ShaderMacro[] defines = null, Include include = null)
        {
            try
            {
                if (Array.IndexOf(s_profiles, profile) < 0)
                    throw new Failure($"{fileName}(1,1): error X3523: invalid target '{profile}'");
                var preprocessor = new Preprocessor(include, defines);
                // The file being compiled has no parent stream, as with the real compiler.
                preprocessor.Run(fileName, File.ReadAllText(fileName), null);
                var code = preprocessor.Output.ToString();
                if (!Regex.IsMatch(code, @"\b" + Regex.Escape(entryPoint) + @"\s*\("))
                    throw new Failure($"{fileName}(1,1): error X3501: '{entryPoint}': entrypoint not found");
                return new CompilationResult(new ShaderBytecode(Encoding.UTF8.GetBytes(code)), Result.Ok);
            }
            catch (Failure ex)
            {
                // The real SharpDX throws a SharpDX.CompilationException here by default. Its constructor
                // looks up the Windows text of the result code (kernel32's FormatMessageW), which Mono does
                // not have, so the stand-in returns the error in the result, as SharpDX does with
                // Configuration.ThrowOnShaderCompileError off.
                return new CompilationResult(null, Result.Fail, ex.Message);
            }
        }

        /// <summary>A compile error on its way out of the compile, its message the compiler's text.</summary>
        sealed class Failure : Exception
        {
            public Failure(string message) : base(message)
            {
            }
        }

        /// <summary>The compiler's first stage: comments, includes, macros and conditionals. Output holds the
        /// active lines of every file, comments blanked out.</summary>
        sealed class Preprocessor
        {
            readonly Include m_include;
            readonly Dictionary<string, string> m_defines = new Dictionary<string, string>();
            public readonly StringBuilder Output = new StringBuilder();

            public Preprocessor(Include include, ShaderMacro[] macros)
            {
                m_include = include;
                foreach (var macro in macros ?? new ShaderMacro[0])
                    m_defines[macro.Name] = macro.Definition ?? "";
            }

            public void Run(string file, string text, Stream stream)
            {
                var lines = StripComments(text).Split('\n');
                // Each open conditional: whether the code around it is active, whether a branch of it was
                // taken, and its line for the error when it is never closed.
                var open = new Stack<(bool Outer, bool Taken, int Line)>();
                bool active = true;
                for (int i = 0; i < lines.Length; i++)
                {
                    var line = lines[i].TrimEnd('\r', ' ', '\t');
                    var match = Regex.Match(line, @"^\s*#\s*(\w+)\s*(.*)$");
                    if (!match.Success)
                    {
                        if (active)
                            Output.Append(line).Append('\n');
                        continue;
                    }
                    string directive = match.Groups[1].Value, rest = match.Groups[2].Value;
                    string at = $"{file}({i + 1},{line.IndexOf('#') + 1})";
                    switch (directive)
                    {
                        case "ifdef":
                        case "ifndef":
                            // Inside an inactive branch nothing is evaluated.
                            bool taken = active && m_defines.ContainsKey(rest) == (directive == "ifdef");
                            open.Push((active, taken, i + 1));
                            active = taken;
                            break;
                        case "else":
                        case "endif":
                            if (open.Count == 0)
                                throw new Failure($"{at}: error X1503: #{directive} without #if");
                            var top = open.Pop();
                            active = directive == "else" ? top.Outer && !top.Taken : top.Outer;
                            if (directive == "else")
                                open.Push((top.Outer, true, top.Line));
                            break;
                        default:
                            if (!active)
                                break;
                            if (directive == "define")
                            {
                                // A function-like macro is kept under its name; its parameters are not needed
                                // for #ifdef.
                                var define = Regex.Match(rest, @"^(\w+)(?:\([^)]*\))?\s*(.*)$");
                                if (!define.Success)
                                    throw new Failure($"{at}: error X1504: invalid #define '{rest}'");
                                m_defines[define.Groups[1].Value] = define.Groups[2].Value;
                            }
                            else if (directive == "include")
                                ReadInclude(file, line, i + 1, rest, stream);
                            else if (directive != "pragma")
                                throw new Failure($"{at}: error X1504: invalid preprocessor command '{directive}'");
                            break;
                    }
                }
                if (open.Count > 0)
                    throw new Failure($"{file}({open.Peek().Line},1): error X1503: unexpected end of file in #if");
            }

            /// <summary>Reads an included file through the Include handler, with the including file's stream as
            /// its parent, and closes it once it and its own includes are read.</summary>
            void ReadInclude(string file, string line, int lineNumber, string target, Stream parent)
            {
                var name = Regex.Match(target, "^(?:\"([^\"]+)\"|<([^>]+)>)$");
                if (!name.Success)
                    throw new Failure($"{file}({lineNumber},1): error X1507: #include expects \"FILENAME\" or <FILENAME>");
                var local = name.Groups[1].Success;
                var fileName = local ? name.Groups[1].Value : name.Groups[2].Value;
                Stream stream = null;
                try
                {
                    stream = m_include?.Open(local ? IncludeType.Local : IncludeType.System, fileName, parent);
                }
                catch (Exception)
                {
                    // A handler that cannot open the file fails the compile, as a null stream does.
                }
                if (stream == null)
                    throw new Failure($"{file}({lineNumber},{line.IndexOf(target, StringComparison.Ordinal) + 2}): " +
                        $"error X1507: failed to open source file: '{fileName}'");
                try
                {
                    string text;
                    using (var reader = new StreamReader(stream, Encoding.UTF8, true, 4096, true))
                        text = reader.ReadToEnd();
                    Run((stream as FileStream)?.Name ?? fileName, text, stream);
                }
                finally
                {
                    m_include.Close(stream);
                }
            }

            /// <summary>Blanks out // and /* */ comments, keeping every line break so line and column numbers
            /// stay those of the file.</summary>
            static string StripComments(string text)
            {
                var result = new StringBuilder(text.Length);
                bool lineComment = false, blockComment = false;
                for (int i = 0; i < text.Length; i++)
                {
                    char c = text[i], next = i + 1 < text.Length ? text[i + 1] : '\0';
                    if (lineComment && c == '\n')
                        lineComment = false;
                    else if (blockComment && c == '*' && next == '/')
                    {
                        blockComment = false;
                        result.Append("  ");
                        i++;
                        continue;
                    }
                    else if (!lineComment && !blockComment && c == '/' && (next == '/' || next == '*'))
                    {
                        lineComment = next == '/';
                        blockComment = next == '*';
                        result.Append("  ");
                        i++;
                        continue;
                    }
                    result.Append((lineComment || blockComment) && c != '\n' ? ' ' : c);
                }
                return result.ToString();
            }
        }
    }
}
