/*
 * The settings view of the script node, built around a CodeForge editor bound to the
 * ScriptToolModel in DataContext. On load it fills the editor with the model's code or a template
 * and adds platform assemblies to the completion references once. It also warms up Roslyn and ties
 * the editor's disposal to the host window. Compile uses the editor's own compiler and fills the
 * diagnostics list. Run instead builds an instance with ScriptCompiler over a temporary model and
 * calls its PluginRun directly, with Console output redirected into the output box. The
 * diagnostics collection is the shared state: compile and run rebuild it, and RefreshErrorCount
 * and the double-click handler read it. SaveChanges writes the editor text back to the model.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Controls;
using CodeForge;
using Plugins.Script.Core;
using Plugins.Script.Models;
using BelreTo.Dialogs.Dialogs;
using BelreTo.FlowEditor.Models;
using BelreTo.FlowEditor.Plugins;

namespace Plugins.Script.Views
{
    // ==================== 诊断项（错误解释面板）====================
    /// <summary>编译诊断的一项：严重度 + 可定位的报错文本 + 行列。</summary>
    public class DiagnosticItem
    {
        public string SeverityText { get; set; }
        public System.Windows.Media.Brush SeverityBrush { get; set; }
        /// <summary>
        /// Carries an "L{line},C{column}" prefix only when the source gave a line above zero.
        /// </summary>
        public string Display { get; set; }
        public int Line { get; set; }
        public int Column { get; set; }
        public bool IsWarning { get; set; }
    }

    public partial class ScriptToolView : UserControl, IPluginViewSave, IPluginViewTip
    {
        /// <summary>
        /// Template used when there is no model or the model has no code. It is a complete class
        /// deriving BasePlugin&lt;ScriptToolModel&gt; that declares one output and fills it in
        /// PluginRun.
        /// </summary>
        private const string DefaultCode =
            "using System;\r\n" +
            "using System.Collections.Generic;\r\n" +
            "using System.Linq;\r\n" +
            "using System.Threading;\r\n" +
            "using BelreTo;                         // LogLevel\r\n" +
            "using BelreTo.Core;                    // CoreManager\r\n" +
            "using BelreTo.Camera;                  // CameraManager\r\n" +
            "using BelreTo.Camera.Images;           // GenImage\r\n" +
            "using BelreTo.FlowEditor.Plugins;      // BasePlugin\r\n" +
            "using BelreTo.FlowEditor.Models;       // OutputField / NodeRunStatus\r\n" +
            "using BelreTo.FlowEngine.FormulaData;  // FormulaBound\r\n" +
            "using Plugins.Script.Models;           // ScriptToolModel\r\n" +
            "\r\n" +
            "// ══════════════════════════════════════════════════════════════════════\r\n" +
            "// 脚本入口类：继承 BasePlugin<ScriptToolModel> —— 就是一个完整的插件类，\r\n" +
            "// 拥有和普通插件一模一样的能力：\r\n" +
            "//   读上游变量： GetValue<T>(FormulaBound)  或  RegistryOrDebug.ResolveFormula(Model.FlowId, \"&{节点.字段}\")\r\n" +
            "//   取平台服务： Service<CameraManager>()  /  Context  /  CoreManager.Camera\r\n" +
            "//   写插件日志： Log(2, \"...\")\r\n" +
            "//   节点模型：   Model\r\n" +
            "// 运行时自动查找「继承 BasePlugin<ScriptToolModel> 的类」，注入 Model/Context/Registry 后调用 PluginRun。\r\n" +
            "// 下面两个方法已写好，随便改；也可以自由增删 using、添加任意多个类/方法。\r\n" +
            "// ══════════════════════════════════════════════════════════════════════\r\n" +
            "public class MyScript : BasePlugin<ScriptToolModel>\r\n" +
            "{\r\n" +
            "    // 声明本节点输出字段（下游节点可按 \"&{本节点.字段名}\" 引用）\r\n" +
            "    public override List<OutputField> DeclareOutputs()\r\n" +
            "    {\r\n" +
            "        return new List<OutputField>\r\n" +
            "        {\r\n" +
            "            new OutputField(\"结果\", typeof(object)),\r\n" +
            "        };\r\n" +
            "    }\r\n" +
            "\r\n" +
            "    // 节点执行入口 —— 想咋写咋写\r\n" +
            "    public override NodeRunStatus PluginRun(CancellationToken token, out Dictionary<string, object> results)\r\n" +
            "    {\r\n" +
            "        results = new Dictionary<string, object>();\r\n" +
            "        try\r\n" +
            "        {\r\n" +
            "            // 读上游示例： var img = RegistryOrDebug.ResolveFormula(Model.FlowId, \"&{图像采集.图像}\") as GenImage;\r\n" +
            "            // 取服务示例： var cam = Service<CameraManager>();\r\n" +
            "\r\n" +
            "            Log(2, \"脚本开始执行\");\r\n" +
            "\r\n" +
            "            object result = 1 + 1;\r\n" +
            "\r\n" +
            "            results[\"结果\"] = result;\r\n" +
            "            return NodeRunStatus.Success;\r\n" +
            "        }\r\n" +
            "        catch (Exception ex)\r\n" +
            "        {\r\n" +
            "            results[\"Error\"] = ex.Message;\r\n" +
            "            Log(1, \"脚本异常: \" + ex.Message, LogLevel.Error);\r\n" +
            "            return NodeRunStatus.Failed;\r\n" +
            "        }\r\n" +
            "    }\r\n" +
            "}\r\n";

        /// <summary>
        /// Follows DataContext; null whenever DataContext is not a ScriptToolModel.
        /// </summary>
        private ScriptToolModel _model;
        private bool _initialized;
        private bool _refsAdded; // 平台程序集只加一次（切流程时 OnLoaded 会再次触发）
        /// <summary>
        /// Source of ErrorListBox. CompileCode and RunScript rebuild it; RefreshErrorCount counts
        /// it.
        /// </summary>
        private readonly ObservableCollection<DiagnosticItem> _diagnostics = new ObservableCollection<DiagnosticItem>();

        /// <summary>
        /// 在该视图类型首次被引用时初始化 CodeForge 运行时（只执行一次）。
        /// </summary>
        static ScriptToolView()
        {
            // Exceptions are swallowed because a throwing static constructor would make every
            // later construction of this view fail with TypeInitializationException.
            try { CodeForgeRuntime.Initialize(); } catch { }
        }

        private ScriptToolModel Model => _model;

        public ScriptToolView()
        {
            InitializeComponent();
            // OnLoaded reads whatever model is current when the view loads.
            DataContextChanged += (s, e) => _model = e.NewValue as ScriptToolModel;
            // 错误解释绑定到诊断列表
            ErrorListBox.ItemsSource = _diagnostics;
            // 编辑器的诊断消息写到输出区；编辑器请求编译时走 CompileCode
            Editor.DiagnosticMessage += (s, msg) => Dispatcher.BeginInvoke((Action)(() => AppendOutput(msg)));
            Editor.CompileRequested += (s, e) => Dispatcher.BeginInvoke((Action)CompileCode);
            Loaded += OnLoaded;
        }

        private void OnLoaded(object sender, System.Windows.RoutedEventArgs e)
        {
            if (_model != null)
            {
                // A blank NodeName falls back to the fixed title.
                TxtTitle.Text = string.IsNullOrWhiteSpace(_model.NodeName) ? "C#脚本" : _model.NodeName;
                // An empty Code counts as no code and shows the template, so saving without edits
                // stores the template.
                Editor.Code = string.IsNullOrEmpty(_model.Code) ? DefaultCode : _model.Code;
            }
            else
            {
                Editor.Code = DefaultCode;
            }

            // 平台装配（提示里能出现 Service()/Context/Log() 等继承自 BasePlugin&lt;ScriptToolModel&gt; 的成员），只需一次
            if (!_refsAdded)
            {
                // All platform references are added inside one batch scope, which the using block
                // closes even if adding fails.
                using (Editor.Engine.References.BeginBatch())
                {
                    AddPlatformReferences();
                }
                // Set after the batch, so a later load (for example after switching flows) skips
                // the whole step.
                _refsAdded = true;
            }

            // 提前异步预热 Roslyn，减轻进入插件后补全的滞后
            try { _ = Editor.WarmupRoslynAsync(); } catch { }

            // 编辑器在宿主窗口关闭时才释放：卸载（如切流程）后同一视图还会再次加载
            var host = System.Windows.Window.GetWindow(this);
            // Removing first keeps a single Closed handler across repeated loads under the same
            // window.
            if (host != null) { host.Closed -= OnHostClosed; host.Closed += OnHostClosed; }

            _initialized = true;
            // Diagnostics are not cleared on load, so the count includes items left from before an
            // unload.
            RefreshErrorCount();
            AppendOutput("就绪 · 顶部「引用」=程序集引用管理 · 编译(F5)/运行 · 入口=继承 BasePlugin<ScriptToolModel> 的类（默认 MyScript）");
        }

        private void OnHostClosed(object sender, EventArgs e)
        {
            // Disposal waits for the host window to close, because an unloaded view can be loaded
            // again.
            try { Editor.Dispose(); } catch { }
        }

        /// <summary>把平台自身的程序集加进补全引用，调用中能直接看到 Service()/Context/Log() 等成员提示（不加也能运行，只是补全里没有这些成员）。</summary>
        private void AddPlatformReferences()
        {
            // 1) 注册 ScriptToolModel 所属程序集
            try { Editor.AddReference(typeof(ScriptToolModel).Assembly); } catch { }

            // 2) 当前 AppDomain 里已加载的、名称以 BelreTo 开头且有磁盘文件的程序集（按路径去重）
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Only BelreTo assemblies that are not dynamic and have an existing file on disk are
            // used, since references are added by file path.
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                try
                {
                    // Dynamic assemblies have no file, and references here are added by path.
                    if (asm.IsDynamic) continue;
                    // A null name becomes empty and then fails the prefix test.
                    var name = asm.GetName().Name ?? "";
                    if (!name.StartsWith("BelreTo", StringComparison.OrdinalIgnoreCase)) continue;
        
                    var path = asm.Location;
                    if (string.IsNullOrEmpty(path) || !System.IO.File.Exists(path)) continue;
                    // Dedupe is by path, ignoring case, so one file loaded twice is added once.
                    if (!seen.Add(path)) continue;
        
                    // Each assembly has its own try, so one bad file does not end the loop.
                    Editor.AddReferenceFromFile(path);
                }
                catch
                {
                }
            }
        
            // 3) References 目录下的 .dll（运行目录 / 运行时目录）
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            string[] refDirs =
            {
                System.IO.Path.Combine(baseDir, "References"),
                System.IO.Path.Combine(BelreTo.PathHelper.RuntimeDir, "References")
            };
            foreach (var dir in refDirs)
            {
                try
                {
                    if (!System.IO.Directory.Exists(dir)) continue;
                    // Only top-level *.dll files are taken, not subfolders or .exe files.
                    foreach (var f in System.IO.Directory.GetFiles(dir, "*.dll"))
                    {
                        try { Editor.AddReferenceFromFile(f); }
                        catch { }
                    }
                }
                catch { }
            }
        }

        private void BtnRefs_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            var owner = System.Windows.Window.GetWindow(this);
            // The dialog changes this editor's references directly; nothing is recompiled when it
            // closes.
            var dlg = new ScriptReferenceDialog(Editor, owner);
            // Centering on the owner applies only when the view is inside a window.
            if (owner != null) { dlg.Owner = owner; dlg.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner; }
            dlg.ShowDialog();
        }

        private void BtnCompile_Click(object sender, System.Windows.RoutedEventArgs e) => CompileCode();

        private void BtnRun_Click(object sender, System.Windows.RoutedEventArgs e) => RunScript();

        private void BtnClearOutput_Click(object sender, System.Windows.RoutedEventArgs e) => OutputTextBox.Text = "";

        /// <summary>编译当前代码（只出诊断，不运行）。</summary>
        private void CompileCode()
        {
            // The list is replaced on each compile, while the output box keeps growing.
            ClearDiagnostics();
            AppendOutput($"======== 编译 {DateTime.Now:HH:mm:ss} ========");
            try
            {
                // Uses the editor's own compiler, not ScriptCompiler. A null result prints only
                // the header line.
                var r = Editor.Compile();
                Editor.ShowCompileDiagnostics(r);
                if (r != null)
                {
                    // Positioned spans are preferred, and plain Errors are used only when there
                    // are none, so an error is not listed twice. With 2 spans and 2 errors the
                    // list gets 2 items. Warnings outside the spans go only to the output box.
                    bool hasSpans = r.Spans != null && r.Spans.Count > 0;
                    if (hasSpans)
                        foreach (var sp in r.Spans) AddDiagnostic(sp.IsWarning, sp.Message, sp.Line, sp.Column);
                    else if (r.Errors != null)
                        foreach (var er in r.Errors) AddDiagnostic(false, er, 0, 0);
                    if (r.Warnings != null)
                        foreach (var w in r.Warnings) AppendOutput("  [警告] " + w);
                    // Prints the size of the emitted assembly, or 0 when there are no bytes.
                    AppendOutput(r.Success ? $"  ✅ 编译成功（{(r.AssemblyBytes != null ? r.AssemblyBytes.Length : 0)} bytes）" : "  ❌ 编译失败");
                }
            }
            catch (Exception ex)
            {
                AppendOutput($"  💥 编译异常：{ex.Message}");
                // The exception becomes one error item with no position.
                AddDiagnostic(false, ex.Message, 0, 0);
            }
            RefreshErrorCount();
        }

        /// <summary>编译并真正执行（捕获 Console 输出到输出区）。设计期可用：Service/CoreManager 等真实服务可用，上游流程变量无数据。</summary>
        private void RunScript()
        {
            // The list is cleared; on the success path nothing is added and the count label is
            // left as it was.
            ClearDiagnostics();
            AppendOutput($"======== 运行 {DateTime.Now:HH:mm:ss} ========");
            AppendOutput("（设计期：Service/CoreManager 可用；上游流程变量无数据；Log 写入平台日志）");

            // 用临时模型编译并创建脚本插件实例
            var tm = new ScriptToolModel { Code = Editor.Code ?? "" };
            // Model fields the script may read get fixed design-time values, because this model
            // belongs to no flow.
            SetDesignTimeNames(tm);

            List<string> errs, warns;
            BasePlugin<ScriptToolModel> inst;
            try
            {
                // Passes ServiceRegistry.Default as context and null as registry, where the node
                // plugin passes its host's objects.
                inst = ScriptCompiler.CreateScript(Editor.Code ?? "", tm, BelreTo.Global.ServiceRegistry.Default, null, out errs, out warns);
            }
            catch (Exception ex) { AppendOutput($"💥 编译异常：{ex.Message}"); return; }

            if (inst == null)
            {
                // 整体编译失败 —— 全部错误进诊断列表
                if (errs != null)
                    foreach (var er in errs) { AppendOutput("  [错误] " + er); AddDiagnostic(false, er, 0, 0); }
                RefreshErrorCount();
                AppendOutput("  ❌ 编译失败，未运行");
                return;
            }
            if (warns != null)
                foreach (var w in warns) AppendOutput("  [警告] " + w);

            // 执行脚本的 PluginRun，期间把 Console 输出重定向到缓冲区
            Dictionary<string, object> results = null;
            // Stays Failed when PluginRun throws.
            var status = NodeRunStatus.Failed;
            string capturedConsole;
            // Console is process-wide, so the old writers are saved here and restored in finally,
            // even when the run throws.
            var oldOut = Console.Out; var oldErr = Console.Error;
            var sw = new System.IO.StringWriter();
            try
            {
                // Anything in the process that writes to Console during the run also lands in this
                // buffer.
                Console.SetOut(sw); Console.SetError(sw);
                status = inst.PluginRun(System.Threading.CancellationToken.None, out results);
            }
            catch (Exception ex) { AppendOutput($"💥 运行异常：{ex}"); }
            finally { Console.SetOut(oldOut); Console.SetError(oldErr); }
            // The captured text is printed once after restoring, with trailing whitespace trimmed.
            capturedConsole = sw.ToString();

            if (!string.IsNullOrEmpty(capturedConsole)) AppendOutput(capturedConsole.TrimEnd());
            AppendOutput($"  状态 = {status}");
            // Each result is listed as key = value, with null values shown as "null".
            if (results != null) foreach (var kv in results) AppendOutput($"     {kv.Key} = {kv.Value ?? "null"}");
        }

        /// <summary>写设计期占位的流程名/节点名（脚本里用到的 FlowName/NodeName 需非空）。</summary>
        private static void SetDesignTimeNames(ScriptToolModel m)
        {
            // Both names are written through reflection on BasePluginModel.
            SetProp(m, "FlowName", "脚本测试");
            SetProp(m, "NodeName", "设计期运行");
        }

        private static void SetProp(object obj, string propName, object value)
        {
            try
            {
                // GetProperty finds public properties only, while GetSetMethod(true) also returns
                // a non-public setter. A missing property or setter leaves the model unchanged.
                var pi = typeof(BasePluginModel).GetProperty(propName);
                if (pi == null) return;
                var setter = pi.GetSetMethod(true);
                if (setter != null) setter.Invoke(obj, new[] { value });
            }
            catch { }
        }

        // ---------- 编译诊断 / 错误解释面板 ----------
        private void ClearDiagnostics() => _diagnostics.Clear();

        private void AddDiagnostic(bool isWarning, string message, int line, int column)
        {
            // A line of 0 gives no "L,C" prefix, yet Line and Column are stored as 1.
            _diagnostics.Add(new DiagnosticItem
            {
                IsWarning = isWarning,
                SeverityText = isWarning ? "警告" : "错误",
                SeverityBrush = isWarning ? System.Windows.Media.Brushes.Goldenrod : System.Windows.Media.Brushes.IndianRed,
                Line = Math.Max(1, line),
                Column = Math.Max(1, column),
                Display = (line > 0 ? $"L{line},C{column}  " : "") + message
            });
        }

        private void RefreshErrorCount()
        {
            int errs = 0, warns = 0;
            foreach (var d in _diagnostics) { if (d.IsWarning) warns++; else errs++; }
            // For example, 2 errors and 1 warning give "（2 错误 / 1 警告）".
            ErrorCount.Text = $"（{errs} 错误 / {warns} 警告）";
        }

        /// <summary>双击诊断项：滚动到对应代码行。</summary>
        private void ErrorListBox_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            try
            {
                if (!(ErrorListBox.SelectedItem is DiagnosticItem d) || d.Line < 1) return;
                Editor.ScrollToLine(d.Line);
            }
            catch { }
        }

        // ---------- IPluginViewSave ----------
        public void SaveChanges()
        {
            // Without a model nothing is saved; null editor text is stored as an empty string.
            if (_model == null) return;
            _model.Code = Editor.Code ?? "";
        }

        // ---------- IPluginViewTip ----------
        /// <summary>
        /// 提示交给宿主「节点插件视窗」自己渲染。
        /// </summary>
        private PluginViewDialog HostDialog => System.Windows.Window.GetWindow(this) as PluginViewDialog;

        public void ShowTip(string message)
        {
            // A tip is dropped when the view is not hosted in a PluginViewDialog.
            HostDialog?.ShowTip(message);
        }

        public void ShowHoverHint(string message)
        {
            HostDialog?.ShowHoverHint(message);
        }

        // ---------- 输出 ----------
        private void AppendOutput(string text)
        {
            OutputTextBox.AppendText(text + Environment.NewLine);
            // Scrolls after each append so the newest line stays visible.
            OutputTextBox.ScrollToEnd();
        }
    }
}
