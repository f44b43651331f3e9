/*
 * Turns script source text into a ready plugin instance. CompileEntry compiles the text with one
 * shared CodeForge engine, loads the bytes as an in-memory assembly and picks an entry type;
 * CreateScript and TryCreateCached then instantiate that type and fill in its model, context and
 * registry. Successes and failures are cached per exact source string. Engine use, reference
 * registration and cache writes all happen under one lock. A generation counter keeps results from
 * a compile that overlapped newly found reference DLLs out of the caches.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using CodeForge;
using BelreTo.FlowEditor.Execution;
using BelreTo.FlowEditor.Plugins;
using BelreTo.Global;
using Plugins.Script.Models;

namespace Plugins.Script.Core
{
    /// <summary>
    /// 编译 / 实例化管线（脚本就是普通插件）。
    /// <para>用 CodeForge 把脚本编译成内存程序集，找出继承 <c>BasePlugin&lt;ScriptToolModel&gt;</c> 的入口类并实例化，
    /// 注入 Model / Context / Registry。编译结果按代码字符串缓存；全局只持有一个编译引擎，串行化编译。</para>
    /// </summary>
    internal static class ScriptCompiler
    {
        /// <summary>
        /// FindEntryType returns a type with this name ahead of any other matching subclass.
        /// </summary>
        public const string EntryClassName = "MyScript";

        /// <summary>编译缓存：脚本代码字符串 → 入口类型（仅编译成功时记录）。</summary>
        private static readonly ConcurrentDictionary<string, Type> _typeCache = new ConcurrentDictionary<string, Type>();
        /// <summary>错误缓存：脚本代码字符串 → 编译错误。</summary>
        private static readonly ConcurrentDictionary<string, List<string>> _errorCache = new ConcurrentDictionary<string, List<string>>();

        /// <summary>全局共用的编译引擎。</summary>
        private static CodeForgeEngine _engine;

        /// <summary>已登记进引擎的引用 DLL 路径。</summary>
        private static readonly HashSet<string> _addedRefPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Guards the engine, the plain HashSet of paths and the generation counter; cache reads
        /// happen outside it, which is why the caches are concurrent dictionaries.
        /// </summary>
        private static readonly object _engineGate = new object();
        /// <summary>引用变更代数：每次因新增 reference 清缓存时加一，编译期间有变更的结果不入缓存。</summary>
        private static int _refGeneration;

        /// <summary>若该代码已编译成功缓存，返回入口类型；否则 false。</summary>
        public static bool TryGetEntry(string code, out Type entry)
        {
            entry = null;
            if (string.IsNullOrWhiteSpace(code)) return false;
            return _typeCache.TryGetValue(code, out entry);
        }

        /// <summary>缓存命中（热路径）：直接实例化入口类，跳过编译；未命中或创建失败返回 null。</summary>
        public static BasePlugin<ScriptToolModel> TryCreateCached(string code, ScriptToolModel model, IPluginContext context, ResultRegistry registry)
        {
            // Only a cached successful compile is used; a miss returns null without compiling
            // anything.
            if (!TryGetEntry(code, out var entry)) return null;
            try
            {
                // A new instance on each call; a throwing or missing parameterless constructor is
                // reported only as null, whereas CreateScript keeps the exception message.
                var plugin = (BasePlugin<ScriptToolModel>)Activator.CreateInstance(entry);
                plugin.GetModel = model;
                plugin.Context = context;
                plugin.Registry = registry;
                return plugin;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>预热编译引擎：建引擎并同步用户引用。</summary>
        public static void WarmupEngine()
        {
            // Builds the engine and registers reference DLLs ahead of the first compile, under the
            // same lock that compiles use.
            lock (_engineGate)
            {
                var engine = GetEngine();
                SyncUserReferences(engine);
            }
        }

        /// <summary>编译脚本，返回入口类型（失败返回 null，错误写入 <paramref name="errors"/>）。</summary>
        public static Type CompileEntry(string code, out List<string> errors, out List<string> warnings)
        {
            errors = new List<string>();
            warnings = new List<string>();
            if (string.IsNullOrWhiteSpace(code)) { errors.Add("脚本代码为空"); return null; }
            if (_typeCache.TryGetValue(code, out var cached)) return cached;                       // 校验缓存（在单例引擎之前）
            // The cached list itself is handed out, so repeated calls for the same broken code
            // share one instance.
            if (_errorCache.TryGetValue(code, out var cachedErr)) { errors = cachedErr; return null; }

            CodeCompileResult r;
            int generation;
            lock (_engineGate)   // 串行使用同一个引擎
            {
                var engine = GetEngine();   // 只建一个引擎（编译贵），后续复用
                if (SyncUserReferences(engine)) { _typeCache.Clear(); _errorCache.Clear(); _refGeneration++; }   // 发现新增 reference → 旧结果作废
                // Read after any clear in the same lock, so it matches the reference set used by
                // this compile. If another caller later finds new DLLs and bumps the value, for
                // example from 3 to 4, this result is dropped at the stores below instead of
                // refilling the just-cleared caches.
                generation = _refGeneration;
                // Compilation runs inside the lock, so callers with different code wait for each
                // other.
                r = engine.CompileCode(code, "");
            }
            if (r == null || !r.Success || r.AssemblyBytes == null)
            {
                // If the result has no error list at all, one generic message is used instead.
                errors = r?.Errors != null ? new List<string>(r.Errors) : new List<string> { "编译失败（无详情）" };
                // Failures are cached per code string, so the same broken script is not compiled
                // again until it changes or references change; a result compiled before another
                // caller found new references (and dropped the caches) is not stored.
                lock (_engineGate) { if (generation == _refGeneration) _errorCache[code] = errors; }
                return null;
            }
            // Warnings are copied only on success; failed compiles return an empty warnings list.
            if (r.Warnings != null) warnings = new List<string>(r.Warnings);

            // Each compile not served from the cache loads another assembly into the current
            // domain.
            var asm = Assembly.Load(r.AssemblyBytes);
            var entry = FindEntryType(asm);
            // Code that compiles but has no concrete BasePlugin<ScriptToolModel> subclass is
            // cached as an error, under the same generation check.
            if (entry == null) { errors = new List<string> { "编译成功但未找到入口类：请保留 public class MyScript : BasePlugin<ScriptToolModel> { public override NodeRunStatus PluginRun(...) {...} }" }; lock (_engineGate) { if (generation == _refGeneration) _errorCache[code] = errors; } return null; }

            lock (_engineGate) { if (generation == _refGeneration) _typeCache[code] = entry; }   // 类型缓存仅存成功结果
            return entry;
        }

        /// <summary>编译并创建脚本插件（MyScript : BasePlugin&lt;ScriptToolModel&gt;，直接实例化，与普通插件同构）。</summary>
        public static BasePlugin<ScriptToolModel> CreateScript(string code, ScriptToolModel model, IPluginContext context, ResultRegistry registry, out List<string> errors, out List<string> warnings)
        {
            // On a type-cache hit, both errors and warnings come back as fresh empty lists.
            var entry = CompileEntry(code, out errors, out warnings);
            if (entry == null) return null;
            try
            {
                var plugin = (BasePlugin<ScriptToolModel>)Activator.CreateInstance(entry);
                plugin.GetModel = model;
                plugin.Context = context;
                plugin.Registry = registry;
                return plugin;
            }
            catch (Exception ex)
            {
                // The entry type stays cached; only this call's error list reports the failure.
                errors = new List<string> { "创建脚本实例失败：" + ex.Message };
                return null;
            }
        }

        private static Type FindEntryType(Assembly asm)
        {
            Type[] types;
            // If some types fail to load, the ones that did load are still searched.
            try { types = asm.GetTypes(); }
            catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
            var baseType = typeof(BasePlugin<ScriptToolModel>);
            Type chosen = null;
            // Example: with Helper found before MyScript, both deriving, MyScript is returned at
            // once; with Helper and Other only, Helper is kept.
            foreach (var t in types)
            {
                if (t == null || t.IsAbstract) continue;   // 跳过抽象
                if (t == baseType) continue;
                if (!baseType.IsAssignableFrom(t)) continue;
                if (t.Name == EntryClassName) return t;               // 名字匹配优先
                chosen = chosen ?? t;                                  // 否则取第一个
            }
            return chosen;
        }

        /// <summary>
        /// Lazily creates the single engine and registers base references once; it takes no lock
        /// itself, so callers hold _engineGate.
        /// </summary>
        private static CodeForgeEngine GetEngine()
        {
            if (_engine == null)
            {
                _engine = new CodeForgeEngine();
                AddBaseReferences(_engine);
            }
            return _engine;
        }

        /// <summary>把本工具程序集与已加载的平台程序集登记进引擎。</summary>
        private static void AddBaseReferences(CodeForgeEngine engine)
        {
            AddRef(engine, typeof(ScriptToolModel).Assembly);
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                try
                {
                    if (asm.IsDynamic) continue;
                    var name = asm.GetName().Name ?? "";
                    // Only already-loaded assemblies whose name starts with BelreTo are added;
                    // platform assemblies not yet loaded are not referenced here.
                    if (!name.StartsWith("BelreTo", StringComparison.OrdinalIgnoreCase)) continue;
                    AddRef(engine, asm);
                }
                catch { }
            }
        }

        /// <summary>用户引用目录：EXE 目录与运行时目录下的 References 子目录。</summary>
        private static IEnumerable<string> UserReferenceDirs()
        {
            yield return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "References");
            yield return Path.Combine(BelreTo.PathHelper.RuntimeDir, "References");
        }

        /// <summary>重新扫描 <see cref="UserReferenceDirs"/>，把没登记过的 dll 追加进引擎；有新增时返回 true。</summary>
        private static bool SyncUserReferences(CodeForgeEngine engine)
        {
            // Files are matched by full path, ignoring case, so a DLL already registered by AddRef
            // is skipped. A DLL that fails to register is not recorded and is retried on every
            // sync.
            bool added = false;
            foreach (var dir in UserReferenceDirs())
            {
                try
                {
                    if (!Directory.Exists(dir)) continue;
                    foreach (var path in Directory.GetFiles(dir, "*.dll"))
                    {
                        if (_addedRefPaths.Contains(path)) continue;
                        try { engine.AddReferenceFromFile(path); _addedRefPaths.Add(path); added = true; }
                        catch { /* 依赖版本冲突等忽略 */ }
                    }
                }
                catch { }
            }
            // True only if at least one file was added, which makes CompileEntry drop both caches.
            return added;
        }

        /// <summary>把程序集登记进引擎（同路径只登记一次）。</summary>
        private static void AddRef(CodeForgeEngine engine, Assembly asm)
        {
            try
            {
                if (asm == null || asm.IsDynamic) return;
                var loc = asm.Location;
                if (string.IsNullOrEmpty(loc) || !File.Exists(loc)) return;   // 纯内存加载的程序集跳过
                if (_addedRefPaths.Contains(loc)) return;                     // 同路径只登记一次
                engine.AddReferenceFromFile(loc);
                _addedRefPaths.Add(loc);
            }
            catch { /* 单个程序集登记失败忽略 */ }
        }
    }
}
