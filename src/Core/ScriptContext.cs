/*
 * Gives user scripts a small API over delegates and a plugin context that are set through internal
 * properties; each member returns null or default, or does nothing, while its backing property is
 * unset.
 */
using System;
using System.Collections.Generic;
using BelreTo;
using BelreTo.Global;

namespace Plugins.Script.Core
{
    /// <summary>
    /// 脚本工具的用户脚本上下文基类：
    /// GetInput(formula) 读上游已解析值、
    /// SetOutput(name, val) 把值登记进 OutputBag、
    /// Log 写插件日志、Service&lt;T&gt;/Context 取平台服务。
    /// </summary>
    public abstract class ScriptContext
    {
        internal Func<string, object> ResolveFormulaFunc { get; set; }
        internal Action<int, string, LogLevel> LogFunc { get; set; }
        internal IPluginContext PluginContext { get; set; }
        internal IDictionary<string, object> OutputBag { get; set; }

        public object GetInput(string formula)
        {
            if (ResolveFormulaFunc == null || string.IsNullOrEmpty(formula)) return null;
            // Any exception from the resolver becomes null, so a bad formula and a missing value
            // look the same.
            try { return ResolveFormulaFunc(formula); } catch { return null; }
        }

        public T GetInput<T>(string formula)
        {
            var v = GetInput(formula);
            if (v == null) return default(T);
            if (v is T t) return t;
            // Values not already of type T go through Convert.ChangeType; for example a boxed
            // double 3.7 requested as int gives 4, and an unconvertible value gives default(T).
            try { return (T)Convert.ChangeType(v, typeof(T)); } catch { return default(T); }
        }

        public void SetOutput(string name, object value)
        {
            if (string.IsNullOrEmpty(name) || OutputBag == null) return;
            // A repeated name overwrites the earlier value.
            OutputBag[name] = value;
        }

        public void Log(string message) => Log(2, message, LogLevel.Info);

        public void Log(int level, string message, LogLevel category)
        {
            LogFunc?.Invoke(level, message, category);
        }

        public T Service<T>() => PluginContext == null ? default(T) : PluginContext.GetService<T>();
        public IPluginContext Context => PluginContext;
    }
}
