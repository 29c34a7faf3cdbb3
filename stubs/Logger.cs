// Stand-in for the host platform's logger (Telvirex.TWS.Logger): every line, formatted, to standard output.
using System;
using System.Diagnostics;

namespace Telvirex.TWS.Logger
{
    public static class TWS_Logger
    {
        public static readonly CTrace ClTrace = new CTrace();
        public static readonly CTrace ClTraceEvt = ClTrace;
        public static readonly CEventLogger CLogger = new CEventLogger();
    }

    public class CTrace
    {
        public void WriteLine(string format, params object[] args)
        {
            Console.WriteLine(format, args);
        }

        public void WriteEvt(string format, EventLogEntryType type, params object[] args)
        {
            Console.WriteLine(type + ": " + string.Format(format, args));
        }
    }

    public class CEventLogger
    {
        public void Error(Exception exception)
        {
            Console.WriteLine("Error: " + exception);
        }

        public void Warn(string message)
        {
            Console.WriteLine("Warn: " + message);
        }
    }
}
