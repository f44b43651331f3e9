// CodeForge 库的替换实现（replacement）：代码编辑器控件，基于 WPF TextBox；只含本项目调用到的成员。
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Input;

namespace CodeForge
{
    /// <summary>C# 代码编辑器：文本编辑 + 自带编译引擎。</summary>
    public class CodeEditorControl : TextBox, IDisposable
    {
        public CodeEditorControl()
        {
            AcceptsReturn = true;
            AcceptsTab = true;
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        }

        public string Code
        {
            get => Text;
            set => Text = value;
        }

        public bool ShowLineNumbers { get; set; }
        public bool ShowCompileButton { get; set; }
        public bool ShowFormatButton { get; set; }
        public bool ShowGenerateButton { get; set; }
        public bool ShowValidateButton { get; set; }

        public CodeForgeEngine Engine { get; } = new CodeForgeEngine();

        /// <summary>编辑器的诊断消息（如添加引用失败的原因）。</summary>
        public event EventHandler<string> DiagnosticMessage;

        /// <summary>用户请求编译（F5）。</summary>
        public event EventHandler CompileRequested;

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            if (e.Key == Key.F5)
            {
                e.Handled = true;
                CompileRequested?.Invoke(this, EventArgs.Empty);
                return;
            }
            base.OnPreviewKeyDown(e);
        }

        /// <summary>在后台编译一个空类，提前加载 Roslyn。</summary>
        public Task WarmupRoslynAsync() => Task.Run(() => new CodeForgeEngine().CompileCode("class Warmup { }", ""));

        public void AddReference(Assembly assembly) => Engine.AddReferenceFromFile(assembly.Location);

        public void AddReferenceFromFile(string path) => Engine.AddReferenceFromFile(path);

        public CodeCompileResult Compile() => Engine.CompileCode(Code, "");

        /// <summary>把诊断列在编辑器的提示里；没有诊断时清空。</summary>
        public void ShowCompileDiagnostics(CodeCompileResult result)
        {
            var lines = result?.Spans.Select(s => $"L{s.Line},C{s.Column} {(s.IsWarning ? "警告" : "错误")}: {s.Message}").ToList();
            ToolTip = lines != null && lines.Count > 0 ? string.Join(Environment.NewLine, lines) : null;
        }

        /// <summary>滚动到第 <paramref name="line"/> 行（从 1 开始）并把光标放到行首。</summary>
        public new void ScrollToLine(int line)
        {
            int index = Math.Max(0, Math.Min(line, LineCount) - 1);
            base.ScrollToLine(index);
            CaretIndex = GetCharacterIndexFromLineIndex(index);
            Focus();
        }

        /// <summary>编辑器不持有非托管资源，无需释放。</summary>
        public void Dispose()
        {
        }

        public IEnumerable<string> GetReferenceNames() => Engine.References.Names;

        /// <summary>把 DLL 归档到运行目录 References（已在其中则不复制）并引用；失败时发出诊断消息并返回 false。</summary>
        public bool InstallAndReferenceDll(string path)
        {
            try
            {
                AssemblyName.GetAssemblyName(path);
                var dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "References");
                Directory.CreateDirectory(dir);
                var target = Path.Combine(dir, Path.GetFileName(path));
                if (!string.Equals(Path.GetFullPath(path), Path.GetFullPath(target), StringComparison.OrdinalIgnoreCase))
                    File.Copy(path, target, true);
                Engine.AddReferenceFromFile(target);
                return true;
            }
            catch (Exception ex)
            {
                DiagnosticMessage?.Invoke(this, $"添加引用失败：{Path.GetFileName(path)}：{ex.Message}");
                return false;
            }
        }

        public void RemoveReferenceByName(string name) => Engine.References.Remove(name);
    }
}
