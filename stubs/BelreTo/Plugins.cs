// BelreTo 宿主平台的替身（stand-in）：插件基类与插件声明，只含 Plugins.Script 调用到的成员。
using System;
using System.Collections.Generic;
using System.Threading;
using BelreTo.FlowEditor.Execution;
using BelreTo.FlowEditor.Models;
using BelreTo.Global;

namespace BelreTo.FlowEditor.Plugins
{
    [Serializable]
    public class BasePluginModel
    {
        public string NodeName { get; protected set; }
        public string FlowName { get; protected set; }
    }

    public abstract class BasePlugin<T>
    {
        /// <summary>宿主与编译器填入的节点模型。</summary>
        public T GetModel { get; set; }
        public T Model => GetModel;
        public IPluginContext Context { get; set; }
        public ResultRegistry Registry { get; set; }

        public virtual bool InitPlugin() => true;

        public virtual List<OutputField> DeclareOutputs() => new List<OutputField>();

        public abstract NodeRunStatus PluginRun(CancellationToken token, out Dictionary<string, object> results);

        public void Log(int level, string message) => Log(level, message, LogLevel.Info);

        /// <summary>插件日志：替身写到控制台一行。</summary>
        public void Log(int level, string message, LogLevel category)
        {
            Console.WriteLine($"[{category}:{level}] {message}");
        }
    }

    public enum PluginCategory
    {
        VisionBasic
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class PluginAttribute : Attribute
    {
        public PluginAttribute(string name, PluginCategory category, Type modelType, Type viewType, string icon)
        {
        }

        public string Description { get; set; }
    }

    public interface IPluginViewSave
    {
        void SaveChanges();
    }

    public interface IPluginViewTip
    {
        void ShowTip(string message);
        void ShowHoverHint(string message);
    }
}

namespace BelreTo.Dialogs.Dialogs
{
    /// <summary>节点插件视窗；替身把提示写到控制台。</summary>
    public class PluginViewDialog : System.Windows.Window
    {
        public void ShowTip(string message) => Console.WriteLine("[Tip] " + message);

        public void ShowHoverHint(string message) => Console.WriteLine("[Hint] " + message);
    }
}
