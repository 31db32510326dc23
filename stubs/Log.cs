// Stand-in for the maker's logging assembly: every entry is written as one line to standard error.
using System;

namespace Rendario.Logging
{
    public static class Log
    {
        public enum SourceId
        {
            AppCore
        }

        public static void WriteException(string message, string category, string source, Exception ex)
        {
            Console.Error.WriteLine("{0} [{1}] {2}: {3} {4}", DateTime.Now.ToString("s"), category, source, message, ex);
        }
    }

    public static class LOG
    {
        public static void Write(Exception ex, string message, Log.SourceId source)
        {
            Log.WriteException(message, "Error", source.ToString(), ex);
        }
    }
}
