// Stand-in for the server's logging types (Privobex.Diagnostics).
using System;

namespace Privobex.Diagnostics
{
    public enum MessageLevel
    {
        Debug = 0,
        Information = 10,
        Warning = 20,
        Error = 30
    }

    public interface IMessage
    {
        MessageLevel Level { get; }
        string Message { get; }
        string Category { get; }
        object ContextData { get; }
        string Details { get; }
    }

    public sealed class LogMessageEventArgs : EventArgs
    {
        public LogMessageEventArgs(MessageLevel level, string message)
        {
            this.Level = level;
            this.Message = message;
        }

        public MessageLevel Level { get; }
        public string Message { get; }
    }

    public interface ILogger
    {
        event EventHandler<LogMessageEventArgs> MessageLogged;
        void Log(MessageLevel logLevel, string message);
    }

    public static class LoggerExtensions
    {
        public static void LogDebug(this ILogger logger, string message, params object[] args) => logger.Log(MessageLevel.Debug, Format(message, args));
        public static void LogInformation(this ILogger logger, string message, params object[] args) => logger.Log(MessageLevel.Information, Format(message, args));
        public static void LogWarning(this ILogger logger, string message, params object[] args) => logger.Log(MessageLevel.Warning, Format(message, args));
        public static void LogError(this ILogger logger, string message, params object[] args) => logger.Log(MessageLevel.Error, Format(message, args));

        private static string Format(string message, object[] args) => args == null || args.Length == 0 ? message : string.Format(message, args);
    }

    public static class Logger
    {
        public static void Log(MessageLevel level, string message, string category, string details)
        {
            Console.Error.WriteLine($"{level} [{category}] {message}");
        }
    }
}
