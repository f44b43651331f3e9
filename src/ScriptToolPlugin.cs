/*
 * A flow node that runs a C# plugin class compiled by ScriptCompiler from the model's Code,
 * instead of holding logic of its own. InitPlugin only queues a background compile check.
 * DeclareOutputs asks TryCreateCached for an instance and returns that instance's outputs.
 * PluginRun calls GetScript, which compiles and runs the user's InitPlugin again only when the
 * code text changed or the last attempt produced no instance. It then injects the host's Model,
 * Context and Registry and forwards PluginRun. Compile, init and run failures all end as a Failed
 * status with an "Error" result and an error log entry.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Plugins.Script.Core;
using Plugins.Script.Models;
using BelreTo;
using BelreTo.FlowEditor.Models;
using BelreTo.FlowEditor.Plugins;
using BelreTo.Global;

namespace Plugins.Script
{
    /// <summary>
    /// C# 脚本节点插件壳子。
    ///
    /// 它自己不写业务逻辑：真正执行时从节点模型的 Code 编译出「继承 BasePlugin&lt;ScriptToolModel&gt; 的插件类」
    /// 实例（见 ScriptCompiler），把它当普通插件那样调用 InitPlugin/Register/PluginRun。
    /// 因此脚本拥有完整的插件能力：读上游变量(GetValue/RegistryOrDebug.ResolveFormula)、取服务
    /// (Service&lt;T&gt;()/Context)、写日志(Log)、访问节点模型(Model)、声明输出(DeclareOutputs)。
    /// </summary>
    [Plugin("C#脚本", PluginCategory.VisionBasic, typeof(ScriptToolModel), typeof(Views.ScriptToolView),
        "CodeBraces",
        Description = "用 CodeForge 完整编辑器编写 C# 脚本节点：脚本类继承 BasePlugin<ScriptToolModel>，" +
                      "可写多个类/添加 DLL 引用/智能补全/编译诊断/一键运行；" +
                      "拥有 GetValue/Log/Service/Model 等普通插件全部能力")]
    [Serializable]
    public class ScriptToolPlugin : BasePlugin<ScriptToolModel>
    {
        /// <summary>
        /// Compiled user plugin instance, reused while the model's Code equals _scriptCode; null
        /// when the last compile or the user's InitPlugin failed.
        /// </summary>
        [NonSerialized] private BasePlugin<ScriptToolModel> _script;
        /// <summary>
        /// Code text of the last compile attempt; it is compared with Model.Code in GetScript.
        /// </summary>
        [NonSerialized] private string _scriptCode;
        /// <summary>
        /// Errors from the last compile attempt plus any init failure; PluginRun joins them into
        /// the Error result.
        /// </summary>
        [NonSerialized] private List<string> _scriptErrors = new List<string>();

        /// <summary>获取（按代码缓存）用户定义的插件实例；失败返回 null 并记下错误。</summary>
        private BasePlugin<ScriptToolModel> GetScript()
        {
            // A null Model or Code is treated as empty text, so the cache comparison never sees
            // null.
            string code = Model?.Code ?? "";
            // A cache hit needs a live instance; after a failed attempt _script is null, so every
            // run compiles again even when the code is unchanged.
            if (_script != null && _scriptCode == code) return _script;
            List<string> errs, warns;
            var s = ScriptCompiler.CreateScript(code, Model, Context, Registry, out errs, out warns);
            // Replaced on each attempt, so errors do not pile up across compiles.
            _scriptErrors = errs ?? new List<string>();
            _scriptCode = code;
            if (s != null)
            {
                _script = s;
                // The user's InitPlugin runs once per compiled instance; if it throws or returns
                // false the instance is dropped and the reason reported, so the next run tries again.
                try { if (!s.InitPlugin()) throw new InvalidOperationException("InitPlugin 返回 false"); }
                catch (Exception ex) { _script = null; _scriptErrors.Add("脚本初始化失败：" + ex.Message); }
            }
            else _script = null;
            return _script;
        }

        /// <summary>把壳子的 Model/Context/Registry 注入用户插件类（它读上游/取服务/写日志靠这些）。</summary>
        private void Inject(BasePlugin<ScriptToolModel> s)
        {
            if (s == null) return;
            // Overwrites the user instance's links on every call, so it sees the host's objects as
            // they are at that moment.
            s.GetModel = Model;
            s.Context = Context;
            s.Registry = Registry;
        }

        public override bool InitPlugin()
        {
            string code = Model?.Code ?? "";
            // 仅在后台做编译校验，不创建实例、不注入运行态——绝不在初始化时执行用户插件。
            System.Threading.Tasks.Task.Run(() =>
            {
                // The result and any exception are discarded; this is only a check and never
                // creates or runs the user class.
                try { List<string> errs, warns; ScriptCompiler.CompileEntry(code, out errs, out warns); } catch { }
            });
            // Reports success whatever the code holds; bad code only surfaces in PluginRun.
            return true;
        }

        public override List<OutputField> DeclareOutputs()
        {
            string code = Model?.Code ?? "";
            // When no instance is available or its DeclareOutputs throws, the node declares an
            // empty output list.
            var s = ScriptCompiler.TryCreateCached(code, Model, Context, Registry);
            if (s != null)
            {
                Inject(s);
                try { return s.DeclareOutputs(); } catch { }
            }
            return new List<OutputField>();
        }

        public override NodeRunStatus PluginRun(CancellationToken token, out Dictionary<string, object> results)
        {
            // Starts non-null so every failure path below can write "Error" into it.
            results = new Dictionary<string, object>();
            var s = GetScript();
            if (s == null)
            {
                // Errors are joined with " | ", so two errors "A" and "B" give "脚本编译失败：A | B".
                results["Error"] = "脚本编译失败：" + string.Join(" | ", (_scriptErrors ?? new List<string>()).ToArray());
                Log(1, $"脚本节点失败: {results["Error"]}", LogLevel.Error);
                return NodeRunStatus.Failed;
            }
            Inject(s);
            try
            {
                Dictionary<string, object> r;
                var status = s.PluginRun(token, out r);
                // The user's dictionary replaces the host's only when it is non-null; a null keeps
                // the empty one.
                if (r != null) results = r;
                return status;
            }
            catch (Exception ex)
            {
                // If the user's PluginRun threw, results is still the host's dictionary, so Error
                // is its only entry.
                results["Error"] = ex.Message;
                Log(1, $"脚本运行异常: {ex.Message}", LogLevel.Error);
                return NodeRunStatus.Failed;
            }
        }
    }
}
