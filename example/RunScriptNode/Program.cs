/*
 * Runs one script node the way a host does: it builds the model, swaps in the code of the file
 * named by the first argument if one is given, injects the model, the default services and a new
 * result registry, initializes the plugin and runs it once without cancellation. It then prints
 * the outputs, the status and the results, and exits with 0 only on Success.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using BelreTo.FlowEditor.Execution;
using BelreTo.FlowEditor.Models;
using BelreTo.Global;
using Plugins.Script;
using Plugins.Script.Models;

namespace RunScriptNode
{
    /// <summary>
    /// 示例宿主：只做宿主的那部分工作——建模型与插件、注入、初始化、运行并打印结果。
    /// 用法：RunScriptNode [script.cs]，不给文件时使用新模型自带的默认模板。
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            var model = new ScriptToolModel();
            if (args.Length > 0) model.Code = File.ReadAllText(args[0]);

            var plugin = new ScriptToolPlugin
            {
                GetModel = model,
                Context = ServiceRegistry.Default,
                Registry = new ResultRegistry()
            };
            plugin.InitPlugin();
            var status = plugin.PluginRun(CancellationToken.None, out Dictionary<string, object> results);

            // This is asked after the run because the declared outputs come from the compiled
            // script and stay empty until a compile has filled them.
            var outputs = plugin.DeclareOutputs();
            Console.WriteLine("输出字段: " + string.Join(", ", outputs.ConvertAll(o => o.Name)));
            Console.WriteLine("状态: " + status);
            foreach (var kv in results) Console.WriteLine($"{kv.Key} = {kv.Value}");
            return status == NodeRunStatus.Success ? 0 : 1;
        }
    }
}
