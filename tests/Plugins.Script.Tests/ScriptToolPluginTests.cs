/*
 * These tests check the script node through ScriptToolPlugin, wired as the example host wires it.
 * Host injects the members and calls InitPlugin, and Run captures everything written to the
 * console during PluginRun as the node's log. Scripts are built from the Usings prefix followed by
 * entry classes made by Returning. Each test checks the status, the results dictionary and the
 * captured log of one or more runs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using BelreTo.FlowEditor.Execution;
using BelreTo.FlowEditor.Models;
using BelreTo.Global;
using CodeForge;
using Plugins.Script;
using Plugins.Script.Models;
using Xunit;

namespace Plugins.Script.Tests
{
    /// <summary>脚本节点的各项工作，经 ScriptToolPlugin 按宿主的方式接入后运行。编译缓存是静态的，每个测试用自己的代码文本。</summary>
    public class ScriptToolPluginTests
    {
        private const string Usings =
            "using System; using System.Collections.Generic; using System.Threading; " +
            "using BelreTo.FlowEditor.Models; using BelreTo.FlowEditor.Plugins; using Plugins.Script.Models;\n";

        /// <summary>一个只返回 results[key] = value 的入口类。</summary>
        private static string Returning(string className, string key, string value, string modifiers = "public") =>
            $"{modifiers} class {className} : BasePlugin<ScriptToolModel> {{ public override NodeRunStatus PluginRun(CancellationToken token, out Dictionary<string, object> results) " +
            $"{{ results = new Dictionary<string, object> {{ {{ \"{key}\", {value} }} }}; return NodeRunStatus.Success; }} }}\n";

        /// <summary>
        /// InitPlugin is called here, so a plugin built by Host has already started compiling its
        /// code before the first run.
        /// </summary>
        private static ScriptToolPlugin Host(ScriptToolModel model)
        {
            var plugin = new ScriptToolPlugin { GetModel = model, Context = ServiceRegistry.Default, Registry = new ResultRegistry() };
            plugin.InitPlugin();
            return plugin;
        }

        private static NodeRunStatus Run(ScriptToolPlugin plugin, out Dictionary<string, object> results, out string log)
        {
            // Console output is redirected because BasePlugin.Log writes each message as a console
            // line. The finally restores the writer and still hands back the captured text if
            // PluginRun throws.
            var oldOut = Console.Out;
            var sw = new StringWriter();
            Console.SetOut(sw);
            try { return plugin.PluginRun(CancellationToken.None, out results); }
            finally { Console.SetOut(oldOut); log = sw.ToString(); }
        }

        /// <summary>
        /// This overload runs a fresh model that holds only the given code.
        /// </summary>
        private static NodeRunStatus Run(string code, out Dictionary<string, object> results, out string log) =>
            Run(Host(new ScriptToolModel { Code = code }), out results, out log);

        [Fact]
        public void DefaultTemplateRunsWithItsResultAndLog()
        {
            // No code is set, so the model's own default template is what gets compiled and run.
            var status = Run(Host(new ScriptToolModel()), out var results, out var log);

            Assert.Equal(NodeRunStatus.Success, status);
            Assert.Equal(2, results["结果"]);
            Assert.Contains("脚本开始执行", log);
        }

        [Fact]
        public void UserClassSeesModelContextAndRegistry()
        {
            var model = new ScriptToolModel();
            // The script returns the three members it inherits from BasePlugin, so the asserts can
            // check by reference that the plugin handed its own model, context and registry to the
            // compiled instance.
            model.Code = Usings + Returning("MyScript", "injected", "new object[] { Model, Context, Registry }");
            var plugin = Host(model);

            Assert.Equal(NodeRunStatus.Success, Run(plugin, out var results, out _));
            var seen = (object[])results["injected"];
            Assert.Same(model, seen[0]);
            Assert.Same(plugin.Context, seen[1]);
            Assert.Same(plugin.Registry, seen[2]);
        }

        /// <summary>
        /// There are three ways to get no instance: empty code, a compiled class that does not
        /// derive from BasePlugin, and an entry class whose constructor throws. All three report
        /// the compile-failure prefix. Only the start of the text is compared, because the third
        /// case appends the exception's message.
        /// </summary>
        [Theory]
        [InlineData("", "脚本编译失败：脚本代码为空")]
        [InlineData(Usings + "public class NotAPlugin { }", "脚本编译失败：编译成功但未找到入口类")]
        [InlineData(Usings + "public class MyScript : BasePlugin<ScriptToolModel> { public MyScript() { throw new Exception(); } " +
            "public override NodeRunStatus PluginRun(CancellationToken t, out Dictionary<string, object> r) { r = null; return NodeRunStatus.Success; } }",
            "脚本编译失败：创建脚本实例失败：")]
        public void CodeThatGivesNoInstanceFailsWithItsReason(string code, string expectedStart)
        {
            Assert.Equal(NodeRunStatus.Failed, Run(code, out var results, out var log));
            Assert.StartsWith(expectedStart, (string)results["Error"]);
            // The logged line carries category Error and level 1, followed by the same reason.
            Assert.Contains("[Error:1] 脚本节点失败: " + expectedStart, log);
        }

        [Fact]
        public void CompileErrorsAreJoinedWithTheirPositions()
        {
            Assert.Equal(NodeRunStatus.Failed, Run(Usings + "public class MyScript { int a = \"x\"; int b = \"y\"; }", out var results, out _));

            var error = (string)results["Error"];
            Assert.StartsWith("脚本编译失败：(2,", error);
            Assert.Equal(2, error.Split(new[] { " | " }, StringSplitOptions.None).Length);
            Assert.Contains("error CS0029", error);
        }

        [Fact]
        public void ScriptExceptionFailsWithItsMessage()
        {
            // The throw sits inside an invoked lambda so the value is an object expression that
            // compiles inside the dictionary initializer. The failure then reports the bare
            // exception message as Error, without the compile prefix.
            var status = Run(Usings + Returning("MyScript", "never", "new Func<object>(() => { throw new InvalidOperationException(\"脚本炸了\"); })()"),
                out var results, out var log);

            Assert.Equal(NodeRunStatus.Failed, status);
            Assert.Equal("脚本炸了", results["Error"]);
            Assert.Contains("脚本运行异常: 脚本炸了", log);
        }

        [Fact]
        public void EntryIsMyScriptElseFirstConcreteClass()
        {
            // In the first script a class named Other comes ahead of MyScript, so MyScript must
            // win by name. The second script has no MyScript: an abstract class comes first, so
            // the first concrete class, First, is expected rather than Second.
            Run(Usings + Returning("Other", "entry", "\"Other\"") + Returning("MyScript", "entry", "\"MyScript\""), out var named, out _);
            Run(Usings + Returning("Skipped", "entry", "\"Skipped\"", "public abstract") + Returning("First", "entry", "\"First\"") +
                Returning("Second", "entry", "\"Second\""), out var first, out _);

            Assert.Equal("MyScript", named["entry"]);
            Assert.Equal("First", first["entry"]);
        }

        [Fact]
        public void DeclaredOutputsComeFromCompiledCodeOnly()
        {
            // The plugin is built without Host, so InitPlugin never runs and nothing has been
            // compiled until PluginRun compiles the code.
            var plugin = new ScriptToolPlugin { GetModel = new ScriptToolModel { Code = Usings + "public class MyScript : BasePlugin<ScriptToolModel> { " +
                "public override List<OutputField> DeclareOutputs() { return new List<OutputField> { new OutputField(\"甲\", typeof(int)) }; } " +
                "public override NodeRunStatus PluginRun(CancellationToken t, out Dictionary<string, object> r) { r = null; return NodeRunStatus.Success; } }" } };

            Assert.Empty(plugin.DeclareOutputs());
            plugin.PluginRun(CancellationToken.None, out _);
            Assert.Equal("甲", Assert.Single(plugin.DeclareOutputs()).Name);
        }

        [Fact]
        public void InitPluginOnlyCompilesAndUserInitRunsOncePerInstance()
        {
            // InitPlugin counts into a static field and PluginRun counts into an instance field. A
            // static count therefore belongs to one compiled assembly, and a run count belongs to
            // one script instance.
            var model = new ScriptToolModel { Code = Usings + "public class MyScript : BasePlugin<ScriptToolModel> { static int _inits; int _runs; " +
                "public override bool InitPlugin() { _inits++; return true; } " +
                "public override List<OutputField> DeclareOutputs() { return new List<OutputField> { new OutputField(\"x\", typeof(int)) }; } " +
                "public override NodeRunStatus PluginRun(CancellationToken t, out Dictionary<string, object> r) " +
                "{ r = new Dictionary<string, object> { { \"inits\", _inits }, { \"runs\", ++_runs } }; return NodeRunStatus.Success; } }" };
            var plugin = Host(model);
            // The background compile fills the cache that DeclareOutputs reads.
            var clock = Stopwatch.StartNew();
            while (plugin.DeclareOutputs().Count == 0 && clock.Elapsed < TimeSpan.FromSeconds(60)) Thread.Sleep(50);
            // This point is reached once the single declared field appears, or after 60 seconds;
            // in that second case the assert fails.
            Assert.Single(plugin.DeclareOutputs());

            Run(plugin, out var firstRun, out _);
            Run(plugin, out var secondRun, out _);
            // Any change to the text, even a trailing comment, counts as new code for the third
            // run.
            model.Code += "// changed";
            Run(plugin, out var changedRun, out _);

            // The expected (inits, runs) pairs are 1,1 and then 1,2 on the same instance. After
            // the change they are 1,1 again, because the changed code gets a new instance and its
            // static counter starts over in the newly compiled assembly.
            Assert.Equal(new object[] { 1, 1 }, new[] { firstRun["inits"], firstRun["runs"] });
            Assert.Equal(new object[] { 1, 2 }, new[] { secondRun["inits"], secondRun["runs"] });
            Assert.Equal(new object[] { 1, 1 }, new[] { changedRun["inits"], changedRun["runs"] });
        }

        [Fact]
        public void ReferenceDllIsUsedAndOneAddedLaterIsPickedUp()
        {
            // Deleting the References folder left by earlier runs makes sure the first run cannot
            // find RefLib.
            var dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "References");
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
            string usesLib = Usings + Returning("MyScript", "tripled", "RefLibHelper.Triple(5)");

            // This run fails because RefLibHelper is undefined while no DLL is present.
            Assert.Equal(NodeRunStatus.Failed, Run(usesLib, out _, out _));

            Directory.CreateDirectory(dir);
            // The fixed name RefLib makes the assembly name match the file name. Only the bytes
            // are written to the folder; no reference call is made here.
            var lib = new CodeForgeEngine().CompileCode("public static class RefLibHelper { public static int Triple(int x) { return 3 * x; } }", "RefLib");
            File.WriteAllBytes(Path.Combine(dir, "RefLib.dll"), lib.AssemblyBytes);
            // A different code text runs first. The text that failed before is then expected to
            // succeed, picking up the DLL added after its failure.
            Assert.Equal(NodeRunStatus.Success, Run(Usings + Returning("MyScript", "other", "RefLibHelper.Triple(1)"), out var other, out _));
            Assert.Equal(NodeRunStatus.Success, Run(usesLib, out var results, out _));

            // Triple(1) gives 3 and Triple(5) gives 15.
            Assert.Equal(3, other["other"]);
            Assert.Equal(15, results["tripled"]);
        }
    }
}
