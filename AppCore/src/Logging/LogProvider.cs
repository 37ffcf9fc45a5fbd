/*
 * Loggers are plain objects built per request, and they check the shared MinLevel on every call.
 * Changing MinLevel at run time therefore also affects loggers already handed out. The ILog level
 * shortcuts all funnel into Log and ignore its result.
 */
using System;
using System.Diagnostics;

namespace AppCore.Logging
{
    public enum LogLevel
    {
        Trace,
        Debug,
        Info,
        Warn,
        Error,
        Fatal
    }

    public interface ILog
    {
        /// <summary>
        /// Returns whether the level is enabled; the message is built only when it is.
        /// </summary>
        bool Log(LogLevel logLevel, Func<string> messageFunc, Exception exception = null, params object[] formatParameters);

        void Trace(string message) => Log(LogLevel.Trace, () => message);
        void Trace(Func<string> messageFunc) => Log(LogLevel.Trace, messageFunc);
        void Debug(string message) => Log(LogLevel.Debug, () => message);
        void Debug(Func<string> messageFunc) => Log(LogLevel.Debug, messageFunc);
        void Info(string message) => Log(LogLevel.Info, () => message);
        void Info(Func<string> messageFunc) => Log(LogLevel.Info, messageFunc);
        void Warn(string message) => Log(LogLevel.Warn, () => message);
        void Warn(Func<string> messageFunc) => Log(LogLevel.Warn, messageFunc);
        void Error(string message) => Log(LogLevel.Error, () => message);
        void Error(Func<string> messageFunc) => Log(LogLevel.Error, messageFunc);
        void ErrorException(string message, Exception exception, params object[] args) => Log(LogLevel.Error, () => message, exception, args);
    }

    /// <summary>
    /// Loggers write one line per message to standard error, from the level named by the
    /// EVENTSAPP_LOG_LEVEL setting (Trace … Fatal; default Warn).
    /// </summary>
    public static class LogProvider
    {
        /// <summary>
        /// Parsing ignores case and also accepts numbers, so 1 gives Debug; an unset or unknown
        /// value falls back to Warn.
        /// </summary>
        public static LogLevel MinLevel { get; set; } =
            Enum.TryParse(Environment.GetEnvironmentVariable("EVENTSAPP_LOG_LEVEL"), true, out LogLevel level) ? level : LogLevel.Warn;

        public static ILog For<T>()
        {
            return GetLogger(typeof(T));
        }

        public static ILog GetLogger(Type type)
        {
            return GetLogger(type.FullName);
        }

        public static ILog GetLogger(string name)
        {
            return new ConsoleLog(name);
        }

        /// <summary>
        /// Frame 1 is the method that called this one, so the logger is named after the caller's
        /// class.
        /// </summary>
        public static ILog GetCurrentClassLogger()
        {
            return GetLogger(new StackFrame(1, false).GetMethod().DeclaringType);
        }

        class ConsoleLog : ILog
        {
            readonly string _name;

            public ConsoleLog(string name)
            {
                _name = name;
            }

            public bool Log(LogLevel logLevel, Func<string> messageFunc, Exception exception = null, params object[] formatParameters)
            {
                // Levels compare by their order from Trace to Fatal, so with MinLevel Warn only
                // Warn, Error and Fatal pass.
                if (logLevel < MinLevel)
                    return false;
                // A null messageFunc turns the call into a check of whether the level is enabled,
                // and nothing is written.
                if (messageFunc == null)
                    return true;
                var message = messageFunc();
                // The message goes through string.Format only when parameters are given, so braces
                // in a plain message are kept as they are.
                if (formatParameters != null && formatParameters.Length > 0)
                    message = string.Format(message, formatParameters);
                // Example line: 14:03:07.512 WARN App.Type: text, followed by the exception's full
                // ToString when one is given; the time is local.
                Console.Error.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {logLevel.ToString().ToUpperInvariant()} {_name}: {message}{(exception != null ? " " + exception : "")}");
                return true;
            }
        }
    }
}
