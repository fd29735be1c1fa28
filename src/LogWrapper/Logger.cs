using System.Diagnostics;

namespace LogWrapper
{
    /// <summary>
    /// The library's log: each message goes to the trace listeners of the program that loads it.
    /// </summary>
    internal class Logger
    {
        internal static void Info(string message)
        {
            Trace.TraceInformation(message);
        }

        internal static void Warn(string message)
        {
            Trace.TraceWarning(message);
        }

        internal static void Error(string message)
        {
            Trace.TraceError(message);
        }
    }
}
