// CodeForge 库的替换实现（replacement）：编译引擎，用 Roslyn (Microsoft.CodeAnalysis.CSharp) 真正编译；只含本项目调用到的成员。
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;

namespace CodeForge
{
    /// <summary>编译引擎：把一份源码编译成内存中的 DLL。</summary>
    public class CodeForgeEngine
    {
        /// <summary>运行中框架的核心程序集（mscorlib / System / System.Core），每次编译都引用。</summary>
        private static readonly MetadataReference[] _coreReferences =
            new[] { typeof(object), typeof(Uri), typeof(Enumerable) }
                .Select(t => (MetadataReference)MetadataReference.CreateFromFile(t.Assembly.Location)).ToArray();

        public CodeForgeEngine()
        {
            CodeForgeRuntime.Initialize();
        }

        public CodeReferenceSet References { get; } = new CodeReferenceSet();

        /// <summary>按文件路径添加引用；文件不是可加载的程序集时抛出异常。</summary>
        public void AddReferenceFromFile(string path) => References.Add(path);

        /// <summary>编译单个源文件；名称为空时生成唯一的程序集名（每次编译都加载进同一 AppDomain）。</summary>
        public CodeCompileResult CompileCode(string code, string assemblyName)
        {
            if (string.IsNullOrEmpty(assemblyName)) assemblyName = "Script_" + Guid.NewGuid().ToString("N");
            var compilation = CSharpCompilation.Create(assemblyName,
                new[] { CSharpSyntaxTree.ParseText(code ?? "") },
                _coreReferences.Concat(References.MetadataReferences),
                new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary));
            using (var ms = new MemoryStream())
            {
                var emit = compilation.Emit(ms);
                var result = new CodeCompileResult { Success = emit.Success, AssemblyBytes = emit.Success ? ms.ToArray() : null };
                foreach (var d in emit.Diagnostics)
                {
                    if (d.Severity != DiagnosticSeverity.Error && d.Severity != DiagnosticSeverity.Warning) continue;
                    bool isWarning = d.Severity == DiagnosticSeverity.Warning;
                    (isWarning ? result.Warnings : result.Errors).Add(d.ToString());
                    var pos = d.Location.GetLineSpan().StartLinePosition;
                    result.Spans.Add(new CodeDiagnosticSpan
                    {
                        IsWarning = isWarning,
                        Message = d.GetMessage(),
                        Line = pos.Line + 1,
                        Column = pos.Character + 1
                    });
                }
                return result;
            }
        }
    }

    /// <summary>引擎的引用集合：程序集名 → 文件。</summary>
    public class CodeReferenceSet
    {
        private readonly Dictionary<string, MetadataReference> _references = new Dictionary<string, MetadataReference>(StringComparer.OrdinalIgnoreCase);

        internal IEnumerable<string> Names => _references.Keys.ToList();

        internal IEnumerable<MetadataReference> MetadataReferences => _references.Values.ToList();

        internal void Add(string path)
        {
            // GetAssemblyName throws for a file that is no assembly.
            var name = AssemblyName.GetAssemblyName(path).Name;
            _references[name] = MetadataReference.CreateFromFile(path);
            CodeForgeRuntime.ReferencePaths[name] = path;
        }

        internal void Remove(string name) => _references.Remove(name);

        /// <summary>批量修改引用；本实现每次修改即时生效，批次无需延后的工作。</summary>
        public IDisposable BeginBatch() => new Batch();

        private sealed class Batch : IDisposable
        {
            public void Dispose()
            {
            }
        }
    }

    /// <summary>CodeForge 运行时：让从内存加载的编译结果在运行时找到它引用的 DLL。</summary>
    public static class CodeForgeRuntime
    {
        /// <summary>所有引擎登记过的引用：程序集名 → 文件。</summary>
        internal static readonly ConcurrentDictionary<string, string> ReferencePaths = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private static int _initialized;

        /// <summary>安装程序集解析；重复调用不再安装。</summary>
        public static void Initialize()
        {
            if (Interlocked.Exchange(ref _initialized, 1) == 1) return;
            AppDomain.CurrentDomain.AssemblyResolve += (s, e) =>
                ReferencePaths.TryGetValue(new AssemblyName(e.Name).Name, out var path) ? Assembly.LoadFrom(path) : null;
        }
    }

    /// <summary>编译结果。</summary>
    public class CodeCompileResult
    {
        public bool Success { get; set; }
        public List<string> Errors { get; } = new List<string>();
        public List<string> Warnings { get; } = new List<string>();
        public byte[] AssemblyBytes { get; set; }
        public List<CodeDiagnosticSpan> Spans { get; } = new List<CodeDiagnosticSpan>();
    }

    /// <summary>带位置的诊断（行列从 1 开始）。</summary>
    public class CodeDiagnosticSpan
    {
        public bool IsWarning { get; set; }
        public string Message { get; set; }
        public int Line { get; set; }
        public int Column { get; set; }
    }
}
