/*
 * Holds a script tool node's data: the base plugin model plus the user's C# source, which starts
 * out as a built-in template. The template is a complete MyScript class deriving from
 * BasePlugin<ScriptToolModel> that declares one object output; in PluginRun it logs, stores 1 + 1
 * under that output and returns Success, or on an exception stores the message under Error, logs
 * it and returns Failed. Because the class is named MyScript, ScriptCompiler's entry search
 * returns it ahead of any other subclass the user adds.
 */
using System;
using System.ComponentModel;
using BelreTo.FlowEditor.Plugins;

namespace Plugins.Script.Models
{
    /// <summary>
    /// 脚本工具节点模型 —— 运行时编译用户 C# 脚本的工具。
    /// 脚本使用体验等同普通插件：声明 <c>public class MyScript : BasePlugin&lt;ScriptToolModel&gt;</c>，
    /// 在 <c>PluginRun</c> 里读上游变量、用 <c>Service&lt;T&gt;()</c> / <c>Context</c> 拿平台能力、
    /// <c>Log(...)</c> 写插件日志，并通过 <c>results</c> 向下游输出。
    /// </summary>
    [Serializable]
    public class ScriptToolModel : BasePluginModel
    {
        /// <summary>工具端默认模板 —— 普通插件的形态（类继承 BasePlugin&lt;ScriptToolModel&gt;，PluginRun 返回 NodeRunStatus 且 results 为 out 参数）。
        /// <para>用户脚本可以多加 using、多加类/方法。</para></summary>
        public const string DefaultCode =
@"using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using BelreTo;                         // LogLevel
using BelreTo.Core;                    // CoreManager
using BelreTo.Camera;                  // CameraManager
using BelreTo.Camera.Images;           // GenImage
using BelreTo.FlowEditor.Plugins;      // BasePlugin
using BelreTo.FlowEditor.Models;       // OutputField / NodeRunStatus
using BelreTo.FlowEngine.FormulaData;  // FormulaBound
using Plugins.Script.Models;           // ScriptToolModel

// ══════════════════════════════════════════════════════════════════════
// 脚本入口类：继承 BasePlugin<ScriptToolModel> —— 就是一个完整的插件类，
// 拥有和普通插件一模一样的能力：
//   读上游变量： GetValue<T>(FormulaBound)  或  RegistryOrDebug.ResolveFormula(Model.FlowId, ""&{节点.字段}"")
//   取平台服务： Service<CameraManager>()  /  Context  /  CoreManager.Camera
//   写插件日志： Log(2, ""..."")
//   节点模型：   Model
// 运行时自动查找「继承 BasePlugin<ScriptToolModel> 的类」，注入 Model/Context/Registry 后调用 PluginRun。
// 下面两个方法已写好，随便改；也可以自由增删 using、添加任意多个类/方法。
// ══════════════════════════════════════════════════════════════════════
public class MyScript : BasePlugin<ScriptToolModel>
{
    // 声明本节点输出字段（下游节点可按 ""&{本节点.字段名}"" 引用）
    public override List<OutputField> DeclareOutputs()
    {
        return new List<OutputField>
        {
            new OutputField(""结果"", typeof(object)),
        };
    }

    // 节点执行入口 —— 想咋写咋写
    public override NodeRunStatus PluginRun(CancellationToken token, out Dictionary<string, object> results)
    {
        results = new Dictionary<string, object>();
        try
        {
            // 读上游示例： var img = RegistryOrDebug.ResolveFormula(Model.FlowId, ""&{图像采集.图像}"") as GenImage;
            // 取服务示例： var cam = Service<CameraManager>();

            Log(2, ""脚本开始执行"");

            object result = 1 + 1;

            results[""结果""] = result;
            return NodeRunStatus.Success;
        }
        catch (Exception ex)
        {
            results[""Error""] = ex.Message;
            Log(1, ""脚本异常: "" + ex.Message, LogLevel.Error);
            return NodeRunStatus.Failed;
        }
    }
}
";

        /// <summary>
        /// 脚本代码（用户可编辑）。
        /// <para>编译缓存按代码字符串作 key，代码变了自动重新编译。</para>
        /// </summary>
        [Browsable(false)]
        public string Code { get; set; }

        /// <summary>
        /// Every model built with this constructor starts with the template text, so a new node
        /// already holds a full entry class.
        /// </summary>
        public ScriptToolModel()
        {
            // Strings are immutable, so editing Code later replaces this reference and never
            // alters the template constant.
            Code = DefaultCode;
        }
    }
}
