// Stand-in for Unity (UnityEngine): Debug logging, written to the console at once.
using System;
using System.Text;

namespace UnityEngine
{
    public static class Debug
    {
        static readonly object gate = new object();

        // Every log line goes out here, from any thread, one whole message at a time.
        internal static void WriteInternal(string line)
        {
            lock (gate) { Console.Out.WriteLine(line); Console.Out.Flush(); }
        }

        static string Text(object message) => message == null ? "Null" : message.ToString();

        public static void Log(object message) => WriteInternal(Text(message));
        public static void LogWarning(object message) => WriteInternal("Warning: " + Text(message));
        public static void LogError(object message) => WriteInternal("Error: " + Text(message));

        // As Unity does: the innermost exception first with its stack, then "Rethrow as" each outer one.
        public static void LogException(Exception exception)
        {
            if (exception == null) { WriteInternal("Error: Null"); return; }
            var chain = new System.Collections.Generic.List<Exception>();
            for (var e = exception; e != null; e = e.InnerException) chain.Add(e);
            var sb = new StringBuilder("Error: ");
            for (int i = chain.Count - 1; i >= 0; i--)
            {
                var e = chain[i];
                if (i != chain.Count - 1) sb.Append("Rethrow as ");
                sb.Append(e.GetType().Name).Append(": ").Append(e.Message);
                if (!string.IsNullOrEmpty(e.StackTrace)) sb.Append('\n').Append(e.StackTrace.TrimEnd());
                if (i > 0) sb.Append('\n');
            }
            WriteInternal(sb.ToString());
        }
    }
}
