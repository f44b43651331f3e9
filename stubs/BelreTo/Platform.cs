// BelreTo 宿主平台的替身（stand-in）：只含 Plugins.Script 调用到的成员，不是平台本身。
using System;
using System.IO;

namespace BelreTo
{
    public enum LogLevel
    {
        Info,
        Error
    }

    public static class PathHelper
    {
        /// <summary>平台 Runtime 目录：运行目录下的 Runtime。</summary>
        public static string RuntimeDir => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Runtime");
    }
}

namespace BelreTo.Global
{
    public interface IPluginContext
    {
        T GetService<T>();
    }

    /// <summary>平台服务注册表；替身不持有任何平台服务。</summary>
    public class ServiceRegistry : IPluginContext
    {
        public static ServiceRegistry Default { get; } = new ServiceRegistry();

        public T GetService<T>() => default(T);
    }
}

namespace BelreTo.FlowEditor.Execution
{
    /// <summary>流程执行结果登记表（替身只负责传递）。</summary>
    public class ResultRegistry
    {
    }
}

namespace BelreTo.FlowEditor.Models
{
    public enum NodeRunStatus
    {
        Success,
        Failed
    }

    /// <summary>节点声明的输出字段。</summary>
    public class OutputField
    {
        public OutputField(string name, Type type)
        {
            Name = name;
        }

        public string Name { get; }
    }
}

// 默认脚本模板 using 的命名空间，各放一个空类型，模板才能编译。
namespace BelreTo.Core
{
    public class CoreManager
    {
    }
}

namespace BelreTo.Camera
{
    public class CameraManager
    {
    }
}

namespace BelreTo.Camera.Images
{
    public class GenImage
    {
    }
}

namespace BelreTo.FlowEngine.FormulaData
{
    public class FormulaBound
    {
    }
}
