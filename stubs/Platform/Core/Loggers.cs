// Stand-in for the platform's loggers: each entry goes to standard error and to Records, where tests read it.
using System;
using System.Collections.Concurrent;

namespace Kingdee.BOS.Stubs
{
    public class LogRecord
    {
        public string Level, Category, Message;
        public Exception Exception;
        public override string ToString() { return Level + " [" + Category + "] " + Message + (Exception == null ? "" : " " + Exception); }
    }

    public static class Records
    {
        public static readonly ConcurrentQueue<LogRecord> Logs = new ConcurrentQueue<LogRecord>();

        public static void Add(string level, string category, string message, Exception ex)
        {
            var r = new LogRecord { Level = level, Category = category, Message = message, Exception = ex };
            Logs.Enqueue(r);
            if (level == "Error" || Settings.Get("Verbose", false)) Console.Error.WriteLine(r);
        }
    }
}

namespace Kingdee.BOS.Log
{
    public static partial class Logger
    {
        public static void Info(string category, string message) { Stubs.Records.Add("Info", category, message, null); }
        public static void Debug(string category, string message) { Stubs.Records.Add("Debug", category, message, null); }
        public static void Error(string category, string message, Exception ex) { Stubs.Records.Add("Error", category, message, ex); }
    }

    public static partial class LoggerWithContext
    {
        public static void Info(Context ctx, string category, string message) { Stubs.Records.Add("Info", category, message, null); }
        public static void Debug(Context ctx, string category, string message) { Stubs.Records.Add("Debug", category, message, null); }
        public static void Error(Context ctx, string category, string message, Exception ex) { Stubs.Records.Add("Error", category, message, ex); }
    }
}
