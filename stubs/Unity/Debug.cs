// Stand-in for UnityEngine.Debug: log lines go to the console with their level, and to Application.logMessageReceivedThreaded.
using System;

namespace UnityEngine
{
    public enum LogType
    {
        Error = 0,
        Assert = 1,
        Warning = 2,
        Log = 3,
        Exception = 4,
    }

    public static class Debug
    {
        public static void Log(object message) { Write(LogType.Log, "[Log] ", message); }
        public static void LogWarning(object message) { Write(LogType.Warning, "[Warning] ", message); }
        public static void LogError(object message) { Write(LogType.Error, "[Error] ", message); }
        public static void LogException(Exception exception)
        {
            Console.WriteLine("[Exception] " + exception);
            Application.RaiseLog(exception == null ? "null" : exception.GetType().Name + ": " + exception.Message,
                exception == null ? "" : exception.StackTrace ?? "", LogType.Exception);
        }

        private static void Write(LogType type, string prefix, object message)
        {
            string text = message == null ? "Null" : message.ToString();
            Console.WriteLine(prefix + text);
            // Plain log lines reach the handlers with an empty stack trace, where Unity normally
            // passes the calling stack.
            Application.RaiseLog(text, "", type);
        }
    }
}
