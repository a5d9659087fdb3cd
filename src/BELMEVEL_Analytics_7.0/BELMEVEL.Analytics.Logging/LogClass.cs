/*
 * Appends one timestamped line to the file that LogFileName names for each method start, end,
 * exception or message. WriteMethodStart returns the time it read, and callers hand that time back
 * to WriteMethodEnd or WriteMethodException so the elapsed milliseconds can be logged.
 */
using System;
using System.IO;
using System.Linq;

namespace BELMEVEL.Analytics.Logging
{
    /// <summary>
    /// Writes the method log: one line a call, appended to LogFileName.
    /// </summary>
    public static class LogClass
    {
        public static bool ServerLogRequired { get; set; }
        public static string LogFileName { get; set; }

        public static DateTime WriteMethodStart(string ClassName, string Method, params object[] Parameters)
        {
            DateTime StartTime = DateTime.Now;
            // A null parameter prints as the word null; with no parameters the text is empty.
            WriteLine(ClassName, Method, "Start", string.Join(", ", Parameters.Select(Parameter => Parameter ?? "null")));
            return StartTime;
        }
        public static void WriteMethodEnd(string ClassName, string Method, DateTime StartTime)
        {
            // {0:0} rounds to whole milliseconds, so 12.6 ms is written as 13.
            WriteLine(ClassName, Method, "End", string.Format("Elapsed {0:0} ms", (DateTime.Now - StartTime).TotalMilliseconds));
        }
        public static void WriteMethodException(string ClassName, string Method, string Message, DateTime StartTime)
        {
            WriteLine(ClassName, Method, "Exception", string.Format("{0} (after {1:0} ms)", Message, (DateTime.Now - StartTime).TotalMilliseconds));
        }
        public static void WriteMethodMessage(string ClassName, string Method, string Message)
        {
            WriteLine(ClassName, Method, "Message", Message);
        }
        static void WriteLine(string ClassName, string Method, string Kind, string Text)
        {
            // Each line is laid out as time | Kind | ClassName.Method | Text; a null LogFileName
            // makes File.AppendAllText throw.
            File.AppendAllText(LogFileName, string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} | {1} | {2}.{3} | {4}{5}", DateTime.Now, Kind, ClassName, Method, Text, Environment.NewLine));
        }
    }
}
