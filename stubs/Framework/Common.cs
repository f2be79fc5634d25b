// Stand-in for the agent framework's common library (Torritix.Client.Framework.Common), which is the
// maker's own and not to be had: logging, agent info, registry access, attributes, exceptions, extensions.
using System;
using System.Diagnostics;

namespace Torritix.Client.Framework.Common
{
    public interface ILog
    {
        void Trace(string message);
    }

    /// <summary>Writes each entry with its level and the log's name to standard error.</summary>
    public class Log : ILog
    {
        private readonly string name;

        public Log(string name)
        {
            this.name = name;
        }

        public void Trace(string message) => Write("Trace", message);
        public void Trace(string format, params object[] args) => Write("Trace", Format(format, args));
        public void Trace(Exception e) => Write("Trace", e.ToString());
        public void Verbose(string format, params object[] args) => Write("Verbose", Format(format, args));
        public void Info(string message) => Write("Info", message);
        public void Warning(string message) => Write("Warning", message);
        public void Warning(Exception e, string message) => Write("Warning", message + " " + e);
        public void Error(string message) => Write("Error", message);
        public void Error(string format, params object[] args) => Write("Error", Format(format, args));
        public void Error(Exception e, string message) => Write("Error", message + " " + e);

        private static string Format(string format, object[] args) =>
            args == null || args.Length == 0 ? format : string.Format(format, args);

        private void Write(string level, string message) =>
            Console.Error.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {level} [{name}] {message}");
    }

    /// <summary>Sends what the RPC library traces into a Log.</summary>
    public sealed class CustomTraceListener : TraceListener
    {
        private readonly Log log;

        public CustomTraceListener(Log log)
        {
            this.log = log;
        }

        public override void Write(string message) => log?.Trace(message);
        public override void WriteLine(string message) => log?.Trace(message);
    }

    public sealed class LogSettings
    {
        public bool EnableRPCLogs { get; set; }
    }

    public static class AgentInfo
    {
        public static string GetUserServicePipeName(string serviceName) => serviceName + ".UserServiceHost";
    }

    public interface IRegistryWrapper
    {
    }

    /// <summary>Stands for the machine's registry hive; the plug-in only holds on to it.</summary>
    public sealed class RegistryWrapper : IRegistryWrapper
    {
        public static IRegistryWrapper LocalMachine { get; } = new RegistryWrapper();
    }
}

namespace Torritix.Client.Framework.Common.Annotations
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginAttribute : Attribute
    {
        public PluginAttribute(string id, string name)
        {
            Id = id;
            Name = name;
        }

        public string Id { get; }
        public string Name { get; }
        public string Version { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DescriptorAttribute : Attribute
    {
        public string Description { get; set; }
    }
}

namespace Torritix.Client.Framework.Common.Exceptions
{
    public class RedirectionDetectionException : Exception
    {
        public RedirectionDetectionException(string message) : base(message)
        {
        }
    }

    public class InvalidFileTypeException : Exception
    {
        public InvalidFileTypeException(string message) : base(message)
        {
        }
    }
}

namespace Torritix.Client.Framework.Common.Extensions
{
    public static class ByteArrayExtensions
    {
        public static string ToHexString(this byte[] bytes) => Convert.ToHexString(bytes);
    }
}
